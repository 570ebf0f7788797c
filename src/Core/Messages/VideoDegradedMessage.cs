namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    /// <summary>
    /// The quality at which a video plays changed.
    /// </summary>
    public class VideoDegradedMessage
    {
        public VideoDegradedMessage(VideoInfo info, VideoQuality quality)
        {
            Info = info;
            Quality = quality;
        }

        public VideoInfo Info { get; }

        public VideoQuality Quality { get; }

        public enum VideoQuality
        {
            Unknown,
            FullFrame,
            Primary,
            Secondary,
            IFrameOnly,
            /// <summary>The stream was stopped.</summary>
            Terminated,
            Restored,
        }
    }
}
