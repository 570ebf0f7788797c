namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// A decoder's statistics for one video.
    /// </summary>
    public class VideoStatistics
    {
        public VideoStatistics(long bitrate, int streamDownGraded, bool isIFrameOnlyMode, long numLostPackets, long rtxCount,
            bool isGpuAccelerationEnabled, CallupTiming callupTiming, long pipelineLatencyMSec, Framerates framerates,
            DisplayJitter displayJitter)
        {
            Bitrate = bitrate;
            StreamDownGraded = streamDownGraded;
            IsIFrameOnlyMode = isIFrameOnlyMode;
            NumLostPackets = numLostPackets;
            RtxCount = rtxCount;
            IsGpuAccelerationEnabled = isGpuAccelerationEnabled;
            CallupTiming = callupTiming;
            PipelineLatencyMSec = pipelineLatencyMSec;
            Framerates = framerates;
            DisplayJitter = displayJitter;
        }

        public long Bitrate { get; }

        /// <summary>
        /// 1 when the decoder runs the video in a reduced mode (low frame rate or blend), else 0.
        /// </summary>
        public int StreamDownGraded { get; }

        public bool IsIFrameOnlyMode { get; }

        public long NumLostPackets { get; }

        /// <summary>
        /// How many packets were sent again.
        /// </summary>
        public long RtxCount { get; }

        public bool IsGpuAccelerationEnabled { get; }

        public CallupTiming CallupTiming { get; }

        public long PipelineLatencyMSec { get; }

        public Framerates Framerates { get; }

        public DisplayJitter DisplayJitter { get; }
    }
}
