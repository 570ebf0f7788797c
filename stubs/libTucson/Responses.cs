// Stand-in for libTucson (the decoder client library): answers of the decoder commands that return more than a Status.
// Each value is present only when the decoder gave it.
namespace libTucson.Responses
{
    using Functional.Option;
    using libTucson.utils;

    public class ProcessAddResponse
    {
        public ProcessAddResponse(Status result, Option<uint> newProcessHandle)
        {
            Result = result;
            NewProcessHandle = newProcessHandle;
        }

        public Status Result { get; }
        /// <summary>The handle of the video, audio or export the decoder started.</summary>
        public Option<uint> NewProcessHandle { get; }
    }

    public class VideoGetInfoResponse
    {
        public VideoGetInfoResponse(Status result)
        {
            Result = result;
        }

        public Status Result { get; }
        public Option<int> Width { get; set; }
        public Option<int> Height { get; set; }
        public Option<float> FrameRate { get; set; }
        /// <summary>Stream time of the last frame shown, in ms since the epoch.</summary>
        public Option<long> LastFrameTime { get; set; }
        public Option<string> Url { get; set; }
        public Option<utils.Transport> Transport { get; set; }
        public Option<string> MulticastGroup { get; set; }
        public Option<int> ClientPortMin { get; set; }
        public Option<int> ClientPortMax { get; set; }
        public Option<VideoEncoding> Encoding { get; set; }
        public Option<string> EncodingProfile { get; set; }
    }

    /// <summary>Statistics of a video; the times are the decoder's clock in µs since the epoch.</summary>
    public class VideoStatsResponse
    {
        public VideoStatsResponse(Status result)
        {
            Result = result;
        }

        public Status Result { get; }
        public Option<StartUpMode> CurrentMode { get; set; }
        public Option<long> VxdStartTimeUSec { get; set; }
        public Option<long> RtspConnectStartTimeUSec { get; set; }
        public Option<long> RtspCommStartTimeUSec { get; set; }
        public Option<long> RtspPlay1TimeUSec { get; set; }
        public Option<long> RtspPlay2TimeUSec { get; set; }
        public Option<long> FirstPacketTimeUSec { get; set; }
        public Option<long> FirstIFrameEndTimeUSec { get; set; }
        public Option<long> FirstFrameTimeUSec { get; set; }
        public Option<float> DecodedFramerate { get; set; }
        public Option<float> RenderedFramerate { get; set; }
        public Option<float> LateFramesRatio { get; set; }
        public Option<long> AvgFrameLatenessInUSec { get; set; }
        /// <summary>Bits per second.</summary>
        public Option<long> Bitrate { get; set; }
        public Option<bool> IsIFrameOnlyMode { get; set; }
        public Option<long> NumLostPackets { get; set; }
        public Option<long> RtxCount { get; set; }
        public Option<bool> IsGpuAccelerationEnabled { get; set; }
        public Option<long> PipelineLatencyMSec { get; set; }
    }

    public class VideoSnapshotResponse
    {
        public VideoSnapshotResponse(Status result)
        {
            Result = result;
        }

        public Status Result { get; }
        /// <summary>Where the decoder wrote the image.</summary>
        public Option<string> Path { get; set; }
        /// <summary>Stream time of the frame, in ms since the epoch.</summary>
        public Option<long> Time { get; set; }
    }

    public class VideoGetCellInfoResponse
    {
        public VideoGetCellInfoResponse(Status result)
        {
            Result = result;
        }

        public Status Result { get; }
        public Option<VideoCellChange> Info { get; set; }
    }

    public class VideoStopResponse
    {
        public VideoStopResponse(Status result)
        {
            Result = result;
        }

        public Status Result { get; }
    }
}
