using System.Collections.Generic;
using System.Threading.Tasks;
using NodaTime;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Receives what happens to a video stream; handed in by the caller (the video tile) with each video.
    /// </summary>
    public interface IReceiveStreamMessages
    {
        /// <summary>
        /// False once the receiver no longer shows the given video; messages for it are then dropped.
        /// </summary>
        bool IsValidMessageRecipient(int videoId);

        Task OnError(BasicStreamErrorMessage message);

        /// <summary>
        /// The first frame of the stream was shown.
        /// </summary>
        void OnOut();

        void OnWarning(StreamError warning, VideoInfo info, DecoderBase decoder);

        void OnWarningCleared();

        void OnDegraded(VideoDegradedMessage message);

        /// <summary>
        /// The video's cell changed size; the new aspect ratio (width / height, 0 if unknown).
        /// </summary>
        void OnVideoCellChange(double aspectRatio);

        void OnRebufferingStarted(Instant time);

        void OnBufferingPercentChange(int percentFull);

        void OnLineCountersChanged(List<string> changedCounterIds);
    }
}
