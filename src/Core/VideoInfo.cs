/*
 * Holds one video tile's state across the streams the decoder plays for it. The constructor copies
 * the add request and the view settings. Handle and the reported-detail properties follow
 * whichever stream is current. ResetForNewStream clears only those stream-bound fields before a
 * re-add, so the new stream starts from the same request, view settings and RecoveryData.
 */
using System.Net;
using System.Windows;
using NodaTime;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.DataTypes.Video;
using Region = Dranetia.Phoenix.UI.Tucson.Transport.Region;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// What the decoder knows about one video tile: the request that created it, the handle of its
    /// current stream, the view settings to reapply after a re-add, and the last reported detail.
    /// </summary>
    public class VideoInfo
    {
        public VideoInfo(int videoId, uint handle, PlayParameter playParameter, string uri, string stepDownUri, string metadataUri,
            Region region, int layerId, bool downgraded, VideoConfiguration configuration, IReceiveStreamMessages messageReceiver,
            IVideoCellChangeReceiver cellChangeReceiver, Region cropRegion, int rotation, bool isOverlayVisible, bool useFilledBackground,
            int bufferingPercent, bool showMotionDataOverlay, bool showAnalyticsDrawingDataOverlay, bool showLatencyMeasurementTool,
            bool useLiveLabelForTimestamp, bool useFixedLatency, int rtpLiveLatencyMs)
        {
            VideoId = videoId;
            Handle = handle;
            RecoveryPlayParameter = playParameter;
            // Copied once from the first play parameter. A later RecoveryPlayParameter does not
            // change it unless it is set separately.
            VideoAddRequestTime = playParameter.RequestTime;
            Uri = uri;
            StepDownUri = stepDownUri;
            MetadataUri = metadataUri;
            Region = region;
            LayerId = layerId;
            Downgraded = downgraded;
            Configuration = configuration;
            MessageReceiver = messageReceiver;
            VideoCellChangeReciever = cellChangeReceiver;
            CropRegion = cropRegion;
            Rotation = rotation;
            IsOverlayVisible = isOverlayVisible;
            UseFilledBackground = useFilledBackground;
            BufferingPercent = bufferingPercent;
            ShowMotionDataOverlay = showMotionDataOverlay;
            ShowAnalyticsDrawingDataOverlay = showAnalyticsDrawingDataOverlay;
            ShowLatencyMeasurementTool = showLatencyMeasurementTool;
            UseLiveLabelForTimestamp = useLiveLabelForTimestamp;
            UseFixedLatency = useFixedLatency;
            RtpLiveLatencyMs = rtpLiveLatencyMs;
        }

        public int VideoId { get; }
        /// <summary>
        /// Holds the current stream's handle; ResetForNewStream sets it to 0 until a new stream's
        /// handle is assigned.
        /// </summary>
        public uint Handle { get; set; }
        public int LayerId { get; }
        public VideoConfiguration Configuration { get; }
        public IReceiveStreamMessages MessageReceiver { get; }
        public IVideoCellChangeReceiver VideoCellChangeReciever { get; }
        /// <summary>
        /// Created with the tile and has no setter, so recovery progress outlives every
        /// ResetForNewStream and re-add.
        /// </summary>
        public RecoveryData RecoveryData { get; } = new RecoveryData();
        /// <summary>
        /// This and RtpLiveLatencyMs are get-only, fixed at construction, unlike the view settings
        /// below.
        /// </summary>
        public bool UseFixedLatency { get; }
        public int RtpLiveLatencyMs { get; }

        /// <summary>
        /// The play parameter a re-add starts from: the last one requested for this tile.
        /// </summary>
        public PlayParameter RecoveryPlayParameter { get; set; }
        public string Uri { get; set; }
        public string StepDownUri { get; set; }
        public string MetadataUri { get; set; }
        public Region Region { get; set; }
        public Region CropRegion { get; set; }
        public bool Downgraded { get; set; }
        public int Rotation { get; set; }

        public bool IsOverlayVisible { get; set; }
        public bool UseFilledBackground { get; set; }
        public bool ShowMotionDataOverlay { get; set; }
        public bool ShowAnalyticsDrawingDataOverlay { get; set; }
        public bool ShowLatencyMeasurementTool { get; set; }
        /// <summary>
        /// The advanced analytics flags and EnableAllFrameRewind are not constructor arguments:
        /// they start false and change only through their setters.
        /// </summary>
        public bool ShowAdvancedAnalyticsActiveOverlays { get; set; }
        public bool ShowAdvancedAnalyticsBoundingBoxes { get; set; }
        public bool ShowAdvancedAnalyticsDetectionZones { get; set; }
        public bool ShowAdvancedAnalyticsCountingLines { get; set; }
        public bool ShowAdvancedAnalyticsCountingLineCounts { get; set; }
        public bool UseLiveLabelForTimestamp { get; set; }
        public bool EnableAllFrameRewind { get; set; }

        /// <summary>
        /// Set when a delete was requested; queued commands for the tile then leave the decoder alone.
        /// </summary>
        public bool Deleting { get; set; }
        /// <summary>
        /// AddedToDecoder and IsPlaying describe the current stream and are cleared by
        /// ResetForNewStream.
        /// </summary>
        public bool AddedToDecoder { get; set; }
        public bool IsPlaying { get; set; }
        /// <summary>
        /// Cleared by ResetForNewStream, while Downgraded is kept across a re-add.
        /// </summary>
        public bool IsSelfDowngraded { get; set; }
        /// <summary>
        /// Set from the constructor and not touched by ResetForNewStream.
        /// </summary>
        public int BufferingPercent { get; set; }

        public Instant VideoAddRequestTime { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays at NodaTime's default, the Unix epoch, until
        /// assigned.
        /// </summary>
        public Instant VideoAddTime { get; set; }

        /// <summary>
        /// These properties mirror VideoDetail's fields for the current stream and start at their
        /// defaults until assigned.
        /// </summary>
        public Instant LastFrameTime { get; set; }
        public Size Resolution { get; set; }
        public float FrameRate { get; set; }
        public System.Uri Url { get; set; }
        public Dranetia.Phoenix.DataTypes.Streaming.Transport Transport { get; set; }
        public IPAddress MulticastGroup { get; set; }
        public int ClientPortMin { get; set; }
        public int ClientPortMax { get; set; }
        public VideoEncoding Encoding { get; set; }
        public string EncodingProfile { get; set; }

        /// <summary>
        /// Forgets what belonged to the previous stream (its handle, playing state and reported
        /// detail) before the tile is added again. The request, view settings, recovery data and
        /// Deleting are kept.
        /// </summary>
        public void ResetForNewStream()
        {
            // Handle 0 marks that no stream belongs to the tile until the re-add assigns one.
            Handle = 0;
            AddedToDecoder = false;
            IsPlaying = false;
            IsSelfDowngraded = false;
            // default(Instant) is the Unix epoch in NodaTime.
            LastFrameTime = default(Instant);
            Resolution = default(Size);
            FrameRate = 0;
            Url = null;
            // Transport and Encoding go back to their Unknown members rather than to the enums'
            // default values.
            Transport = Dranetia.Phoenix.DataTypes.Streaming.Transport.Unknown;
            MulticastGroup = null;
            ClientPortMin = 0;
            ClientPortMax = 0;
            Encoding = VideoEncoding.Unknown;
            EncodingProfile = null;
        }
    }
}
