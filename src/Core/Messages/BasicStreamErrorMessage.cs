using Dranetia.Phoenix.DataTypes.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    /// <summary>
    /// An error of a video on a decoder.
    /// </summary>
    public class BasicStreamErrorMessage : IStreamErrorMessage
    {
        public BasicStreamErrorMessage(VideoInfo info, StreamError streamError)
        {
            Info = info;
            StreamError = streamError;
        }

        public VideoInfo Info { get; }

        /// <summary>
        /// The id of the video.
        /// </summary>
        public int StreamId => Info.VideoId;

        public StreamError StreamError { get; }

        /// <summary>
        /// False once the video is being deleted.
        /// </summary>
        public bool IsRecoverable => Info.RecoveryData.StreamRecoveryState != StreamRecoveryState.Unrecoverable;
    }
}
