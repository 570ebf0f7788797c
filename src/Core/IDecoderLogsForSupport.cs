using System.Threading.Tasks;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Collects the decoders' logs for support.
    /// </summary>
    public interface IDecoderLogsForSupport
    {
        /// <summary>
        /// Writes each decoder's zipped system log into the folder.
        /// </summary>
        Task GetLogsFromDecoders(string localDestinationFolder);
    }
}
