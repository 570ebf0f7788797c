/*
 * Holds the ten instants recorded while one video is brought up, set once by the constructor and
 * then only read, with no logic of its own. Subtracting two of them gives a NodaTime Duration: for
 * example, FirstFrameTime minus VideoAddRequestTime at 10,000,000 ticks apart is one second of
 * call-up.
 */
using NodaTime;

namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// When each step of bringing up a video happened, from the request to the first frame shown;
    /// Instant.MinValue marks a step not reached.
    /// </summary>
    public class CallupTiming
    {
        /// <summary>
        /// Every argument is an Instant and they are matched by position, so two swapped arguments
        /// still compile; keep call sites in this order.
        /// </summary>
        public CallupTiming(Instant videoAddRequestTime, Instant videoAddCallTime, Instant vxdStartTime, Instant rtspConnectStartTime,
            Instant rtspCommStartTime, Instant rtspPlay1Time, Instant rtspPlay2Time, Instant firstPacketTime, Instant firstIFrameEndTime,
            Instant firstFrameTime)
        {
            VideoAddRequestTime = videoAddRequestTime;
            VideoAddCallTime = videoAddCallTime;
            VxdStartTime = vxdStartTime;
            RtspConnectStartTime = rtspConnectStartTime;
            RtspCommStartTime = rtspCommStartTime;
            RtspPlay1Time = rtspPlay1Time;
            RtspPlay2Time = rtspPlay2Time;
            FirstPacketTime = firstPacketTime;
            FirstIFrameEndTime = firstIFrameEndTime;
            FirstFrameTime = firstFrameTime;
        }

        public Instant VideoAddRequestTime { get; }

        public Instant VideoAddCallTime { get; }

        public Instant VxdStartTime { get; }

        public Instant RtspConnectStartTime { get; }

        public Instant RtspCommStartTime { get; }

        public Instant RtspPlay1Time { get; }

        public Instant RtspPlay2Time { get; }

        public Instant FirstPacketTime { get; }

        public Instant FirstIFrameEndTime { get; }

        /// <summary>
        /// When this is Instant.MinValue, no frame was ever shown, and ToString prints the raw tick
        /// count instead of a date.
        /// </summary>
        public Instant FirstFrameTime { get; }
    }
}
