// Stand-in for a decoder device (reached through the libTucson stand-in): what a decoder keeps per video, audio,
// export and graphic layer.
using System.Collections.Generic;
using System.Windows;
using libTucson.StreamSettings;
using libTucson.utils;
using PlayState = global::Common.PlayState;

namespace libTucson.Device
{
    /// <summary>
    /// A video the decoder plays: its settings as added, then as changed by the video commands.
    /// </summary>
    public sealed class StandInVideo
    {
        /// <summary>Frame rate of the RTSP and file videos the stand-in plays.</summary>
        public const double NominalFrameRate = 30;

        internal StandInVideo(uint handle, StreamSettings.StreamSettings settings, StandInConnection owner)
        {
            Handle = handle;
            Settings = settings;
            Owner = owner;
            AddedAtMs = StandInDecoder.NowMs;
            Region = settings.Region;
            LayerHandle = settings.LayerHandle;
            Rotation = settings.Rotation;
            PlayState = settings.PlayState ?? new PlayState(AddedAtMs, AddedAtMs, 1);
            Mode = settings is RtspStreamSettings rtsp ? rtsp.StartUpMode : StartUpMode.MODE_NORMAL;
            LiveTimestamp = settings.ShowTimestamp;
            Immersive = new ImmersiveState(this);
        }

        public uint Handle { get; }
        public StreamSettings.StreamSettings Settings { get; }
        internal StandInConnection Owner { get; }
        public string Url => Settings.Uri;
        public long AddedAtMs { get; }
        /// <summary>When the first frame was shown (the Out event); 0 before.</summary>
        public long OutAtMs { get; internal set; }
        public Int32Rect Region { get; internal set; }
        /// <summary>Part of the frame shown (fractions), when cropped.</summary>
        public Rect? Crop { get; internal set; }
        public uint LayerHandle { get; }
        public int Rotation { get; internal set; }
        /// <summary>At PlayState.Timestamp the video showed PlayState.Anchor, moving at PlayState.Speed (0 = paused).</summary>
        public PlayState PlayState { get; internal set; }
        /// <summary>Frames prepared by videoQueueFrames for a later videoPlay.</summary>
        public PlayState QueuedFrames { get; internal set; }
        /// <summary>Stopped by videoStop: the tile stays, the player does not run.</summary>
        public bool IsStopped { get; internal set; }
        public StartUpMode Mode { get; internal set; }
        public bool LowLatency { get; internal set; }
        public string SecondaryUrl { get; internal set; }
        public bool OverlayShown { get; internal set; }
        public int OverlayRightMargin { get; internal set; }
        public uint OverlayTextRgb { get; internal set; }
        public float OverlayOpacity { get; internal set; }
        public bool LiveTimestamp { get; internal set; }
        public bool MotionOverlay { get; internal set; }
        public bool DrawingOverlay { get; internal set; }
        public bool LatencyMeasurement { get; internal set; }
        /// <summary>ONVIF analytics overlays: active overlays, bounding boxes, detection zones, counting lines, line counts.</summary>
        public bool[] OnvifOverlays { get; internal set; } = new bool[5];
        public bool PtzMoving { get; internal set; }
        /// <summary>Immersive PTZ state (videoElementCtrl).</summary>
        public ImmersiveState Immersive { get; }

        public double FrameRate => Settings is JpegPullStreamSettings jpeg
            ? (jpeg.RefreshRate.TotalSeconds > 0 ? 1 / jpeg.RefreshRate.TotalSeconds : 0)
            : NominalFrameRate;

        /// <summary>
        /// Stream time (ms since the epoch) shown at <paramref name="nowMs"/>. An anchor before the epoch (the caller's
        /// "no anchor") plays live: the current time.
        /// </summary>
        public long PositionAt(long nowMs) => PlayState.Anchor < 0 ? nowMs : PlayState.Anchor + (long)((nowMs - PlayState.Timestamp) * PlayState.Speed);

        /// <summary>Shows the frame at <paramref name="anchor"/>, or the next/previous frame when it is 0; pauses.</summary>
        internal void Step(long anchor, int direction)
        {
            var now = StandInDecoder.NowMs;
            var frameMs = (long)(1000 / (FrameRate > 0 ? FrameRate : NominalFrameRate));
            PlayState = new PlayState(anchor != 0 ? anchor : PositionAt(now) + direction * frameMs, now, 0);
        }
    }

    /// <summary>An audio stream or an export the decoder runs.</summary>
    public sealed class StandInProcess
    {
        internal StandInProcess(uint handle, string url)
        {
            Handle = handle;
            Url = url;
        }

        public uint Handle { get; }
        /// <summary>Audio URL, or the export's input.</summary>
        public string Url { get; }
        public bool ForceTcp { get; internal set; }
        /// <summary>The export's output file.</summary>
        public string Output { get; internal set; }
        /// <summary>The export has written its whole output.</summary>
        public bool IsDone { get; internal set; }
    }

    /// <summary>A graphic layer and the images set on it.</summary>
    public sealed class StandInLayer
    {
        internal StandInLayer(uint handle)
        {
            Handle = handle;
        }

        public uint Handle { get; }
        public List<KeyValuePair<Int32Rect, byte[]>> Graphics { get; } = new List<KeyValuePair<Int32Rect, byte[]>>();

        /// <summary>Removes the images that lie in the cleared area.</summary>
        internal void Clear(int x, int y, int width, int height)
        {
            Graphics.RemoveAll(g => g.Key.X >= x && g.Key.Y >= y && g.Key.X + g.Key.Width <= x + width && g.Key.Y + g.Key.Height <= y + height);
        }
    }
}
