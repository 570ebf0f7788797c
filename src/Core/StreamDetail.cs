using NodaTime;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// This is the base class for per-stream frame timing. FrameRate starts as the configured
    /// default and is updated internally.
    /// </summary>
    public abstract class StreamDetail
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StreamDetail"/> class.
        /// The initial frame rate of the stream is required, but the last frame time is not.
        /// </summary>
        /// <param name="defaultFrameRate">The default frame rate.</param>
        protected StreamDetail(float defaultFrameRate)
        {
            FrameRate = defaultFrameRate;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StreamDetail"/> class.
        /// </summary>
        /// <param name="defaultFrameRate">The default frame rate.</param>
        /// <param name="lastFrameTime">The last frame time.</param>
        protected StreamDetail(float defaultFrameRate, long lastFrameTime) : this(defaultFrameRate)
        {
            // lastFrameTime is read as milliseconds since the Unix epoch. For example, 1000 gives
            // 1970-01-01T00:00:01Z.
            LastFrameTime = Instant.FromMillisecondsSinceUnixEpoch(lastFrameTime);
        }

        /// <summary>
        /// Frame rate calculated locally since last frame was received.
        /// Initially this is the reported frame rate from the camera for this stream.
        /// </summary>
        public float FrameRate { get; internal set; }
        /// <summary>
        /// When the one-argument constructor is used, this stays at the default Instant, which is
        /// the Unix epoch.
        /// </summary>
        public Instant LastFrameTime { get; internal set; }
    }
}
