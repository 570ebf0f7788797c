using System;
using System.Threading.Tasks;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Creates the decoders of the configuration; disposing it releases them all.
    /// </summary>
    public interface IDecoderFactory : IDisposable
    {
        /// <summary>
        /// Adds and connects the decoder of this workstation's primary monitor.
        /// </summary>
        Task<DecoderBase> AddLocalDecoder();

        /// <summary>
        /// Puts the configured monitor on its decoder: an enhanced one, or the local one.
        /// </summary>
        Task AddDecoder(MonitorConfig config);

        /// <summary>
        /// Releases the configured decoder: its desktop disconnected, unlocked and removed.
        /// </summary>
        Task DisconnectDecoder(MonitorConfig config);
    }
}
