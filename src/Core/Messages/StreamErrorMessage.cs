using Dranetia.Phoenix.DataTypes.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    /// <summary>
    /// The decoder could not use a video's stream data.
    /// </summary>
    public class StreamErrorMessage : BasicStreamErrorMessage
    {
        public StreamErrorMessage(VideoInfo info, int errorCode, string debugInfo) : base(info, StreamError.StreamError)
        {
            ErrorCode = errorCode;
            DebugInfo = debugInfo;
        }

        public int ErrorCode { get; }

        public string DebugInfo { get; }
    }
}
