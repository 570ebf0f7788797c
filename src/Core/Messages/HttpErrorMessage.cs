using Dranetia.Phoenix.DataTypes.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    /// <summary>
    /// The HTTP request of a video failed.
    /// </summary>
    public class HttpErrorMessage : BasicStreamErrorMessage
    {
        public HttpErrorMessage(VideoInfo info, libTucson.Errors.HttpError error) : base(info, StreamError.StreamError)
        {
            Error = error;
        }

        public libTucson.Errors.HttpError Error { get; }
    }
}
