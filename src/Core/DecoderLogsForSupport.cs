using System.Threading.Tasks;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Decoders;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Gathers logs from every decoder in the configuration into one folder.
    /// </summary>
    public class DecoderLogsForSupport : IDecoderLogsForSupport
    {
        private readonly ITucsonConfig _tucsonConfig;

        /// <summary>
        /// DecoderLogsForSupport constructor to bring in the tucsonconfig
        /// </summary>
        /// <param name="tucsonConfig">An instance of <see cref="ITucsonConfig"/>  </param>
        public DecoderLogsForSupport(ITucsonConfig tucsonConfig)
        {
            _tucsonConfig = tucsonConfig;
        }

        /// <summary> retrieve the logs from each decoder on the config. and save to a user specified destination </summary>
        /// <param name="localDestinationFolder">location where the logs will go</param>
        public async Task GetLogsFromDecoders(string localDestinationFolder)
        {
            // Download the logs
            foreach (Decoder d in _tucsonConfig.Decoders.Values)
            {
                DecoderLogDownload localDownload = new DecoderLogDownload(d);
                await localDownload.GetZippedDecoderLog(localDestinationFolder);
            }
        }
    }
}
