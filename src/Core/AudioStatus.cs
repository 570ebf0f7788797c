using System.Collections.Generic;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// The audio a decoder is playing.
    /// </summary>
    public class AudioStatus
    {
        public AudioStatus(IEnumerable<uint> handleList)
        {
            HandleList = new List<uint>(handleList ?? new uint[0]);
        }

        /// <summary>
        /// The handles of the decoder's audio streams.
        /// </summary>
        public List<uint> HandleList { get; }
    }
}
