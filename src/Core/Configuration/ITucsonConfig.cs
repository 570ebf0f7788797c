using System.Collections.Generic;
using Dranetia.Phoenix.UI.Tucson.Decoders;

namespace Dranetia.Phoenix.UI.Tucson.Core.Configuration
{
    /// <summary>
    /// The module's configuration: how each monitor is driven, the decoders left over from an
    /// earlier configuration, and the decoders that the factory has set up.
    /// </summary>
    public interface ITucsonConfig
    {
        IEnumerable<MonitorConfig> MonitorConfigurations { get; }

        /// <summary>
        /// Decoders no monitor uses any more; they are disconnected at start.
        /// </summary>
        IReadOnlyCollection<MonitorConfig> OrphanedDecoders { get; }

        /// <summary>
        /// The connected enhanced decoders by monitor id.
        /// </summary>
        Dictionary<int, Decoder> Decoders { get; }

        LocalDecoder LocalDecoder { get; }

        AudioDecoder AudioDecoder { get; }

        IExportTo ExportDecoder { get; }

        /// <summary>
        /// The password of this workstation's VNC server, which the enhanced decoders connect to.
        /// </summary>
        string VncPassword { get; }

        void Add(Decoder decoder);

        void Add(LocalDecoder decoder);

        void Add(AudioDecoder decoder);

        void Add(IExportTo decoder);

        /// <summary>
        /// Writes the monitor configurations and orphaned decoders back to the configuration file.
        /// </summary>
        void SaveConfig();
    }
}
