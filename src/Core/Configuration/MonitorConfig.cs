using System.Net;

namespace Dranetia.Phoenix.UI.Tucson.Core.Configuration
{
    /// <summary>
    /// How one monitor is driven: directly by the local decoder, or by the enhanced decoder at
    /// <see cref="DecoderAddress"/>.
    /// </summary>
    public class MonitorConfig
    {
        public MonitorConfig(Monitor monitor, ConnectionOption connectionOption, string decoderAddress)
        {
            Monitor = monitor;
            ConnectionOption = connectionOption;
            DecoderAddress = decoderAddress;
        }

        public Monitor Monitor { get; }

        public ConnectionOption ConnectionOption { get; set; }

        /// <summary>
        /// The enhanced decoder's address as configured; kept when the monitor is switched to
        /// Direct, so it can be switched back.
        /// </summary>
        public string DecoderAddress { get; }

        /// <summary>
        /// The decoder's address, or null when none is configured or it is not an IP address.
        /// </summary>
        public IPAddress IPAddress => IPAddress.TryParse(DecoderAddress, out var address) ? address : null;

        /// <summary>
        /// The id of the decoder that drives the monitor: the loopback text for the local decoder,
        /// otherwise the configured decoder address.
        /// </summary>
        public string DecoderId => ConnectionOption == ConnectionOption.Direct ? IPAddress.Loopback.ToString() : DecoderAddress;

        public ConnectionState ConnectionState { get; set; }
    }
}
