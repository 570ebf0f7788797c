using Dranetia.Phoenix.DataTypes.Streaming;
using libTucson.utils;

namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    /// <summary>
    /// The decoder refused to add a video.
    /// </summary>
    public class StreamStartupErrorMessage : BasicStreamErrorMessage
    {
        public StreamStartupErrorMessage(VideoInfo info, Status status) : base(info, StreamError.StreamError)
        {
            Status = status;
        }

        /// <summary>
        /// The decoder's answer to the add.
        /// </summary>
        public Status Status { get; }
    }
}
