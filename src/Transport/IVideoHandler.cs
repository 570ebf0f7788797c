using Functional.Option;
using libTucson.Iptz;
using NodaTime;
using Dranetia.Phoenix.DataTypes.Overlays;
using Dranetia.Phoenix.UI.Tucson.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.DataTypes.Video;
using Dranetia.Phoenix.UI.Tucson.Core;

namespace Dranetia.Phoenix.UI.Tucson.Transport
{
    /// <summary>
    /// Contract for driving one video player through its video engine. Link a display with
    /// SetImageable before Play or Queue. Each operation returns a
    /// Task, so callers should await it before issuing a step that depends on its outcome.
    /// DisposeAsync shuts the player down and releases its resources, so no further calls should
    /// follow it.
    /// </summary>
    public interface IVideoHandler : IHandler
    {        
        /// <summary>
        /// Raised when the video has been added to the video engine. The VideoAdded task reports
        /// the same milestone, so a caller that subscribes late can await that task and still see
        /// it.
        /// </summary>
        event EventHandler Added;

        /// <summary>
        /// Occurs this handlers monitor list has changed
        /// </summary>
        event EventHandler MonitorListChanged;        

        /// <summary>
        /// Gets the last requested play parameter.
        /// </summary>
        PlayParameter LastRequestedPlayParameter { get; }

        /// <summary>
        /// The imageable this video handler should be linked with.
        /// </summary>
        /// <param name="imageable">The control that displays the video</param>
        Task SetImageable(IImageable imageable);

        /// <summary>
        /// Completes when the video has been added(playing on the video engine)
        /// </summary>
        Task VideoAdded {get;}

        /// <summary>
        /// Play a video, imageable must be set first
        /// SetImageable(...)
        /// </summary>
        /// <param name="param">The play parameters</param>
        /// <param name="waitForVideoOut">When set, the method will wait until the initial frame has been displayed before returning</param>
        Task Play(PlayParameter param, bool waitForVideoOut = false);

        /// <summary>
        /// Set the low latency video playback mode.
        /// </summary>
        Task SetLowLatencyMode(bool isLowLatency);

        /// <summary>
        /// Pause at a given point in time
        /// </summary>
        /// <param name="time">time to auto pause at</param>
        Task Pause(Instant time);

        /// <summary>
        /// Steps forward from the anchor
        /// </summary>
        /// <param name="anchor">the start point for playback</param>
        Task StepForward(Instant anchor);

        /// <summary>
        /// Steps forward the current frame if paused
        /// </summary>
        Task StepFrameForward();

        /// <summary>
        /// Steps backward from the anchor
        /// </summary>
        /// <param name="anchor">the start point for playback</param>
        Task StepBackward(Instant anchor);

        /// <summary>
        /// Get last know detail of this player
        /// </summary>
        VideoDetail GetVideoDetail();

        /// <summary>
        /// Queue another video to play
        /// </summary>
        Task Queue(PlayParameter param);

        /// <summary>
        /// Updates the video information
        /// </summary>
        Task UpdateVideoInformation(CancellationToken cancellationToken);

        /// <summary>
        /// Gets the video stats (useful for debugging)
        /// </summary>
        /// <param name="outputToLog">Indicates whether to output the video statistics to the log</param>
        /// <returns>the video statistics, if available</returns>
        Task<Option<VideoStatistics>> GetVideoStats(bool outputToLog = true);

        /// <summary>
        /// Set the overlay visibility
        /// </summary>
        Task SetOverlayVisibility(bool isOverlayVisible, bool useFilledBackground = true);

        /// <summary>
        /// Draws the overlay on the backbuffer
        /// </summary>
        Task DrawOverlay(OverlayDrawing overlay);


        /// <summary>
        /// Updates an overlay on the back buffer
        /// </summary>
        Task UpdateOverlay(OverlayDrawing overlay);

        /// <summary>
        /// Removes an overlay from the back buffer
        /// </summary>
        Task RemoveOverlay(string overlayId);

        /// <summary>
        /// Removes all overlays from the back buffer
        /// </summary>
        Task RemoveAllOverlays();

        /// <summary>
        /// Show/Hide the spinner
        /// </summary>
        Task ShowHideSpinner(bool show);

        /// <summary>
        /// True when this video is being displayed by the local card
        /// </summary>
        bool IsDisplayedLocally { get; }

        /// <summary>
        /// True when this video is being displayed on the enhanced decoder
        /// </summary>
        bool IsDisplayedOnEnhancedDecoder { get; }

        /// <summary>
        /// True when this video was downgraded on it's own
        /// </summary>
        bool IsSelfDowngraded { get; }

        /// <summary>
        /// Gets the buffering percent of this video
        /// </summary>
        int BufferingPercent { get; }

        /// <summary>
        /// Shuts down this player and releases all resources 
        /// </summary>
        Task DisposeAsync();

        /// <summary>
        /// Takes a snapshot of this video player
        /// </summary>
        Task<SnapshotInfo> TakeSnapshot(CancellationToken cancelToken);               

        /// <summary>
        /// Upgrade the quality of the video
        /// </summary>
        Task Upgrade();

        /// <summary>
        /// Downgrade the quality of the video
        /// </summary>
        Task Downgrade();

        /// <summary>
        /// Restores the video quality, in contrast to the explicit Upgrade and Downgrade calls.
        /// IsSelfDowngraded separately reports whether the player lowered its quality on its own.
        /// </summary>
        Task RestoreQuality();

        /// <summary>
        /// Rotates the video by a given amount
        /// </summary>
        /// <param name="rotation">The amount to rotate by.</param>
        Task Rotate(VideoRotation rotation);

        /// <summary>
        /// Show or hide the simple motion overlay
        /// </summary>
        /// <param name="show">Flag to indicate if the simple motion overlay should be shown or hidden</param>
        Task ShowSimpleMotionOverlay(bool show);

        /// <summary>
        /// Show or hide the analytics drawing data overlay
        /// </summary>
        /// <param name="show">Flag to indicate if the analytics drawing data overlay should be shown or hidden</param>
        Task ShowAnalyticsDrawingDataOverlay(bool show);

        /// <summary>
        /// Shows or hides the latency measurement tool
        /// </summary>
        Task ShowLatencyMeasurementTool(bool show);

        /// <summary>
        /// Send teleaux data to and from a device.
        /// </summary>
        Task<Response> SendData(Request request);

        /// <summary>
        /// Resets the video engine
        /// </summary>
        Task Reset();

        /// <summary>
        /// Called when we begin a gap in the playback of video
        /// </summary>
        Task EnterGap();

        /// <summary>
        /// Called when the gap is over
        /// </summary>
        Task ExitGap();

        /// <summary>
        /// Stops playing the video
        /// </summary>
        Task Stop();

        /// <summary>
        /// Notifies the player that PTZ has Started or Stopped
        /// </summary>
        /// <param name="eventTime">When the PTZ Start or Stop command was received</param>
        Task NotifyPtzStartedOrStopped(bool started, Instant eventTime);

        /// <summary>
        /// Enables or disables the live timestamp for this player (if applicable)
        /// </summary>
        Task EnableDisableLiveTimestamp(bool enable);

        /// <summary>
        /// Each nullable flag sets one category of ONVIF analytics overlay: active overlays,
        /// bounding boxes, detection zones, counting lines or counting line counts.
        /// </summary>
        Task ConfigureOnvifAnalyticsOverlays(bool? showActiveOverlays, bool? showBoundingBoxes, bool? showDetectionZones, bool? showCountingLines, bool? showCountingLineCounts);
    }
}
