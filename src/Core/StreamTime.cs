namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// A stream's play position as the decoder reported it.
    /// </summary>
    public class StreamTime
    {
        public StreamTime(int videoId, long timeInMs)
        {
            VideoId = videoId;
            TimeInMs = timeInMs;
        }

        public int VideoId { get; }

        /// <summary>
        /// Milliseconds since the Unix epoch.
        /// </summary>
        public long TimeInMs { get; }
    }
}
