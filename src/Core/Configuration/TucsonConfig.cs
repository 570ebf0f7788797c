using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.UI.Tucson.Decoders;

namespace Dranetia.Phoenix.UI.Tucson.Core.Configuration
{
    /// <summary>
    /// The configuration kept in an XML file:
    /// <code>
    /// &lt;TucsonConfig VncPassword="..."&gt;
    ///   &lt;Monitors&gt;
    ///     &lt;MonitorConfig ConnectionOption="Decoder" Decoder="10.0.0.5"&gt;
    ///       &lt;Monitor Id="2" IsPrimary="false" X="1920" Y="0" Width="1920" Height="1080" /&gt;
    ///     &lt;/MonitorConfig&gt;
    ///   &lt;/Monitors&gt;
    ///   &lt;OrphanedDecoders&gt;
    ///     &lt;MonitorConfig ConnectionOption="Decoder" Decoder="10.0.0.6" /&gt;
    ///   &lt;/OrphanedDecoders&gt;
    /// &lt;/TucsonConfig&gt;
    /// </code>
    /// A missing file is an empty configuration; SaveConfig creates it.
    /// </summary>
    public class TucsonConfig : ITucsonConfig
    {
        private readonly string _path;
        private readonly List<MonitorConfig> _monitorConfigurations;
        private readonly List<MonitorConfig> _orphanedDecoders;

        public TucsonConfig(string path)
        {
            // With a full path, SaveConfig gets a non-empty folder for CreateDirectory, and the
            // file stays the same if the current directory changes.
            _path = Path.GetFullPath(path);
            // A malformed file makes XDocument.Load throw, and construction fails with it.
            var root = File.Exists(_path) ? XDocument.Load(_path).Root : new XElement("TucsonConfig");
            // An absent attribute casts to null, and SaveConfig then writes no attribute.
            VncPassword = (string)root.Attribute("VncPassword");
            // A missing list element reads as an empty list.
            _monitorConfigurations = ReadMonitorConfigs(root.Element("Monitors"));
            _orphanedDecoders = ReadMonitorConfigs(root.Element("OrphanedDecoders"));
        }

        public IEnumerable<MonitorConfig> MonitorConfigurations => _monitorConfigurations;

        public IReadOnlyCollection<MonitorConfig> OrphanedDecoders => _orphanedDecoders;

        /// <summary>
        /// Keyed by monitor id. Add locks on this dictionary, so other writers must lock on it too.
        /// </summary>
        public Dictionary<int, Decoder> Decoders { get; } = new Dictionary<int, Decoder>();

        public LocalDecoder LocalDecoder { get; private set; }

        public AudioDecoder AudioDecoder { get; private set; }

        public IExportTo ExportDecoder { get; private set; }

        public string VncPassword { get; }

        /// <summary>
        /// Stores the decoder under its monitor's id, replacing any decoder stored there.
        /// </summary>
        public void Add(Decoder decoder)
        {
            // Decoders are added from several connection tasks at once.
            lock (Decoders)
            {
                // The indexer replaces an existing entry for the id, where Dictionary.Add would
                // throw.
                Decoders[decoder.Monitor.Id] = decoder;
            }
        }

        public void Add(LocalDecoder decoder)
        {
            // Replaces any previous local decoder without a lock, unlike Add(Decoder).
            LocalDecoder = decoder;
        }

        public void Add(AudioDecoder decoder)
        {
            AudioDecoder = decoder;
        }

        public void Add(IExportTo decoder)
        {
            ExportDecoder = decoder;
        }

        public void SaveConfig()
        {
            // XElement skips null content, so a null password leaves out the attribute.
            var root = new XElement("TucsonConfig",
                VncPassword == null ? null : new XAttribute("VncPassword", VncPassword),
                new XElement("Monitors", _monitorConfigurations.Select(ToXml)),
                new XElement("OrphanedDecoders", _orphanedDecoders.Select(ToXml)));
            // Creates any missing folders. Nothing is created until the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            new XDocument(root).Save(_path);
            Log.Info($"Configuration saved to {_path}.");
        }

        private static List<MonitorConfig> ReadMonitorConfigs(XElement list)
        {
            if (list == null)
            {
                return new List<MonitorConfig>();
            }

            return list.Elements("MonitorConfig").Select(e =>
            {
                // An absent or unknown option leaves the enum's default value, since the TryParse
                // result is ignored. Case is ignored.
                Enum.TryParse((string)e.Attribute("ConnectionOption"), true, out ConnectionOption option);
                var m = e.Element("Monitor");
                // Missing Monitor attributes read as 0 or false, so an absent Id gives the 0 that
                // ToXml writes back as no Monitor element.
                var monitor = m == null ? new Monitor() : new Monitor
                {
                    Id = (int?)m.Attribute("Id") ?? 0,
                    IsPrimary = (bool?)m.Attribute("IsPrimary") ?? false,
                    Bounds = new Rectangle((int?)m.Attribute("X") ?? 0, (int?)m.Attribute("Y") ?? 0,
                        (int?)m.Attribute("Width") ?? 0, (int?)m.Attribute("Height") ?? 0)
                };
                // An absent Decoder attribute gives a null address, and ToXml then writes no
                // attribute.
                return new MonitorConfig(monitor, option, (string)e.Attribute("Decoder"));
            }).ToList();
        }

        private static XElement ToXml(MonitorConfig config)
        {
            var monitor = config.Monitor;
            return new XElement("MonitorConfig",
                new XAttribute("ConnectionOption", config.ConnectionOption),
                config.DecoderAddress == null ? null : new XAttribute("Decoder", config.DecoderAddress),
                // Monitor 0 stands for none (an orphaned decoder): written as no Monitor element, as it was read.
                monitor == null || monitor.Id == 0 ? null : new XElement("Monitor",
                    new XAttribute("Id", monitor.Id),
                    new XAttribute("IsPrimary", monitor.IsPrimary),
                    new XAttribute("X", monitor.Bounds.X),
                    new XAttribute("Y", monitor.Bounds.Y),
                    new XAttribute("Width", monitor.Bounds.Width),
                    new XAttribute("Height", monitor.Bounds.Height)));
        }
    }
}
