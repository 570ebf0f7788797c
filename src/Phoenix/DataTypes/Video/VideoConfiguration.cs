using Dranetia.Phoenix.Interfaces.Devices;
using Dranetia.Phoenix.Interfaces.Streaming;
using libTucson.StreamSettings;

namespace Dranetia.Phoenix.DataTypes.Video
{
    /// <summary>
    /// How a video is to be decoded and shown, as chosen for its camera.
    /// </summary>
    public class VideoConfiguration
    {
        public PipelineType PipelineType { get; set; }

        public ProtocolType ProtocolType { get; set; }

        public VideoQuality Quality { get; set; }

        public VideoAspectRatioMode AspectRatioMode { get; set; }

        public bool EnableGpuDecoding { get; set; }

        public bool AllowBuffering { get; set; }

        public bool IsTranscoded { get; set; }

        /// <summary>
        /// When set, live video is held at a fixed latency of RtpLiveLatencyMs.
        /// </summary>
        public bool UseFixedLatency { get; set; }

        public int RtpLiveLatencyMs { get; set; }

        /// <summary>
        /// Credentials for JPEG pull streams.
        /// </summary>
        public string Authentication { get; set; }

        public ThermalEtdConfig ThermalEtdConfig { get; set; }
    }
}
