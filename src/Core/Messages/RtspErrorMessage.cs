using Dranetia.Phoenix.DataTypes.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    /// <summary>
    /// The RTSP session of a video failed.
    /// </summary>
    public class RtspErrorMessage : BasicStreamErrorMessage
    {
        public RtspErrorMessage(VideoInfo info, libTucson.Errors.RtspError error) : base(info, StreamError.StreamError)
        {
            Error = error;
        }

        public libTucson.Errors.RtspError Error { get; }
    }
}
