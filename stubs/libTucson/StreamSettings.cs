// Stand-in for libTucson (the decoder client library): what videoAdd needs to start a video on a decoder.
namespace libTucson.StreamSettings
{
    using System;
    using System.Windows;
    using libTucson.utils;
    using PlayState = global::Common.PlayState;

    /// <summary>
    /// A video to start: its source, the layer and screen region it is drawn in, where and how fast it plays, and how
    /// the decoder's pipeline handles it.
    /// </summary>
    public abstract class StreamSettings
    {
        protected StreamSettings(string uri, uint layerHandle, Int32Rect region, PlayState playState, int rotation,
            PipelineTemplate pipelineTemplate, bool enableGpu, bool overwriteAspectRatio, bool showTimestamp)
        {
            Uri = uri;
            LayerHandle = layerHandle;
            Region = region;
            PlayState = playState;
            Rotation = rotation;
            PipelineTemplate = pipelineTemplate;
            EnableGpu = enableGpu;
            OverwriteAspectRatio = overwriteAspectRatio;
            ShowTimestamp = showTimestamp;
        }

        public string Uri { get; }
        public uint LayerHandle { get; }
        public Int32Rect Region { get; }
        public PlayState PlayState { get; }
        /// <summary>Clockwise rotation in degrees (0, 90, 180, 270).</summary>
        public int Rotation { get; }
        public PipelineTemplate PipelineTemplate { get; }
        public bool EnableGpu { get; }
        /// <summary>Fill the region, cropping the frame, instead of keeping the frame's aspect ratio.</summary>
        public bool OverwriteAspectRatio { get; }
        /// <summary>Show the frame's time instead of a "live" label.</summary>
        public bool ShowTimestamp { get; }
    }

    public class RtspStreamSettings : StreamSettings
    {
        public RtspStreamSettings(string uri, string stepDownUri, string metadataUri, StartUpMode startUpMode, uint layerHandle,
            Int32Rect region, PlayState playState, int rotation, PipelineTemplate pipelineTemplate, bool isTcpInterleaved,
            bool enableGpu, bool overwriteAspectRatio, bool allowBuffering, bool showTimestamp, bool enableAllFrameRewind,
            bool isTranscoded, bool useFixedLatency, int rtpLiveLatencyMs, ThermalEtdConfig thermalEtdConfig)
            : base(uri, layerHandle, region, playState, rotation, pipelineTemplate, enableGpu, overwriteAspectRatio, showTimestamp)
        {
            StepDownUri = stepDownUri;
            MetadataUri = metadataUri;
            StartUpMode = startUpMode;
            IsTcpInterleaved = isTcpInterleaved;
            AllowBuffering = allowBuffering;
            EnableAllFrameRewind = enableAllFrameRewind;
            IsTranscoded = isTranscoded;
            UseFixedLatency = useFixedLatency;
            RtpLiveLatencyMs = rtpLiveLatencyMs;
            ThermalEtdConfig = thermalEtdConfig;
        }

        /// <summary>A lower-quality stream of the same source; empty when there is none.</summary>
        public string StepDownUri { get; }
        /// <summary>The stream of analytics metadata drawn over the video; empty when there is none.</summary>
        public string MetadataUri { get; }
        public StartUpMode StartUpMode { get; }
        /// <summary>RTP inside the RTSP TCP connection instead of a separate RTP transport.</summary>
        public bool IsTcpInterleaved { get; }
        public bool AllowBuffering { get; }
        public bool EnableAllFrameRewind { get; }
        public bool IsTranscoded { get; }
        public bool UseFixedLatency { get; }
        public int RtpLiveLatencyMs { get; }
        public ThermalEtdConfig ThermalEtdConfig { get; }
    }

    /// <summary>A video made of JPEG images fetched over HTTP again and again.</summary>
    public class JpegPullStreamSettings : StreamSettings
    {
        public JpegPullStreamSettings(string uri, uint layerHandle, Int32Rect region, PlayState playState, int rotation,
            PipelineTemplate pipelineTemplate, string authentication, TimeSpan refreshRate, bool enableGpu,
            bool overwriteAspectRatio, bool showTimestamp)
            : base(uri, layerHandle, region, playState, rotation, pipelineTemplate, enableGpu, overwriteAspectRatio, showTimestamp)
        {
            Authentication = authentication;
            RefreshRate = refreshRate;
        }

        /// <summary>The credentials sent with each request.</summary>
        public string Authentication { get; }
        /// <summary>Time between two fetches.</summary>
        public TimeSpan RefreshRate { get; }
    }

    /// <summary>A video played from a file.</summary>
    public class FileStreamSettings : StreamSettings
    {
        public FileStreamSettings(string uri, uint layerHandle, Int32Rect region, PlayState playState, PipelineTemplate pipelineTemplate,
            bool enableGpu, bool overwriteAspectRatio, bool showTimestamp, bool enableAllFrameRewind)
            : base(uri, layerHandle, region, playState, 0, pipelineTemplate, enableGpu, overwriteAspectRatio, showTimestamp)
        {
            EnableAllFrameRewind = enableAllFrameRewind;
        }

        public bool EnableAllFrameRewind { get; }
    }

    /// <summary>The decoder pipeline a video runs in, chosen by the kind of camera.</summary>
    public abstract class PipelineTemplate
    {
        protected PipelineTemplate(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public class PipelineTemplateEvo : PipelineTemplate
    {
        public PipelineTemplateEvo(string name) : base(name) { }
    }

    public class PipelineTemplateOptera : PipelineTemplate
    {
        public PipelineTemplateOptera(string name) : base(name) { }
    }

    public class PipelineTemplateFisheye : PipelineTemplate
    {
        public PipelineTemplateFisheye(string name) : base(name) { }
    }

    public class PipelineTemplateDefault : PipelineTemplate
    {
        public PipelineTemplateDefault(string name) : base(name) { }
    }

    /// <summary>Settings of the thermal-camera pipeline, passed through to the decoder with an RTSP video.</summary>
    public class ThermalEtdConfig
    {
    }
}
