// Stand-in for libTucson (the decoder client library): the play position and speed the library hands to a decoder.
namespace Common
{
    /// <summary>
    /// Where a stream plays: at <see cref="Timestamp"/> (ms since the epoch) the stream shows the time
    /// <see cref="Anchor"/> (ms since the epoch) and advances at <see cref="Speed"/> (1 = real time, negative = reverse, 0 = paused).
    /// </summary>
    public class PlayState
    {
        public PlayState(long anchor, long timestamp, double speed)
        {
            Anchor = anchor;
            Timestamp = timestamp;
            Speed = speed;
        }

        public long Anchor { get; }
        public long Timestamp { get; }
        public double Speed { get; }
    }
}
