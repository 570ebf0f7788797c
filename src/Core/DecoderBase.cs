/*
 * Drives one networked video decoder through a single-threaded command queue. Public methods wrap
 * their decoder call in a Func<Status>, AddTask enqueues it as a DecoderTask, and TaskLoop,
 * started by StartTaskLoop, runs the tasks one at a time against whichever TombstoneInterface is
 * current when each task runs. Per-video state is held in _videoMap as VideoInfo objects keyed by
 * the caller's video id. Queued work reads decoder handles from these objects and records play
 * parameters, crop, rotation and overlay flags there, so RestoreVideo can rebuild streams after a
 * reconnect. OnDisconnected and OnConnected swap between a DisconnectedTombstoneInterface and the
 * live interface, and Connect only finishes once OnConnected runs or its 20-second timer gives up,
 * so the loop must already be running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Functional.Option;
using NodaTime;
using Dranetia.Phoenix.Common;
using Dranetia.Phoenix.Common.Collections;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.DataTypes.Extensions;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.DataTypes.Video;
using Dranetia.Phoenix.Interfaces.Devices;
using Dranetia.Phoenix.Interfaces.Log;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Core.DecoderTasks;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using Dranetia.Phoenix.UI.Tucson.Exceptions;
using Dranetia.Phoenix.UI.Tucson.Extensions;
using Dranetia.Phoenix.UI.Tucson.Transport;
using Common;
using GalaSoft.MvvmLight.Messaging;
using libTucson;
using libTucson.Common;
using libTucson.Iptz;
using libTucson.Responses;
using libTucson.StreamSettings;
using libTucson.utils;
using Dranetia.Phoenix.UI.Tucson.Properties;
using Dranetia.Phoenix.Interfaces.Streaming;
using Duration = NodaTime.Duration;
using Monitor = Dranetia.Phoenix.UI.Tucson.Core.Configuration.Monitor;
using PipelineType = Dranetia.Phoenix.Interfaces.Devices.PipelineType;
using Region = Dranetia.Phoenix.UI.Tucson.Transport.Region;
using StartUpMode = libTucson.utils.StartUpMode;
using Timer = System.Timers.Timer;
using VideoEncoding = Dranetia.Phoenix.DataTypes.Video.VideoEncoding;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// A base class for implementing a stream decoder.
    /// </summary>
    public abstract class DecoderBase : IDisposable
    {
        /// <summary>
        /// Default value used for rotation.
        /// </summary>
        protected const int DEFAULT_ROTATION = 0;

        /// <summary>
        /// Period after which tasks will be flagged in the log.
        /// </summary>
        private static readonly TimeSpan MIN_DELAY_THRESHOLD = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// Longest time VideoTransition waits for the caller's outTask before it deletes the old
        /// handle; TimeoutAfter ends the wait after 10 seconds.
        /// </summary>
        private static readonly TimeSpan SWAP_TIMEOUT = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Overlay timestamp format, built once when the type is initialized from the current
        /// culture's short date and long time patterns, and passed to every videoOverlay call.
        /// </summary>
        private static readonly string DATE_TIME_FORMAT = $@"{DateTimeFormatInfo.CurrentInfo.ShortDatePattern} {DateTimeFormatInfo.CurrentInfo.LongTimePattern}";

        /// <summary>
        /// Swapped in by OnDisconnected, so tasks that run while the link is down call this object
        /// instead of the live connection.
        /// </summary>
        private readonly TombstoneInterface _disconnectedTombstoneInterface;
        /// <summary>
        /// Matches replies passed to VideoElementDataReceived with pending VideoElementControl
        /// requests by request id.
        /// </summary>
        private readonly VideoElementDataManager _videoElementDataManager;

        /// <summary>
        /// Every video this decoder knows, keyed by the caller's video id. VideoAdd puts entries
        /// here before any decoder call; an entry leaves only when a handle is taken with remove
        /// set, as VideoDelete does.
        /// </summary>
        protected readonly ConcurrentDictionary<int, VideoInfo> _videoMap;
        /// <summary>
        /// Queue consumed by TaskLoop; AddTask wraps each DecoderTask in a StrongBox so the loop
        /// can clear the reference after running it.
        /// </summary>
        protected readonly BlockingSwappableCollection<DecoderTask> _pendingTasks;
        /// <summary>
        /// Cancelled by Dispose, which ends the consuming enumeration in TaskLoop.
        /// </summary>
        protected readonly CancellationTokenSource _taskLoopCancellationSource;
        /// <summary>
        /// A new source is created by each Connect; OnConnected completes it with true, and
        /// Connect's timer or a failed connect request completes it with false.
        /// </summary>
        protected TaskCompletionSource<bool> _onInitialConnection;
        protected readonly IClock _clock;

        private const int OVERLAY_RIGHT_MARGIN_PX = 34;

        private const uint OVERLAY_TEXT_COLOR = 0x97CB59;

        private const uint OVERLAY_BACKGROUND_COLOR = 0x000000;

        /// <summary>
        /// Sent as background opacity only when a filled background is requested; 0 is sent
        /// otherwise.
        /// </summary>
        private const float OVERLAY_OPACITY = 0.50f;

        /// <summary>
        /// Cap used by ShouldEnableAllFrameRewind: a non-live video gets all-frame rewind only
        /// while fewer than this many videos in other regions already have it on.
        /// </summary>
        private const int MAX_ALL_FRAME_REWIND_STREAMS = 4;

        /// <summary>
        /// Kept beside _pendingTasks, which is built over it, so log lines can report its
        /// SwapCounter.
        /// </summary>
        private readonly SwappableQueue<DecoderTask> _swappableQueue;
        /// <summary>
        /// Exclusive scheduler: the enqueue steps in AddTask run one at a time and never in
        /// parallel with each other.
        /// </summary>
        private readonly TaskScheduler _addTaskScheduler;
        /// <summary>
        /// Live connection given to the constructor; OnConnected makes it current again and Lock
        /// reads UsesFtps from it.
        /// </summary>
        private readonly TombstoneInterface _tombstoneInterface;

        /// <summary>
        /// Common constructor for handling values that are always passed along by derived types.
        /// </summary>
        /// <param name="monitor">The monitor that this decoder is outputting to.</param>
        /// <param name="tombstoneInterface">The interface that talks to Tucson.</param>
        /// <param name="clock">The clock used for timing.</param>
        /// <param name="ip">The ip address of this decoder.</param>
        /// <param name="decoderLogger">The logger for this decoder.</param>
        protected DecoderBase(Monitor monitor, TombstoneInterface tombstoneInterface, IClock clock, string ip, ILogger decoderLogger)
        {
            // The text is parsed and stored in normalized form, so IP holds the output of
            // IPAddress.ToString; an unparsable string fails here before any field is set.
            if (!IPAddress.TryParse(ip, out var ipAddress))
            {
                throw new ArgumentException("A valid IP address is required when creating a new decoder.");
            }

            IP = ipAddress.ToString();

            // Starts with the single monitor passed in.
            Monitors = new List<Monitor> { monitor };
            _tombstoneInterface = tombstoneInterface;
            _disconnectedTombstoneInterface = new DisconnectedTombstoneInterface(decoderLogger);
            // Starts on the live interface; OnDisconnected and OnConnected swap this property
            // later.
            TombstoneInterface = _tombstoneInterface;
            _videoMap = new ConcurrentDictionary<int, VideoInfo>();
            _swappableQueue = new SwappableQueue<DecoderTask>();
            _pendingTasks = new BlockingSwappableCollection<DecoderTask>(_swappableQueue);
            _addTaskScheduler = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;
            _videoElementDataManager = new VideoElementDataManager();
            _taskLoopCancellationSource = new CancellationTokenSource();
            _clock = clock;
            Logger = decoderLogger;
        }

        /// <summary>
        /// Type of this decoder.
        /// </summary>
        public abstract DecoderKind DecoderKind { get; }

        /// <summary>
        /// Called inside Connect's queued task once connectReq succeeds and the timeout timer has
        /// started.
        /// </summary>
        protected abstract void RegisterForMessages();

        /// <summary>
        /// Returns the decoder layer handle for a layer id; GetStreamSettings calls it with remove
        /// left false for each stream it builds.
        /// </summary>
        protected abstract uint GetLayerHandle(int layerId, bool remove = false);

        /// <summary>
        /// The list of monitors that this decoder is connected to.
        /// </summary>
        public List<Monitor> Monitors { get; private set; }

        /// <summary>
        /// Get the IP Address of this decoder as a string.
        /// </summary>
        public string IP { get; private set; }
        
        /// <summary>
        /// Get the connected state of the decoder.
        /// </summary>
        public bool IsConnected { get; set; }

        /// <summary>
        /// Set from the interface by a successful Lock or GetStatus, and passed into each
        /// SnapshotInfo.
        /// </summary>
        public bool UsesFtps { get; private set; }

        /// <summary>
        /// A list of the current video infos this decoder knows about.
        /// </summary>
        protected IReadOnlyList<VideoInfo> CurrentVideoInfos => _videoMap.Values.ToList();

        /// <summary>
        /// Event is raised when internal decoder error occurs.
        /// </summary>
        public event EventHandler<DecoderErrorEventArgs> Error;

        /// <summary>
        /// Event raised when a video add request fails.
        /// </summary>
        public virtual event EventHandler<VideoEventArgs<Status>> VideoAddError;

        protected Dranetia.Phoenix.Interfaces.Log.ILogger Logger { get; }
        /// <summary>
        /// Every queued lambda reads this property when it runs, not when it was queued, so a task
        /// queued while connected can still end up on the disconnected interface.
        /// </summary>
        protected TombstoneInterface TombstoneInterface { get; private set; }
        /// <summary>
        /// Set by a successful Lock and cleared by Unlock and ForceUnlock before their calls;
        /// OnConnected restores video and graphics only while it is true.
        /// </summary>
        protected virtual bool IsLocked { get; private set; }
        /// <summary>
        /// Starts signalled; OnDisconnected resets it and OnConnected sets it again.
        /// </summary>
        protected ManualResetEvent ConnectedEvent { get; } = new ManualResetEvent(true);

        /// <summary>
        /// Token of the latest restore started by OnConnected; each new connection cancels it, so
        /// an older restore still waiting in the queue returns without doing work.
        /// </summary>
        private CancellationTokenSource _restoreCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Requests a new video be added.
        /// </summary>
        /// <param name="videoId">The id of the video request. This should always be
        /// unique across the believed world. Should be the value sent by the customer
        /// runtime.</param>
        /// <param name="uri">The uri for the video. This is generally provided by the
        /// onvif. Can be a file or http or rtsp url.</param>
        /// <param name="stepDownUri">The uri for a lesser stream quality.</param>
        /// <param name="metadataUri">The uri for the video metadata. This should
        /// generally be provided by onvif.</param>
        /// <param name="region">The video region.</param>
        /// <param name="layerId">The id for the layer that this video is in.</param>
        /// <param name="playParam">The play parameter.</param>
        /// <param name="downgraded">True if the stream starts at the lesser quality.</param>
        /// <param name="configuration">The video configuration.</param>
        /// <param name="messageReceiver">The receiver for stream messages.</param>
        /// <param name="cellChangeReceiver">The receiver for video cell changes.</param>
        /// <param name="rotation">The rotation to apply to the video.</param>
        /// <returns>Task </returns>
        public Task VideoAdd(int videoId, string uri, string stepDownUri, string metadataUri, Region region, int layerId, PlayParameter playParam, bool downgraded, VideoConfiguration configuration, IReceiveStreamMessages messageReceiver, IVideoCellChangeReceiver cellChangeReceiver, int rotation = DEFAULT_ROTATION)
        {
            // The handle starts at 0 and is filled in by VideoAddCore from the decoder's reply;
            // the other positional values go straight into the VideoInfo constructor, with the
            // latency settings taken from the configuration.
            var info = new VideoInfo(videoId, 0, playParam, uri, stepDownUri, metadataUri, region, layerId, downgraded, configuration, messageReceiver, cellChangeReceiver, null, rotation,
                true,
                false,
                100,
                false,
                false,
                false,
                false,
                configuration.UseFixedLatency,
                configuration.RtpLiveLatencyMs);

            // Stored before the task is queued, replacing any entry with the same id, so later
            // calls for this id find the info at once, even while the add still waits in the
            // queue.
            _videoMap.AddOrUpdate(info.VideoId, info, (k, v) => info);

            // The id string is built from explicit parts because no handle exists yet.
            return AddTask(() => VideoAddCore(info), GetIDString(videoId, null, layerId));
        }

        /// <summary>
        /// Runs on the task loop: builds stream settings from info, calls videoAdd, records the
        /// returned handle and re-applies the view state on success. VideoAdd, VideoTransition,
        /// VideoDeleteAdd and RestoreVideo all reach the decoder's add through here, and
        /// streamError is forwarded to GetPipelineTemplate.
        /// </summary>
        protected internal Status VideoAddCore(VideoInfo info, bool streamError = false)
        {
            // A VideoDelete issued while this add was queued has already set Deleting; the add is
            // then dropped and reported as success.
            if (info.Deleting)
            {
                return Status.SUCCESS;
            }

            OnBeforeVideoAdd(info);
            var authResult = CanAddNewStream(info);
            // A refused stream still reports SUCCESS to the queue, but the receiver is told the
            // video was terminated.
            if (!authResult.IsAuthorized)
            {
                Logger.Warn($"{authResult.ReasonMessage}. Stream {GetIDString(info)} not added.");

                info.MessageReceiver.OnDegraded(new VideoDegradedMessage(info, VideoDegradedMessage.VideoQuality.Terminated));
                return Status.SUCCESS;
            }

            // Decided before the settings are built, because the RTSP and file settings carry this
            // flag.
            info.EnableAllFrameRewind = ShouldEnableAllFrameRewind(info);
            var streamSettings = GetStreamSettings(info, streamError);
            Logger.Debug($"{info.VideoId} {info.RecoveryPlayParameter} {streamSettings}.");

            // Recorded just before the decoder call; GetVideoStats reports it in CallupTiming.
            info.VideoAddTime = _clock.Now;
            var result = TombstoneInterface.videoAdd(streamSettings);
            // A reply without a handle stores 0; DeleteUnknownVideos counts such entries in its
            // log line.
            info.Handle = result.NewProcessHandle.ValueOrDefault;
            // RestoreVideo skips infos without this flag, since the decoder was never asked for
            // them.
            info.AddedToDecoder = true;
            // TryAdd only puts the info back if the id was removed in the meantime; an existing
            // entry is left untouched.
            _videoMap.TryAdd(info.VideoId, info);
            if (result.Result == Status.SUCCESS)
            {
                // Crop, analytics and latency settings are queued again for the new handle, and
                // then the timestamp overlay is queued without waiting for it.
                RestoreViewSettings(info.VideoId, info);
                VideoOverlay(info.VideoId, info.IsOverlayVisible, info.UseFilledBackground).RunAsync();
                return result.Result;
            }

            var errorString = $"Could not add video {GetIDString(info)} because {result.Result}.";
            // Failures raise VideoAddError with the decoder's status; the same status is the
            // task's result.
            VideoAddError?.Invoke(this, new VideoEventArgs<Status>(info, result.Result, errorString));
            return result.Result;
        }

        /// <summary>
        /// Live streams never get all-frame rewind. For other streams, counts entries in _videoMap
        /// whose Region differs and that already have it on: 3 such entries gives 3 &lt; 4, so
        /// true; 4 gives false. Entries in the same region, such as this info itself during a
        /// delete-add, are not counted.
        /// </summary>
        private bool ShouldEnableAllFrameRewind(VideoInfo info)
        {
            bool shouldEnableAllFrameRewind = false;
            // Don't need all frame for live stream, doesn't bring any value at all. And it will take more resource.
            if (!info.RecoveryPlayParameter.IsLive())
            {
                var allFrameRewindStreamCount = _videoMap.Sum(item => item.Value.Region != info.Region && item.Value.EnableAllFrameRewind ? 1 : 0);
                shouldEnableAllFrameRewind = allFrameRewindStreamCount < MAX_ALL_FRAME_REWIND_STREAMS;
            }

            return shouldEnableAllFrameRewind;
        }

        /// <summary>
        /// Picks the settings type from the primary URI's scheme prefix and fills it from info and
        /// its configuration. Layer handle, play state, region, pipeline template and the GPU and
        /// aspect-ratio options are shared by all three kinds.
        /// </summary>
        private StreamSettings GetStreamSettings(VideoInfo info, bool streamError = false)
        {
            // A non-empty ForceURI setting replaces the video's own URI for every stream.
            var primary = Settings.Default.ForceURI.HasValue() ? Settings.Default.ForceURI : info.Uri;
            var pipelineTemplate = GetPipelineTemplate(info, streamError);
            var layerHandle = GetLayerHandle(info.LayerId);
            var playParameter = info.RecoveryPlayParameter;
            var playState = playParameter.ConvertToPlayState();
            var region = info.Region.ConvertToInt32Rect();
            var enableGpu = info.Configuration.EnableGpuDecoding;
            // The aspect ratio is overwritten only in FillWithCropping mode.
            var shouldOverwriteAspectRatio = info.Configuration.AspectRatioMode == VideoAspectRatioMode.FillWithCropping;
            // Prefixes are checked in the order rtsp, http, file; "https" matches the http branch,
            // and a null URI or any other scheme falls through to the NotSupportedException below.
            if (primary?.StartsWith("rtsp") == true)
            {
                var stepdown = string.Empty;
                // A step-down URI is only used for live playback; recorded playback gets an empty
                // string.
                if (playParameter.IsLive() && !string.IsNullOrEmpty(info.StepDownUri))
                {
                    stepdown = Settings.Default.ForceURI.HasValue() ? Settings.Default.ForceURI : info.StepDownUri;
                }

                // With ForceURI set the metadata URI is dropped; otherwise a null one becomes
                // empty.
                var metadata = Settings.Default.ForceURI.HasValue() ? string.Empty : info.MetadataUri ?? string.Empty;
                var startUpMode = GetStartUpMode(info, playParameter);
                // Interleaved TCP is used when the configuration asks for HTTP or the playback is
                // not live; live video over any other protocol leaves it false.
                var isTcpInterleaved = info.Configuration.ProtocolType == ProtocolType.HTTP ||
                                       !info.RecoveryPlayParameter.IsLive();

                return new RtspStreamSettings(primary, stepdown, metadata, startUpMode, layerHandle, region, playState,
                    info.Rotation, pipelineTemplate, isTcpInterleaved, enableGpu,
                    shouldOverwriteAspectRatio, info.Configuration.AllowBuffering, !info.UseLiveLabelForTimestamp, info.EnableAllFrameRewind, info.Configuration.IsTranscoded, info.UseFixedLatency, info.RtpLiveLatencyMs, info.Configuration.ThermalEtdConfig);
            }

            if (primary?.StartsWith("http") == true)
            {
                // The refresh period follows quality: High polls every 500 ms, Low every 30 s, and
                // any other quality passes 0.
                var refreshRate = TimeSpan.FromMilliseconds(0);
                if (info.Configuration.Quality == VideoQuality.High)
                {
                    refreshRate = TimeSpan.FromMilliseconds(500);
                }
                else if (info.Configuration.Quality == VideoQuality.Low)
                {
                    refreshRate = TimeSpan.FromSeconds(30);
                }

                return new JpegPullStreamSettings(primary, layerHandle, region, playState, info.Rotation, pipelineTemplate,
                    info.Configuration.Authentication, refreshRate, enableGpu, shouldOverwriteAspectRatio, !info.UseLiveLabelForTimestamp);
            }

            if (primary?.StartsWith("file") == true)
            {
                return new FileStreamSettings(primary, layerHandle, region, playState, pipelineTemplate, enableGpu, shouldOverwriteAspectRatio, !info.UseLiveLabelForTimestamp, info.EnableAllFrameRewind);
            }

            throw new NotSupportedException($"Unsupported URI format for {GetIDString(info)}. uri={primary}.");
        }

        /// <summary>
        /// Only a downgraded live video with a step-down URI starts at low frame rate. For example,
        /// Downgraded true, live and StepDownUri set gives MODE_LOW_FRAMERATE, while the same video
        /// in playback gives MODE_NORMAL.
        /// </summary>
        private StartUpMode GetStartUpMode(VideoInfo info, PlayParameter parameter)
        {
            var mode = StartUpMode.MODE_NORMAL;
            if (info.Downgraded && parameter.IsLive())
            {
                if (info.StepDownUri.HasValue())
                {
                    mode = StartUpMode.MODE_LOW_FRAMERATE;
                }
            }

            return mode;
        }

        /// <summary>
        /// Maps the configured pipeline type to a template. An Optera stream re-added with
        /// streamError set gets the default template instead; Evo and Fisheye ignore streamError,
        /// and every other type gets the default.
        /// </summary>
        private PipelineTemplate GetPipelineTemplate(VideoInfo info, bool streamError = false)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            if (info.Configuration.PipelineType == PipelineType.Evo)
            {
                return new PipelineTemplateEvo("evo");
            }

            if (info.Configuration.PipelineType == PipelineType.Optera && !streamError)
            {
                return new PipelineTemplateOptera("optera");
            }

            if (info.Configuration.PipelineType == PipelineType.Fisheye)
            {
                return new PipelineTemplateFisheye("fisheye");
            }

            return new PipelineTemplateDefault("default VXD");
        }

        /// <summary>
        /// Returns DefaultAuthorized whatever stream is passed; VideoAddCore reads IsAuthorized and
        /// ReasonMessage from the result.
        /// </summary>
        private OperationAuthorization CanAddNewStream(VideoInfo newStreamInfo)
        {
            return OperationAuthorization.DefaultAuthorized;
        }

        /// <summary>
        /// Changes the decoder only when the requested state differs from info.Downgraded, so
        /// repeating a request returns SUCCESS with no call. The new flag is stored first because
        /// VideoSetMaxQuality derives the mode from it.
        /// </summary>
        public Task VideoSetQuality(int videoId, bool downgrade)
        {
            return AddTask(() =>
            {
                var info = GetVideoInfo(videoId);
                if (info == null || info.Deleting)
                {
                    Logger.Warn($"Could not upgrade/downgrade stream {videoId} because the video info was null.");
                    return Status.INVALID_ARGUMENT;
                }

                var result = Status.SUCCESS;
                if (downgrade != info.Downgraded)
                {
                    info.Downgraded = downgrade;
                    result = VideoSetMaxQuality(info);
                }

                return result;
            }, GetIDString(videoId));
        }

        /// <summary>
        /// Re-sends the max quality for the stored Downgraded state without changing that state.
        /// </summary>
        public Task VideoRestoreQuality(int videoId)
        {
            return AddTask(() =>
            {
                var info = GetVideoInfo(videoId);
                if (info == null || info.Deleting)
                {
                    Logger.Warn($"Could not restore stream {videoId} because the video info was null.");
                    return Status.INVALID_ARGUMENT;
                }

                return VideoSetMaxQuality(info);
            }, GetIDString(videoId));
        }

        /// <summary>
        /// Recomputes the start-up mode from the info's current flags and play parameter and sends
        /// the matching max-quality call on the stored handle; a mode with no case throws
        /// NotImplementedException inside the task.
        /// </summary>
        private Status VideoSetMaxQuality(VideoInfo info)
        {
            var status = Status.SUCCESS;
            var mode = GetStartUpMode(info, info.RecoveryPlayParameter);
            switch (mode)
            {
                case StartUpMode.MODE_NORMAL:
                    status = TombstoneInterface.videoSetMaxToPrimary(info.Handle);
                    break;
                case StartUpMode.MODE_I_FRAME:
                    status = TombstoneInterface.videoSetMaxToIFrame(info.Handle);
                    break;
                case StartUpMode.MODE_LOW_FRAMERATE:
                    status = TombstoneInterface.videoSetMaxToSecondary(info.Handle);
                    break;
                default:
                    throw new NotImplementedException();
            }

            Logger.Debug($"Setting max quality to {mode} for {GetIDString(info)} resulted in {status}.");
            return status;
        }

        /// <summary>
        /// Connect to the Tucson service.
        /// </summary>
        /// <returns>Task that completes when we attempt to connect to the decoder.</returns>
        /// <exception cref="DecoderConnectionException">Throws exception if problems with connecting to decoder.</exception>
        public async Task Connect()
        {
            // Must be called after StartTaskLoop: the connect request is itself a queued task, and
            // without the loop the await below never finishes.
            Logger.Debug($"Connecting.");
            // TrySetResult keeps whichever outcome comes first, so once OnConnected sets true a
            // later false from the timer has no effect.
            _onInitialConnection = new TaskCompletionSource<bool>();
            await AddTask(() =>
            {
                try
                {
                    Status result = TombstoneInterface.connectReq();
                    Logger.Debug($"connectReq returned {result}");
                    if (result != Status.SUCCESS)
                    {
                        _onInitialConnection.TrySetResult(false);
                        throw new DecoderConnectionException("Could not connect to decoder " + IP + ".", IP);
                    }

                    // The 20-second timer is not stopped on success; when it fires after
                    // OnConnected its TrySetResult(false) does nothing and it just closes itself.
                    var connectTimeoutTimer = new Timer(20000);
                    connectTimeoutTimer.Elapsed += (s, e) =>
                    {
                        _onInitialConnection.TrySetResult(false);
                        connectTimeoutTimer.Stop();
                        connectTimeoutTimer.Close();
                    };
                    connectTimeoutTimer.Start();

                    RegisterForMessages();

                    return result;
                }
                catch (NullReferenceException)
                {
                    // A NullReferenceException from the connect call is reported the same way as a
                    // failed connect.
                    throw new DecoderConnectionException("Could not connect to decoder " + IP + ".", IP);
                }
            });

            // Waits for the connection event, not only the connect request: false from a failed
            // request or from the timer becomes a DecoderConnectionException.
            if (!await _onInitialConnection.Task)
            {
                throw new DecoderConnectionException("Could not connect to decoder " + IP + ".", IP);
            }
        }

        /// <summary>
        /// Runs TaskLoop on a thread-pool thread. Cancelling _taskLoopCancellationSource, as
        /// Dispose does, makes the consuming enumeration throw OperationCanceledException, which
        /// ends the loop quietly.
        /// </summary>
        public void StartTaskLoop()
        {
            Logger.Debug("Starting task loop on new thread.");
            Task.Run(() =>
            {
                try
                {
                    TaskLoop();
                }
                catch (OperationCanceledException)
                {
                    // Normal way to exit the task loop.
                }
            }, _taskLoopCancellationSource.Token);
        }

        /// <summary>
        /// Updates an existing video tile's region and/or cropped region.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <param name="region">The video region on the monitor.</param>
        /// <param name="cropRegion">The region of the video to use for the video zoom.</param>
        /// <returns>Task that completes when the command completes.</returns>
        public virtual Task VideoModify(int videoId, Region region, Region cropRegion)
        {
            // Queued with a VideoModifyTask that carries the video id, instead of a plain
            // DecoderTask.
            return AddTask(
                () =>
                {
                    if (Settings.Default.LogVideoModifyDebug)
                    {
                        Logger.Debug($"Region X: {region.X}, Y: {region.Y}, W: {region.Width}, H: {region.Height}.");
                        Logger.Debug($"Crop Region X: {cropRegion.X}, Y: {cropRegion.Y}, " +
                                     $"W: {cropRegion.Width}, H: {cropRegion.Height}.");
                    }

                    Status status;
                    try
                    {
                        // The region is truncated to whole pixels, while the crop keeps its double
                        // values.
                        status = TombstoneInterface.videoModify(
                            GetVideoHandle(videoId),
                            new Int32Rect((int)region.X, (int)region.Y, (int)region.Width, (int)region.Height),
                            new Rect(cropRegion.X, cropRegion.Y, cropRegion.Width, cropRegion.Height));
                    }
                    catch (ArgumentException)
                    {
                        // GetVideoHandle throws ArgumentException for an unknown id or a video
                        // pending delete; both cases become INVALID_ARGUMENT.
                        status = Status.INVALID_ARGUMENT;
                    }
                    // Region and crop are stored even when the decoder call failed, so
                    // RestoreViewSettings later reapplies the latest request.
                    if (_videoMap.TryGetValue(videoId, out var info))
                    {
                        info.Region = region;
                        info.CropRegion = cropRegion;
                    }
                    return status;
                },
                (action, name) => new VideoModifyTask(action, name, videoId));
        }

        /// <summary>
        /// Completely tears down an existing video out of Tucson.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <returns>Task that completes when the command completes.</returns>
        public Task VideoDelete(int videoId)
        {
            // Deleting is set at once, outside the queue, so tasks already queued for this video
            // see it: VideoAddCore skips the add, GetVideoHandle refuses the handle and
            // VideoDeleteAdd bails out.
            if (_videoMap.TryGetValue(videoId, out var info))
            {
                info.Deleting = true;
            }

            // remove true takes the entry out of _videoMap while the handle is read, even though
            // the video is pending delete.
            return AddTask(() => VideoDeleteCore(videoId, true), GetIDString(videoId));
        }

        /// <summary>
        /// Issues a command to stop playing the video but leave the tile open.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <returns>Task that completes when the command completes.</returns>
        public Task VideoStop(int videoId)
        {
            // No VideoInfo check guards this call; GetVideoHandle throws ArgumentException inside
            // the task for an unknown or deleting id.
            return AddTask(() => TombstoneInterface.videoStop(GetVideoHandle(videoId)).Result, GetIDString(videoId));
        }

        /// <summary>
        /// Updates an existing video tile with a new play parameter.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <param name="param">The parameter to give to the video.</param>
        /// <param name="outTask">Task which, when it completes, kicks off the swap.</param>
        /// <param name="onAdded">The function to call after the new video tile has been added.</param>
        /// <returns>Task that completes when the command completes.</returns>
        internal async Task VideoTransition(int videoId, PlayParameter param, Task outTask, Action onAdded = null)
        {
            // The swap uses two queued steps: the first re-adds the video with the new parameter,
            // which gives info a new handle, and the second, in finally, deletes the handle the
            // video had before. The delete runs even when outTask faults or times out.
            uint oldHandle = 0;
            try
            {
                await AddTask(() =>{
                    var info = GetVideoInfo(videoId);
                    if (info == null)
                    {
                        Logger.Warn($"Could not find info for {videoId}.");
                        return Status.NOT_FOUND;
                    }

                    // Read before VideoAddCore overwrites info.Handle; when no info is found it
                    // stays 0 and that value goes to videoDelete.
                    oldHandle = info.Handle;
                    info.RecoveryPlayParameter = param;
                    // Kept so GetVideoStats can report when this add was requested.
                    info.VideoAddRequestTime = param.RequestTime;
                    var result = VideoAddCore(info);
                    RestoreViewSettings(videoId, info);
                    // onAdded runs on the task loop right after the add, before outTask is
                    // awaited.
                    onAdded?.Invoke();
                    return result;
                }, GetIDString(videoId));

                // The old handle is not deleted until outTask completes or SWAP_TIMEOUT passes.
                await outTask.TimeoutAfter(SWAP_TIMEOUT);
            }
            finally
            {
                await AddTask(() =>
                {
                    Status status = TombstoneInterface.videoDelete(oldHandle);
                    if (status != Status.SUCCESS)
                    {
                        Logger.Warn($"Delete portion of swap for {GetIDString(videoId)} failed {status}.");
                    }

                    return status;
                }, GetIDString(videoId));
            }
        }

        /// <summary>
        /// Re-queues the per-video view state after a new handle exists. Each call here only
        /// enqueues, so the steps run after the current task, in this order.
        /// </summary>
        private void RestoreViewSettings(int videoId, VideoInfo info)
        {
            // Crop is reapplied only when both sides lie strictly between 0 and 1: 0.5 × 0.5 is
            // reapplied, while 1 × 1 or an empty crop is not.
            if (info.CropRegion != null && info.CropRegion.Width > 0 && info.CropRegion.Width < 1 && info.CropRegion.Height > 0 && info.CropRegion.Height < 1)
            {
                VideoModify(videoId, info.Region, info.CropRegion);
            }

            // Both analytics flags go in one call, so it is sent when either is on.
            if (info.ShowAnalyticsDrawingDataOverlay || info.ShowMotionDataOverlay)
            {
                AddTask(() => TombstoneInterface.configureAnalyticsOverlay(GetVideoHandle(videoId), info.ShowMotionDataOverlay, info.ShowAnalyticsDrawingDataOverlay));
            }

            if (info.ShowLatencyMeasurementTool)
            {
                AddTask(() => TombstoneInterface.configureLatencyMeasurementMode(GetVideoHandle(videoId), info.ShowLatencyMeasurementTool));
            }

            if (info.ShowAdvancedAnalyticsActiveOverlays || info.ShowAdvancedAnalyticsBoundingBoxes || info.ShowAdvancedAnalyticsDetectionZones || info.ShowAdvancedAnalyticsCountingLines || info.ShowAdvancedAnalyticsCountingLineCounts)
            {
                // The info is passed in directly and the callback is null, so the stored flags are
                // sent unchanged.
                AddTask(() => ConfigureOnvifAnalyticsOverlaysInternal(videoId, info, null));
            }
        }

        /// <summary>
        /// Updates an existing video tile with a new play parameter.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <param name="playParameter">The play parameter for the video.</param>
        /// <returns>Task that completes when the command completes.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Throws an exception if the resume speed in the play parameter was zero.</exception>
        public Task VideoQueue(int videoId, PlayParameter playParameter)
        {
            // Checked before queuing, so a zero ResumeSpeed throws to the caller instead of
            // failing in the loop.
            if (playParameter.ResumeSpeed == 0)
            {
                throw new ArgumentOutOfRangeException(nameof(playParameter.ResumeSpeed), "Resume speed must be non-zero for queue.");
            }

            return AddTask(() =>
            {
                Logger.Debug($"{videoId} {playParameter}");
                if (_videoMap.TryGetValue(videoId, out var info))
                {
                    // Stored so a later restore replays the queued parameter; an unknown id still
                    // reaches GetVideoHandle, which throws.
                    info.RecoveryPlayParameter = playParameter;
                }
                
                return TombstoneInterface.videoQueueFrames(
                    GetVideoHandle(videoId),
                    playParameter.Anchor.ToMillisSinceEpoch(),
                    playParameter.Initiated.ToMillisSinceEpoch(),
                    playParameter.ResumeSpeed);
            }, GetIDString(videoId));
        }

        /// <summary>
        /// Reuses the URIs stored in the info, so only the play parameter changes.
        /// </summary>
        public Task VideoDeleteAdd(int videoId, PlayParameter addParameter, bool streamError = false)
        {
            var info = GetVideoInfo(videoId);
            if (info == null)
            {
                Logger.Warn($"Could not find info for {videoId}.");
                return Task.FromResult(Status.NOT_FOUND);
            }

            return VideoDeleteAdd(videoId, addParameter, info.Uri, info.StepDownUri, info.MetadataUri, streamError);
        }

        /// <summary>
        /// Tears down the video's stream and adds it again with new URIs and play parameter, all in
        /// one queued task, so no other queued command runs between the delete and the add.
        /// </summary>
        public Task VideoDeleteAdd(int videoId, PlayParameter addParameter, string primaryUrl, string stepDownUri, string metadataUrl, bool streamError = false)
        {
            var info = GetVideoInfo(videoId);
            if (info == null)
            {
                Logger.Warn($"Could not find info for {videoId}.");
                return Task.FromResult(Status.NOT_FOUND);
            }

            // Don't allow the delete add to happen if the delete was already called.
            // Why cause pperations/callbacks on a tile that will be deleted shortly.
            if (info.Deleting)
            {
                Logger.Debug($"Ignoring VideoDeleteAdd for video {videoId} pending delete");
                return Task.CompletedTask;
            }

            return AddTask(() =>
            {
                // Captured before VideoDeleteCore marks the stream Unrecoverable.
                var currentState = info.RecoveryData.StreamRecoveryState;
                // remove stays false, so the entry remains in _videoMap for the re-add.
                var deleteResult = VideoDeleteCore(videoId);
                if (deleteResult != Status.SUCCESS)
                {
                    Logger.Warn($"Delete portion for {GetIDString(info)} failed {deleteResult}.");
                }

                // We may have issued a delete while processing the deleteadd, bail if so
                if (info.Deleting)
                {
                    // Reached when VideoDelete set the flag while this task was queued or running;
                    // the re-add is skipped and success returned.
                    Logger.Debug("VideoDeleteAdd found deleting flag set after delete potion of " + GetIDString(info));
                    return Status.SUCCESS;
                }

                // Per-stream state is cleared before the new URIs and play parameter are written.
                info.ResetForNewStream();
                info.Uri = primaryUrl;
                info.StepDownUri = stepDownUri;
                info.MetadataUri = metadataUrl;
                info.RecoveryPlayParameter = addParameter;
                // Recovery state carries over, except that Recovering becomes RecoveryAttempted: a
                // Recovering stream comes back as RecoveryAttempted, a Streaming one stays
                // Streaming.
                info.RecoveryData.StreamRecoveryState = currentState == StreamRecoveryState.Recovering ? StreamRecoveryState.RecoveryAttempted : currentState;
                info.VideoAddRequestTime = addParameter.RequestTime;
                // streamError reaches GetPipelineTemplate, where it swaps the Optera template for
                // the default one.
                var status = VideoAddCore(info, streamError);
                RestoreViewSettings(videoId, info);
                return status;
            }, GetIDString(videoId));
        }

        /// <summary>
        /// Each null argument leaves its stored flag alone; the given flags are written inside the
        /// queued task, and then the whole set is sent.
        /// </summary>
        internal Task ConfigureOnvifAnalyticsOverlays(int videoId, bool? showActiveOverlays, bool? showBoundingBoxes, bool? showDetectionZones, bool? showCountingLines, bool? showCountingLineCounts)
        {
            return AddTask(() => ConfigureOnvifAnalyticsOverlaysInternal(videoId, null, (info) =>
            {
                if (showActiveOverlays.HasValue)
                {
                    info.ShowAdvancedAnalyticsActiveOverlays = showActiveOverlays.Value;
                }

                if (showBoundingBoxes.HasValue)
                {
                    info.ShowAdvancedAnalyticsBoundingBoxes = showBoundingBoxes.Value;
                }

                if (showDetectionZones.HasValue)
                {
                    info.ShowAdvancedAnalyticsDetectionZones = showDetectionZones.Value;
                }

                if (showCountingLines.HasValue)
                {
                    info.ShowAdvancedAnalyticsCountingLines = showCountingLines.Value;
                }

                if (showCountingLineCounts.HasValue)
                {
                    info.ShowAdvancedAnalyticsCountingLineCounts = showCountingLineCounts.Value;
                }
            }));
        }

        /// <summary>
        /// Uses videoInfo when given, else looks the id up; the callback edits the info before its
        /// flags are sent. Counting-line counts are sent as on only when counting lines are on too:
        /// lines false with counts true sends false.
        /// </summary>
        private Status ConfigureOnvifAnalyticsOverlaysInternal(int videoId, VideoInfo videoInfo, Action<VideoInfo> updateVideoInfoCallback)
        {
            var info = videoInfo ?? GetVideoInfo(videoId);
            if (info != null)
            {
                updateVideoInfoCallback?.Invoke(info);
                return TombstoneInterface.configureOnvifAnalyticsOverlay(GetVideoHandle(videoId), info.ShowAdvancedAnalyticsActiveOverlays, info.ShowAdvancedAnalyticsBoundingBoxes, info.ShowAdvancedAnalyticsDetectionZones, info.ShowAdvancedAnalyticsCountingLines, info.ShowAdvancedAnalyticsCountingLines && info.ShowAdvancedAnalyticsCountingLineCounts);
            }

            Logger.Warn($"Could not find a video with id {videoId}.");
            return Status.INVALID_OPERATION;
        }

        /// <summary>
        /// Hook run by VideoAddCore on the task loop, before authorization and settings, for each
        /// add whose info is not marked Deleting.
        /// </summary>
        protected abstract void OnBeforeVideoAdd(VideoInfo info);

        /// <summary>
        /// Marks the stream Unrecoverable before the delete call, so UpdateVideoDetail stops
        /// querying it. With remove true the entry leaves _videoMap; an unknown id, or one pending
        /// delete when remove is false, gives INVALID_ARGUMENT.
        /// </summary>
        protected Status VideoDeleteCore(int videoId, bool remove = false)
        {
            var info = GetVideoInfo(videoId);
            if (info != null)
            {
                info.RecoveryData.StreamRecoveryState = StreamRecoveryState.Unrecoverable;
            }

            try
            {
                Logger.Debug("Delete for " + GetIDString(info) + ".");
                return TombstoneInterface.videoDelete(GetVideoHandle(videoId, remove));
            }
            catch (ArgumentException)
            {
                return Status.INVALID_ARGUMENT;
            }
        }

        /// <summary>
        /// Issues a command to play the video. Basically the play button.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <param name="playParam">The play parameter for the video.</param>
        /// <returns>Task that completes after the command is issued.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Throws an exception if the speed in the play parameter is zero.</exception>
        public virtual Task VideoPlay(int videoId, PlayParameter playParam)
        {
            // Rejected before queuing, like a zero ResumeSpeed in VideoQueue.
            if (playParam.Speed == 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(playParam.Speed), "Speed must be non-zero for play.");
            }

            return AddTask(() =>
            {
                var status = Status.SUCCESS;
                // An unknown or deleting video is skipped and reports SUCCESS.
                if(_videoMap.TryGetValue(videoId, out var info) && !info.Deleting)
                {
                    try
                    {
                        Logger.Debug($"{videoId} {playParam}");
                        status = TombstoneInterface.videoPlay(
                            GetVideoHandle(videoId),
                            playParam.Anchor.ToMillisSinceEpoch(),
                            playParam.Initiated.ToMillisSinceEpoch(),
                            playParam.Speed);
                    }
                    catch (NullReferenceException e)
                    {
                        // A NullReferenceException from the call is logged and reported as
                        // INVALID_STATE; the play parameter is still stored afterwards.
                        status = Status.INVALID_STATE;
                        Logger.Exception(e);
                    }   

                    info.RecoveryPlayParameter = playParam;
                }
                return status;
            });
        }

        public Task SetLowLatencyMode(int videoId, bool isLowLatency)
        {
            // Queued without an id string, so TaskLoop's log line shows N/A for it.
            return AddTask(() => TombstoneInterface.videoSetLowLatencyMode(GetVideoHandle(videoId), isLowLatency));
        }

        public Task VideoStepForward(int videoId, Instant anchor)
        {
            return VideoStepForwardInternal(videoId, anchor);
        }
        
        public Task VideoStepFrameForward(int videoId)
        {
            // Instant(0) has zero Ticks, so VideoStepForwardInternal sends 0 instead of a time.
            return VideoStepForwardInternal(videoId, new Instant(0));
        }

        /// <summary>
        /// Sends the anchor as milliseconds since the epoch when its Ticks are positive and 0
        /// otherwise. Afterwards the stored play parameter is set to speed 0 with a Step operation,
        /// so the info records a stepped state rather than the earlier playback.
        /// </summary>
        private Task VideoStepForwardInternal(int videoId, Instant anchor)
        {
            return AddTask(
                () =>
                {
                    long timeParam = 0;
                    if (anchor.Ticks > 0)
                    {
                        timeParam = anchor.ToMillisSinceEpoch();
                    }

                    Logger.Debug($"{videoId} timeParam={timeParam}");
                    var status = TombstoneInterface.videoStepForward(GetVideoHandle(videoId), timeParam);
                    var info = GetVideoInfo(videoId);
                    
                    if (info != null)
                    {
                        info.RecoveryPlayParameter.Speed = 0;
                        info.RecoveryPlayParameter.DecoderOperation = DecoderOperation.Step;
                    }

                    return status;
                },
                (a, n) => new VideoStepTask(a, n, videoId, anchor));
        }

        /// <summary>
        /// Issues a command in Tucson to pause the video. Basically the pause button.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <returns>Task that completes when the command completes.</returns>
        public Task VideoPause(int videoId)
        {
            // Pausing does not change the stored play parameter.
            return AddTask(() => TombstoneInterface.videoPause(GetVideoHandle(videoId)), GetIDString(videoId));
        }

        /// <summary>
        /// Issues a commnad to rotate the video.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <param name="rotation">The amount to rotate. This should only be 0, 90, 180, or 270 degrees.</param>
        /// <returns>Task that completes when the command completes.</returns>
        public Task VideoRotate(int videoId, int rotation)
        {
            // Rotation is stored before the call, so a later re-add uses it whatever the decoder
            // answers.
            return AddTask(() =>
            {
                var info = GetVideoInfo(videoId);
                if (info != null)
                {
                    info.Rotation = rotation;
                    return TombstoneInterface.videoRotate(GetVideoHandle(videoId), rotation);
                }

                Logger.Warn($"Could not find a video with id {videoId}.");
                return Status.INVALID_OPERATION;
            });
        }

        /// <summary>
        /// Gets or sets a value indicating whether the simple motion overlay is shown.
        /// </summary>
        /// <param name="videoId">The id of the video stream.</param>
        /// <param name="show">True if the simple motion overlay is shown.</param>
        /// <returns>Task that completes when the command completes.</returns>
        public Task ShowSimpleMotionOverlay(int videoId, bool show)
        {
            // Stores the motion flag and sends it together with the stored drawing-data flag,
            // since one call carries both.
            return AddTask(() =>
            {
                var info = GetVideoInfo(videoId);
                if (info != null)
                {
                    info.ShowMotionDataOverlay = show;
                    return TombstoneInterface.configureAnalyticsOverlay(GetVideoHandle(videoId), show, info.ShowAnalyticsDrawingDataOverlay);
                }

                Logger.Warn($"Could not find a video with id {videoId}.");
                return Status.INVALID_OPERATION;
            });
        }

        /// <summary>
        /// Gets or sets a value indicating whether the analytics drawing data overlay is shown.
        /// </summary>
        /// <param name="videoId">The id of the video stream.</param>
        /// <param name="show">True if the analytics drawing data overlay is shown.</param>
        /// <returns>Task that completes when the command completes.</returns>
        public Task ShowAnalyticsDrawingDataOverlay(int videoId, bool show)
        {
            // Stores the drawing-data flag and sends it together with the stored motion flag,
            // since one call carries both.
            return AddTask(() =>
            {
                var info = GetVideoInfo(videoId);
                if (info != null)
                {
                    info.ShowAnalyticsDrawingDataOverlay = show;
                    return TombstoneInterface.configureAnalyticsOverlay(GetVideoHandle(videoId), info.ShowMotionDataOverlay, show);
                }

                Logger.Warn($"Could not find a video with id {videoId}.");
                return Status.INVALID_OPERATION;
            });
        }

        /// <summary>
        /// Toggles the stream's latency measurement overlay.
        /// </summary>
        /// <param name="videoId">The id of the video stream.</param>
        /// <param name="show">True if the latency measurement tool is shown.</param>
        /// <returns>Task that completes when the command completes.</returns>
        public Task ShowLatencyMeasurementTool(int videoId, bool show)
        {
            // Stored so RestoreViewSettings turns the tool back on after a re-add.
            return AddTask(() =>
            {
                var info = GetVideoInfo(videoId);
                if (info != null)
                {
                    info.ShowLatencyMeasurementTool = show;
                    return TombstoneInterface.configureLatencyMeasurementMode(GetVideoHandle(videoId), show);
                }

                Logger.Warn($"Could not find a video with id {videoId}.");
                return Status.INVALID_OPERATION;
            });
        }

        /// <summary>
        /// Issues a command to takes a snapshot of the current frame of a video.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <param name="cancelToken">Cancellation token.</param>
        /// <returns>Task that contains the path to snapshot image.</returns>
        public virtual async Task<SnapshotInfo> VideoSnapshot(int videoId, CancellationToken cancelToken)
        {
            // Not queued: TakeSnapshot calls the interface's async snapshot directly, so it can
            // run while the loop is busy with other tasks.
            return await TakeSnapshot(videoId, cancelToken);
        }

        /// <summary>
        /// Takes a snapshot of the current frame of a video.
        /// </summary>
        /// <param name="videoId">The id of the video request.</param>
        /// <param name="cancelToken">Cancellation token.</param>
        /// <returns>Task that contains the path to snapshot image.</returns>
        private async Task<SnapshotInfo> TakeSnapshot(int videoId, CancellationToken cancelToken)
        {
            // Width and height of 0 are passed to the snapshot call as they are.
            uint width = 0, height = 0;
            SnapshotInfo info = null;
            try
            {
                var stopWatch = Stopwatch.StartNew();
                var snapshotResponse = 
                    await TombstoneInterface.videoSnapshotAsync(cancelToken, GetVideoHandle(videoId), width, height);

                // A cancelled request returns null even when the snapshot completed.
                if (cancelToken.IsCancellationRequested)
                {
                    return info;
                }

                var snapshotPath = snapshotResponse.Path.ValueOrDefault;
                // A missing time gives 0, which is the Unix epoch.
                var snapshotTimeStamp = Instant.FromMillisecondsSinceUnixEpoch(snapshotResponse.Time.ValueOrDefault);
                var ipAddress = IPAddress.Parse(IP);
                info = new SnapshotInfo(snapshotPath, snapshotTimeStamp, ipAddress, UsesFtps);

                Logger.Debug($"{nameof(VideoSnapshot)} for {GetIDString(videoId)} completed with {snapshotResponse.Result} and took {stopWatch.Elapsed}");
            }
            catch (ArgumentException error)
            {
                // An ArgumentException, as GetVideoHandle throws for an unknown or deleting id, is
                // logged and null returned.
                Logger.Warn($"Snapshot failed with argument exception: {error}");
            }

            return info;
        }

        /// <summary>
        /// Locks the decoder.
        /// </summary>
        /// <returns>Task that completes when the command completes.</returns>
        public Task Lock()
        {
            // Three outcomes: SUCCESS sets IsLocked and reads UsesFtps from the live interface;
            // ALREADY_LOCKED calls Unlock and throws DecoderApiVersionException; anything else
            // throws DecoderLockException.
            return AddTask(() =>
            {
                var result = TombstoneInterface.Lock();
                Logger.Debug($"Lock returned {result}");
                switch (result)
                {
                    case Status.SUCCESS:
                        IsLocked = true;
                        UsesFtps = _tombstoneInterface.UsesFtps;
                        return result;
                    case Status.ALREADY_LOCKED:
                        result = TombstoneInterface.Unlock();
                        Logger.Debug($"Unlock returned {result}");
                        throw new DecoderApiVersionException { DecoderId = IP };
                    default:
                        Logger.Debug($"Could not lock decoder because {result}.");
                        throw new DecoderLockException("Unable to lock decoder " + IP + ". The decoder may be locked by another station.");
                }
            });
        }

        /// <summary>
        /// Unlocks the decoder.
        /// </summary>
        /// <returns>Task that completes when the command completes.</returns>
        public Task Unlock()
        {
            return AddTask(() =>
            {
                // Cleared before the call, whatever Unlock returns, so OnConnected no longer
                // restores.
                IsLocked = false;
                return TombstoneInterface.Unlock();
            });
        }

        /// <summary>
        /// Unlocks the decoder. Will cause a force unlock if the decoder is locked by another station.
        /// </summary>
        /// <returns>Task that completes when the command completes.</returns>
        public Task ForceUnlock()
        {
            return AddTask(() =>
            {
                // As in Unlock, the flag drops even when the call fails.
                IsLocked = false;
                return TombstoneInterface.ForceUnlock();
            });
        }

        /// <summary>
        /// Null when the id is unknown; the Deleting flag is not checked.
        /// </summary>
        public VideoInfo GetVideoInfo(int videoId)
        {
            _videoMap.TryGetValue(videoId, out var info);
            return info;
        }

        /// <summary>
        /// Null when no video has the handle.
        /// </summary>
        public VideoInfo GetVideoInfoByHandle(uint handle)
        {
            // Linear search where the first match wins, so handle 0 may return any video still
            // holding the initial handle.
            return _videoMap.Values.FirstOrDefault(c => c.Handle == handle);
        }

        /// <summary>
        /// Refreshes resolution, frame rate and RTP details through a queued videoGetInfo. A
        /// Streaming video is queried, and so is one in PotentialFailureDetected that is playing;
        /// any other state, or PotentialFailureDetected while not playing, returns without a query.
        /// </summary>
        public virtual async Task UpdateVideoDetail(int videoId, CancellationToken cancellationToken)
        {
            var info = GetVideoInfo(videoId);
            if (info == null || info.Deleting)
            {
                Logger.Debug($"Could not find VideoInfo for {videoId} to update information.");
                return;
            }

            if (info.RecoveryData.StreamRecoveryState != StreamRecoveryState.Streaming)
            {
                if (info.RecoveryData.StreamRecoveryState != StreamRecoveryState.PotentialFailureDetected || !info.IsPlaying)
                {
                    Logger.Debug($"Video {GetIDString(info)} is in recovery, not requesting info.");
                    return;
                }
            }

            // enqueue true: this method is not running on the task loop, so it can await the
            // queued request.
            var videoDetail = await GetVideoDetail(videoId, true, cancellationToken);
            info.Resolution = videoDetail.Resolution;
            info.LastFrameTime = videoDetail.LastFrameTime;
            info.FrameRate = videoDetail.FrameRate;

            // RTP specifics
            info.Url = videoDetail.Url;
            info.Transport = videoDetail.Transport;
            info.MulticastGroup = videoDetail.MulticastGroup;
            info.ClientPortMin = videoDetail.ClientPortMin;
            info.ClientPortMax = videoDetail.ClientPortMax;
            info.Encoding = videoDetail.Encoding;
            info.EncodingProfile = videoDetail.EncodingProfile;
        }

        /// <summary>
        /// Four encodings are mapped; a missing value or any other value gives Unknown.
        /// </summary>
        private VideoEncoding VideoEncodingTranslate(Option<libTucson.utils.VideoEncoding> enc)
        {
            var encoding = VideoEncoding.Unknown;
            if (enc.HasValue)
            {
                switch (enc.Value)
                {
                    case libTucson.utils.VideoEncoding.DRANETIA_H264_MAIN:
                        encoding = VideoEncoding.DranetiaH264Main;
                        break;

                    case libTucson.utils.VideoEncoding.DRANETIA_H264_BASELINE:
                        encoding = VideoEncoding.DranetiaH264Baseline;
                        break;

                    case libTucson.utils.VideoEncoding.DRANETIA_JPEG:
                        encoding = VideoEncoding.DranetiaJpeg;
                        break;

                    // Non-dranetia
                    case libTucson.utils.VideoEncoding.GENERIC_RFC6184:
                        encoding = VideoEncoding.GenericRfc6184;
                        break;
                }
            }

            return encoding;
        }

        /// <summary>
        /// The three RTP transports are mapped; a missing value or any other value gives Unknown.
        /// </summary>
        private Dranetia.Phoenix.DataTypes.Streaming.Transport StreamingTransportTranslate(Option<libTucson.utils.Transport> trans)
        {
            var transport = Dranetia.Phoenix.DataTypes.Streaming.Transport.Unknown;
            if (trans.HasValue)
            {
                switch (trans.Value)
                {
                    case libTucson.utils.Transport.RTP_UDP_MULTICAST:
                        transport = Dranetia.Phoenix.DataTypes.Streaming.Transport.Multicast;
                        break;

                    case libTucson.utils.Transport.RTP_TCP_UNICAST:
                        transport = Dranetia.Phoenix.DataTypes.Streaming.Transport.TcpInterleaved;
                        break;

                    case libTucson.utils.Transport.RTP_UDP_UNICAST:
                        transport = Dranetia.Phoenix.DataTypes.Streaming.Transport.Unicast;
                        break;
                }
            }

            return transport;
        }

        /// <summary>
        /// Fills shared local variables from one videoGetInfo call and builds a VideoDetail from
        /// them afterwards. With enqueue true the call is queued and the detail built in a
        /// continuation; with false it runs inline on the caller's thread, which RestoreVideo
        /// relies on because it already runs on the task loop.
        /// </summary>
        private Task<VideoDetail> GetVideoDetail(int videoId, bool enqueue, CancellationToken cancellationToken)
        {
            var width = 0;
            var height = 0;
            var frameRate = 0.0f;
            var lastFrameTime = 0L;
            Uri url = null;
            // These defaults survive when the request returns early for an unknown id or a
            // cancellation; transport then stays TcpInterleaved.
            var transport = Dranetia.Phoenix.DataTypes.Streaming.Transport.TcpInterleaved;
            IPAddress multicastGroup = null;
            var clientPortMin = 0;
            var clientPortMax = 0;
            var encoding = VideoEncoding.Unknown;
            string encodingProfile = null;
            VideoInfo info = null;

            Func<Status> videoInfoRequest = () =>
            {
                // Assigns the captured info, which resultFunc uses only for its log line.
                if (!_videoMap.TryGetValue(videoId, out info))
                {
                    return Status.INVALID_ARGUMENT;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Info("Call was cancelled.");
                    return Status.INVALID_ARGUMENT;
                }

                var videoInfoResult = TombstoneInterface.videoGetInfo(GetVideoHandle(videoId));

                width = videoInfoResult.Width.ValueOrDefault;
                height = videoInfoResult.Height.ValueOrDefault;
                frameRate = videoInfoResult.FrameRate.ValueOrDefault;
                lastFrameTime = videoInfoResult.LastFrameTime.ValueOrDefault;

                // RTP specifics
                if (videoInfoResult.Url.HasValue)
                {
                    try
                    {
                        // An unparsable URL is logged and url stays null.
                        url = new Uri(videoInfoResult.Url.Value);
                    }
                    catch (Exception)
                    {
                        Logger.Debug("Invalid url returned from videoGetInfo: " + videoInfoResult.Url.Value);
                        // continue
                    }
                }
                transport = StreamingTransportTranslate(videoInfoResult.Transport);
                if (videoInfoResult.MulticastGroup.HasValue)
                {
                    // A bad multicast string leaves multicastGroup null, since TryParse sets its
                    // out value to null on failure.
                    if (!IPAddress.TryParse(videoInfoResult.MulticastGroup.Value, out multicastGroup))
                    {
                        Logger.Debug("Invalid multicast group string returned from videoGetInfo: " + videoInfoResult.MulticastGroup.Value);
                        // continue
                    }
                }
                clientPortMin = videoInfoResult.ClientPortMin.ValueOrDefault;
                clientPortMax = videoInfoResult.ClientPortMax.ValueOrDefault;
                encoding = VideoEncodingTranslate(videoInfoResult.Encoding);
                encodingProfile = videoInfoResult.EncodingProfile.ValueOrDefault;

                return videoInfoResult.Result;
            };

            var resultFunc = new Func<VideoDetail>(() =>
            {
                // A negative width or height gives Size.Empty: 1920 × 1080 gives that size, while
                // -1 × 1080 gives Empty.
                var size = width < 0 || height < 0 ? Size.Empty : new Size(width, height);
                var detail = new VideoDetail(size, frameRate, lastFrameTime, url, transport, multicastGroup, clientPortMin, clientPortMax, encoding, encodingProfile);
                if (info != null)
                {
                    Logger.Debug(string.Format("{0} Size={1} FPS={2} Time={3}/{4}", GetIDString(info), size, frameRate, detail.LastFrameTime, lastFrameTime));
                }

                return detail;
            });

            var idString = GetIDString(videoId);

            if (enqueue)
            {
                // ContinueWith builds the detail whatever the task's outcome, so a failed request
                // still yields a detail of defaults or partly filled values.
                return AddTask(videoInfoRequest, idString)
                    .ContinueWith(t => resultFunc.Invoke());
            }

            // Inline path: nothing waits on a queue, and the status is only logged.
            var result = videoInfoRequest.Invoke();
            Logger.Debug($"VideoGetInfo for {idString} resulted in {result}.");
            return Task.FromResult(resultFunc.Invoke());
        }

        public Task ClearConfig()
        {
            return AddTask(() => TombstoneInterface.ClearConfig());
        }

        public Task RemoveAllVideoAndGraphics()
        {
            return RemoveAllVideoAndGraphics(null);
        }

        /// <summary>
        /// Deletes every video and layer handle the decoder reports. With ShareCfgMgr set nothing
        /// is deleted and a completed task is returned. A null ts is fetched with getStatus inside
        /// the task, its result only logged, and null lists are skipped.
        /// </summary>
        public Task RemoveAllVideoAndGraphics(TombstoneStatus ts)
        {
            if (Settings.Default.ShareCfgMgr)
            {
                return Task.CompletedTask;
            }

            return AddTask(() =>
            {
                if (ts == null)
                {
                    ts = new TombstoneStatus();
                    var getStatusResult = TombstoneInterface.getStatus(ref ts);
                    Logger.Debug($"GetStatus resulted in {getStatusResult}.");
                }

                if (ts.VideoHandleList != null && ts.VideoHandleList.Count > 0)
                {
                    foreach (var videoHandle in ts.VideoHandleList)
                    {
                        Status status = TombstoneInterface.videoDelete(videoHandle);
                        Logger.Debug($"VideoDelete for {videoHandle} resulted in {status}.");
                    }
                }

                if (ts.LayerHandleList != null && ts.LayerHandleList.Count > 0)
                {
                    foreach (var layerHandle in ts.LayerHandleList)
                    {
                        Status status = TombstoneInterface.layerDelete(layerHandle);
                        Logger.Debug($"LayerDelete for {layerHandle} resulted in {status}.");
                    }
                }

                // Per-handle failures are only logged; the task reports SUCCESS.
                return Status.SUCCESS;
            });
        }

        /// <summary>
        /// The queued call fills this object, and the continuation returns it whatever getStatus
        /// answered.
        /// </summary>
        public Task<TombstoneStatus> GetStatus()
        {
            var tombstoneStatus = new TombstoneStatus();
            return AddTask(() =>
            {
                var getStatusResult = TombstoneInterface.getStatus(ref tombstoneStatus);
                if (getStatusResult == Status.SUCCESS)
                {
                    UsesFtps = TombstoneInterface.UsesFtps;
                }

                return getStatusResult;
            }).ContinueWith(t => tombstoneStatus);
        }

        /// <summary>
        /// Sends a serialized request and waits for the matching reply, which arrives through
        /// VideoElementDataReceived. The wait is registered before sending, so a reply that comes
        /// back quickly still finds it.
        /// </summary>
        public async Task<Response> VideoElementControl(int videoId, Request request)
        {
            // The element id sent is 0.
            uint elementID = 0;
            // Stays NOT_FOUND if the queued task never makes its call, and that case returns an
            // unsuccessful response.
            var status = Status.NOT_FOUND;

            var waitForResponseTask = _videoElementDataManager.WaitForResponse(request.Id);
            await AddTask(() =>
            {
                using (var stream = new MemoryStream())
                {
                    request.WriteTo(stream);

                    var handle = GetVideoHandle(videoId);
                    var data = stream.ToArray();
                    status = TombstoneInterface.videoElementCtrl(handle, elementID, data);
                    return status;
                }
            }, GetIDString(videoId));

            if (!status.IsSuccess())
            {
                return CreateUnsuccessfulVideoElementControlResponse(request, $"Failed to execute the send command because {status}.");
            }

            try
            {
                // 20-second limit; on timeout the manager's OnTimeout is called for the request id
                // and a failed Response is returned.
                return await waitForResponseTask.TimeoutAfter(TimeSpan.FromSeconds(20));
            }
            catch (TimeoutException)
            {
                _videoElementDataManager.OnTimeout(request.Id);

                Logger.Debug("Timeout waiting for " + request.Id);
                return CreateUnsuccessfulVideoElementControlResponse(request, "Request " + request.Id + " timeout.");
            }
        }

        /// <summary>
        /// Builds a Response with the request's id and an unsuccessful ActionResult carrying the
        /// message.
        /// </summary>
        private static Response CreateUnsuccessfulVideoElementControlResponse(Request request, string message)
        {
            var failedResult = ActionResult.CreateBuilder().SetSuccess(false)
                .SetMessage(message).Build();

            return Response.CreateBuilder().SetId(request.Id)
                .SetResult(failedResult).Build();
        }

        /// <summary>
        /// Sends the timestamp overlay with the fixed margin and colours; opacity is
        /// OVERLAY_OPACITY (0.5) with a filled background, else 0. The flags are stored after the
        /// call whatever it returns, so re-adds and restores repeat the latest request.
        /// </summary>
        public virtual Task VideoOverlay(int videoId, bool isOverlayVisible, bool useFilledBackground)
        {
            return AddTask(() =>
            {
                var info = GetVideoInfo(videoId);
                if (info == null)
                {
                    return Status.INVALID_ARGUMENT;
                }

                var result = TombstoneInterface.videoOverlay(GetVideoHandle(videoId), isOverlayVisible, OVERLAY_RIGHT_MARGIN_PX, OVERLAY_TEXT_COLOR, OVERLAY_BACKGROUND_COLOR, useFilledBackground ? OVERLAY_OPACITY : 0, DATE_TIME_FORMAT);

                info.IsOverlayVisible = isOverlayVisible;
                info.UseFilledBackground = useFilledBackground;
                return result;
            }, GetIDString(videoId));
        }

        public Task RestoreVideoAndGraphics(CancellationToken cancellationToken)
        {
            // Taken when the restore is requested, not when it runs, and used as the RequestTime
            // of videos that get re-added.
            var initiateTime = _clock.Now;
            return AddTask(() =>
            {
                // OnConnected cancels this token when a newer connection starts its own restore,
                // so an older queued restore ends here.
                if (cancellationToken.IsCancellationRequested)
                {
                    Logger.Info("Restore was cancelled.");
                    return Status.SUCCESS;
                }

                // The restore needs the live interface; if the link dropped again while the task
                // was queued it gives up.
                if (!IsConnected)
                {
                    Logger.Error("Cannot restore while disconnected.");
                    return Status.INVALID_ARGUMENT;
                }

                var ts = new TombstoneStatus();
                var getStatusResult = TombstoneInterface.getStatus(ref ts);
                if (getStatusResult != Status.SUCCESS)
                {
                    Logger.Error($"Could not restore, invalid reponse on getStatus, {getStatusResult}");
                    return getStatusResult;
                }

                var count = ts.VideoHandleList?.Count.ToString() ?? "<<null>>";
                Logger.Debug($"TombstoneStatus VideoStreamCount={ts.VideoStreamCount}, " + "TombstoneStatus VideoHandleList Count=" + count);

                if(Settings.Default.LogVxdProcessesOnConnected)
                {
                    LogNumberOfVxdProcesses();
                }
                // Order: graphics first, then, unless ShareCfgMgr is set, removal of handles this
                // object does not know, then layers before videos, since video adds look up layer
                // handles through GetLayerHandle.
                RestoreGraphics();
                if (!Settings.Default.ShareCfgMgr)
                {
                    DeleteUnknownVideos(ts);
                    DeleteUnknownLayers(ts);
                }
                RestoreLayers(ts);
                RestoreVideo(ts, initiateTime);
                return Status.SUCCESS;
            });
        }

        /// <summary>
        /// Hooks for derived decoders; the base versions do nothing.
        /// </summary>
        protected virtual void LogNumberOfVxdProcesses() { }
        protected virtual void RestoreLayers(TombstoneStatus tombstoneStatus) { }
        protected virtual void DeleteUnknownLayers(TombstoneStatus tombstoneStatus) { }
        protected virtual void RestoreGraphics() { }

        /// <summary>
        /// Called to restore video info after a connect in response to a decoder restart.
        /// </summary>
        /// <param name="tombstoneStatus">The current tombstone status. Should not be null.</param>
        /// <param name="requestTime">The time the request to restore video and graphics was received</param>
        protected void RestoreVideo(TombstoneStatus tombstoneStatus, Instant requestTime)
        {
            Logger.Debug($"Starting restore video, VxOpsCenter has {CurrentVideoInfos.Count} in the map.");

            // Each info falls into one case: never added to the decoder (skipped), no longer
            // wanted (deleted), still present on the decoder (checked and perhaps re-added), or
            // missing from the decoder (added again).
            foreach (var info in CurrentVideoInfos)
            {
                if (!info.AddedToDecoder)
                {
                    Logger.Debug("Ignoring video that has been added to our list, but not yet to the decoder");
                    continue;
                }

                // A video the receiver no longer accepts, or one pending delete, has its decoder
                // stream deleted; the entry stays in the map because remove is false.
                if (!info.MessageReceiver.IsValidMessageRecipient(info.VideoId) || info.Deleting)
                {
                    // It doesn't exist anymore so we don't need to restore it!!
                    Logger.Debug("Deleting invalid video " + GetIDString(info));
                    VideoDeleteCore(info.VideoId);
                    continue;
                }

                if (tombstoneStatus.VideoHandleList.Contains(info.Handle))
                {
                    // Inline query: this runs inside the restore task on the loop thread, and
                    // result.Result is already complete, so the loop never waits on a task queued
                    // behind itself.
                    var result = GetVideoDetail(info.VideoId, false, CancellationToken.None);
                    // A video whose last frame time is outside the threshold projected from its
                    // play parameter, or that is paused, is deleted and re-added by a queued
                    // VideoDeleteAdd.
                    var metProjection = result.Result.LastFrameTime.IsWithinAcceptableThreshold(info.RecoveryPlayParameter, _clock);
                    var isPaused = info.RecoveryPlayParameter.IsPaused();
                    if (!metProjection || isPaused)
                    {
                        info.RecoveryPlayParameter.RequestTime = requestTime;
                        Logger.Debug($"{GetIDString(info)} isn't where it should be or it is paused. Reset it.");
                        VideoDeleteAdd(info.VideoId, info.RecoveryPlayParameter);
                    }
                    // View settings and overlay are queued again even when the video kept its
                    // handle.
                    RestoreViewSettings(info.VideoId, info);
                    VideoOverlay(info.VideoId, info.IsOverlayVisible, info.UseFilledBackground);
                }
                else
                {
                    // Not on the decoder: the info is reset and added right here, inside the
                    // restore task, rather than queued.
                    info.RecoveryPlayParameter.RequestTime = requestTime;
                    Logger.Debug($"Restoring missing video, ID={GetIDString(info)}");
                    info.ResetForNewStream();
                    VideoAddCore(info);
                }
            }

            Logger.Debug("Ending restore video.");
        }

        /// <summary>
        /// Called to check if the decoder has any unknown video handles in it. If there are unknown ones,
        /// they will be deleted.
        /// </summary>
        /// <param name="tombstoneStatus">The current tombstone status.</param>
        /// <returns>The status of the call to VideoDelete.</returns>
        protected Status DeleteUnknownVideos(TombstoneStatus tombstoneStatus)
        {
            // Deletes handles the decoder reports that no VideoInfo holds. Returns the status of
            // the last failed delete, or SUCCESS when every delete succeeds or there is nothing to
            // delete; a null status or list also returns SUCCESS.
            if (tombstoneStatus?.VideoHandleList == null)
            {
                return Status.SUCCESS;
            }

            var status = Status.SUCCESS;

            var knownHandles = _videoMap.Select(kvp => kvp.Value.Handle).ToList();
            var knownIds = _videoMap.OrderBy(p => p.Value.Handle).Select(p => GetIDString(p.Value)).ToList();
            var zeroHandleCount = _videoMap.Count(kvp => kvp.Value.Handle == 0);

            Logger.Debug($"Ops Center knows about {string.Join(",", knownIds)} and CfgMgr knows about {string.Join(",", tombstoneStatus.VideoHandleList)}. " +
                         $"Number with no handle (Handle=0): {zeroHandleCount}");
            // Except yields the decoder's handles absent from the map: decoder {4, 7, 9} against
            // map {4, 9, 0} deletes only 7.
            foreach(var id in tombstoneStatus.VideoHandleList.Except(knownHandles))
            {
                Logger.Debug($"Deleting unknown video {id}.");
                var result = TombstoneInterface.videoDelete(id);
                if (result != Status.SUCCESS)
                {
                    status = result;
                    Logger.Debug($"Failed trying to delete video {id}, result={result}.");
                }
            }

            return status;
        }

        protected Task AddTask(Func<Status> action, string relatedId = null, [CallerMemberName] string name = "Unspecified")
        {
            // Wraps the action in a plain DecoderTask; through CallerMemberName the name defaults
            // to the calling member.
            return AddTask(action, (a, n) => new DecoderTask(a, n, relatedId), name);
        }

        /// <summary>
        /// Adds a task so the important values are logged and their position in the queue is known for debugging issues.
        /// </summary>
        /// <param name="action">The wrapped task to run.</param>
        /// <param name="taskBuilder">A function used to create the task object.</param>
        /// <param name="name">The name of the calling function.</param>
        /// <returns>Task that completes when the task completes.</returns>
        protected Task AddTask(Func<Status> action, Func<Func<Status>, string, DecoderTask> taskBuilder,
            [CallerMemberName] string name = "Unspecified")
        {
            // The enqueue itself runs on the exclusive scheduler, so adds happen one at a time.
            // Unwrap makes the returned task follow the DecoderTask, so it completes when TaskLoop
            // has run the action, not when it was queued.
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // After CompleteAdding in Dispose the request completes at once without
                    // running; an exception from this check is treated the same way.
                    if (_pendingTasks.IsAddingCompleted)
                    {
                        return Task.FromResult(true);
                    }
                }
                catch (Exception)
                {
                    return Task.FromResult(true);
                }

                DecoderTask actionTask = taskBuilder(action, name);
                
                try
                {
                    // An add that races with CompleteAdding throws InvalidOperationException. The
                    // DecoderTask is then never run, so the request completes at once as after
                    // Dispose.
                    _pendingTasks.Add(new StrongBox<DecoderTask>(actionTask));
                }
                catch (InvalidOperationException)
                {
                    return Task.FromResult(true);
                }

                return actionTask;
            }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, _addTaskScheduler).Unwrap();
        }

        public bool Is(TombstoneInterface tombstoneInterface)
        {
            // Compares by reference with the interface in use now, so while disconnected it is
            // false even for the live interface object.
            return ReferenceEquals(TombstoneInterface, tombstoneInterface);
        }

        /// <summary>
        /// Shutdown order: unregister from messages and events, stop the loop, refuse further adds,
        /// then drop queued tasks without running them.
        /// </summary>
        public virtual void Dispose()
        {
            if (_videoMap.Count > 0)
            {
                Logger.Warn($"Decoder left {_videoMap.Count} remaining videos.");
            }

            Messenger.Default.Unregister(this);
            TombstoneInterface.UnregisterEventListener();
            _taskLoopCancellationSource.Cancel();
            _pendingTasks.CompleteAdding();
            // Drains the remaining queued tasks without running them.
            while (_pendingTasks.Count > 0)
            {
                _pendingTasks.TryTake(out var task);
            }

            _pendingTasks.Dispose();
        }

        protected internal TombstoneInterface GetTombstoneInterface()
        {
            return TombstoneInterface;
        }

        /// <summary>
        /// Reads, or with remove takes, the handle for a video id. Unknown ids throw
        /// ArgumentException from GetHandleFromMap, and a video pending delete also throws unless
        /// it is being removed.
        /// </summary>
        protected uint GetVideoHandle(int videoId, bool remove = false)
        {
            var info = GetHandleFromMap(_videoMap, videoId, remove);
            if (!remove && info.Deleting)
            {
                throw new ArgumentException($"Not returning handle for id:{videoId} - it is pending delete.", "id");
            }

            return info.Handle;
        }

        /// <summary>
        /// Looks up or removes an id in a concurrent map; a missing id throws ArgumentException
        /// naming the id.
        /// </summary>
        protected T GetHandleFromMap<T>(ConcurrentDictionary<int, T> map, int id, bool remove)
        {
            T value;
            if (remove)
            {
                if (!map.TryRemove(id, out value))
                {
                    throw new ArgumentException($"Could not find id:{id} for removal.", nameof(id));
                }
            }
            else if (!map.TryGetValue(id, out value))
            {
                throw new ArgumentException($"Could not get id:{id}.", nameof(id));
            }

            return value;
        }

        /// <summary>
        /// Single consumer: tasks run one at a time on this thread, in the order the queue yields
        /// them. Each is run synchronously, its Status read and logged if ShouldTaskBeLogged says
        /// so, and then it is disposed and its box cleared.
        /// </summary>
        private void TaskLoop()
        {
            foreach (var task in _pendingTasks.GetConsumingEnumerable(_taskLoopCancellationSource.Token))
            {
                if (_taskLoopCancellationSource.Token.IsCancellationRequested)
                {
                    Logger.Info("Exiting task loop");
                    return;
                }

                var actionTimer = Stopwatch.StartNew();
                try
                {
                    // RunSynchronously executes the action on this thread; reading Result then
                    // gives its Status.
                    task.Value.RunSynchronously();
                    var result = task.Value.Result;
                    if (ShouldTaskBeLogged(task.Value, result, actionTimer))
                    {
                        Logger.Debug(task.Value.Name + " for " + (task.Value.RelatedId ?? "N/A") + " " +
                                     $"lived {task.Value.Age} took {actionTimer.Elapsed} resulted in {result}." +
                                     $" {_pendingTasks.Count} pending, {_swappableQueue.SwapCounter} swapped.");
                    }
                }
                catch (IOException)
                {
                    // IO failures are logged at debug level only and raise no Error event.
                    Logger.Debug("IO Exception occurred. This generally means the decoder is under high load.");
                }
                catch (AggregateException aggregateException)
                {
                    if (aggregateException.InnerException is IOException)
                    {
                        Logger.Debug("IO Exception occurred. This generally means the decoder is under high load.");
                    }
                    else
                    {
                        // Each inner exception of a non-IO AggregateException is logged; no Error
                        // event is raised for them.
                        foreach (var inner in aggregateException.InnerExceptions)
                        {
                            Logger.Exception(inner);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Debug("Unknown exception during " + task.Value.Name);
                    var eString = e.ToString();
                    // Exception text longer than 256 characters is cut to 256 plus "..." before it
                    // goes into the Error event.
                    if (eString.Length > 256)
                    {
                        eString = eString.Substring(0, 256) + "...";
                    }
                    OnError($"An error occured during a decoder operation. Error details: {task.Value.Name} : {eString}");
                }
                finally
                {
                    task.Value.Dispose();
                    // Clearing the box drops the reference to the finished task.
                    task.Value = null;
                }

                actionTimer.Stop();
            }
        }

        /// <summary>
        /// Logs every failure, every task that ran longer than MIN_DELAY_THRESHOLD and every task
        /// whose Age exceeds it. Quick successes are also logged, unless their name starts with
        /// "gcs_" and LogGraphicClearSetCalls is off.
        /// </summary>
        private bool ShouldTaskBeLogged(DecoderTask task, Status result, Stopwatch resultTimer)
        {
            if (result != Status.SUCCESS)
            {
                return true;
            }

            if (resultTimer.Elapsed > MIN_DELAY_THRESHOLD)
            {
                return true;
            }

            if (task.Age > MIN_DELAY_THRESHOLD)
            {
                return true;
            }

            return !task.Name.StartsWith("gcs_") || Settings.Default.LogGraphicClearSetCalls;
        }

        protected string GetIDString(VideoInfo info)
        {
            // Format is "videoId / handle / layerId" with null parts printed empty, so a null info
            // gives " /  / ".
            return GetIDString(info?.VideoId, info?.Handle, info?.LayerId);
        }

        protected string GetIDString(int videoId)
        {
            var info = GetVideoInfo(videoId);
            // Without an info only the id is known, giving for example "12 /  / ".
            return info == null ? GetIDString(videoId, null, null) : GetIDString(info);
        }

        protected string GetIDString(int? videoId, uint? handle, int? layerId)
        {
            return $"{videoId} / {handle} / {layerId}";
        }

        /// <summary>
        /// Called when the connection to the decoder is established.
        /// </summary>
        public void OnConnected()
        {
            // Switches queued and future tasks back to the live interface, completes a pending
            // Connect, cancels the previous restore, and starts a new restore only while locked.
            ConnectedEvent.Set();
            Logger.Info("Decoder connected. Switching to connected interface. " +
                        $"{_pendingTasks.Count} pending, {_swappableQueue.SwapCounter} swapped.");
            TombstoneInterface = _tombstoneInterface;
            IsConnected = true;
            _onInitialConnection?.TrySetResult(true);
            // Cancelled before the new restore starts, so an older restore still in the queue
            // returns early instead of repeating the work.
            _restoreCancellationTokenSource.Cancel();
            if (IsLocked)
            {
                _restoreCancellationTokenSource = new CancellationTokenSource();
                RestoreVideoAndGraphics(_restoreCancellationTokenSource.Token);
                return;
            }

            Logger.Info("Not locked. Not restoring video and graphics.");
        }

        /// <summary>
        /// Called when the connection to the decoder is lost.
        /// </summary>
        public void OnDisconnected()
        {
            // From here on queued tasks call the disconnected interface; nothing is removed from
            // the queue or the map.
            ConnectedEvent.Reset();
            Logger.Warn("Decoder disconnected. Switching to disconnected interface." +
                        $"{_pendingTasks.Count} pending, {_swappableQueue.SwapCounter} swapped.");
            TombstoneInterface = _disconnectedTombstoneInterface;
            IsConnected = false;
        }

        public void VideoElementDataReceived(byte[] data)
        {
            // Hands raw reply bytes to the manager, which completes the waiting
            // VideoElementControl.
            _videoElementDataManager.OnReceivedResponse(data);
        }

        protected void OnError(string errmsg)
        {
            // Logs the message and raises Error with this decoder's IP.
            Logger.Warn("Tombstone error: " + errmsg);
            Error?.Invoke(this, new DecoderErrorEventArgs(errmsg, IP));
        }

        public bool IsConnectedToMonitor(int monitorId)
        {
            // Matches by monitor id, not by object reference.
            return Monitors.Any(c => c.Id == monitorId);
        }

        public bool IsConnectedToMonitor(Monitor monitor)
        {
            // A null monitor is never connected.
            if (monitor == null)
            {
                return false;
            }

            return IsConnectedToMonitor(monitor.Id);
        }
        
        /// <summary>
        /// Gets the statistics of a video stream.
        /// </summary>
        public async Task<Option<VideoStatistics>> GetVideoStats(int videoId, bool outputToLog = true)
        {
            // Reads decoder statistics and converts the decoder's microsecond timestamps into
            // local instants, using a clock offset measured in the same queued task.
            VideoInfo info = null;
            VideoStatsResponse response = null;

            //Not great but need a dont know value and use timing from VideoInfo.
            Duration decoderTimeOffset = Duration.Zero;

            await AddTask(() =>
            {
                try
                {
                    info = GetHandleFromMap(_videoMap, videoId, false);
                    response = TombstoneInterface.videoGetStats(info.Handle);

                    if (outputToLog)
                    {
                        Logger.Debug($"{GetIDString(videoId)}/{response}");
                    }

                    // Measured right after the stats call, on the loop thread, so the offset is
                    // close in time to the stats it converts.
                    decoderTimeOffset = GetSystemTimeOffset();
                    return response.Result;
                }
                catch (ArgumentException e)
                {
                    // Unknown id: GetHandleFromMap throws, response stays null and the method
                    // returns an empty Option.
                    Logger.Exception(e);
                    return Status.NOT_FOUND;
                }

            }, GetIDString(videoId));

            if (response == null)
            {
                return default(Option<VideoStatistics>);
            }

            var startupMode = response.CurrentMode.ValueOrDefault;
            var streamDownGraded = 0;
            
            // Low-frame-rate and blend modes both count as downgraded (1); every other mode gives
            // 0.
            if (startupMode == StartUpMode.MODE_LOW_FRAMERATE ||
                startupMode == StartUpMode.MODE_BLEND)
            {
                streamDownGraded = 1;
            }

            var callupTiming = new CallupTiming(info.VideoAddRequestTime, 
                info.VideoAddTime, 
                ToInstant(response.VxdStartTimeUSec, decoderTimeOffset),
                ToInstant(response.RtspConnectStartTimeUSec, decoderTimeOffset),
                ToInstant(response.RtspCommStartTimeUSec, decoderTimeOffset),
                ToInstant(response.RtspPlay1TimeUSec, decoderTimeOffset),
                ToInstant(response.RtspPlay2TimeUSec, decoderTimeOffset),
                ToInstant(response.FirstPacketTimeUSec, decoderTimeOffset),
                ToInstant(response.FirstIFrameEndTimeUSec, decoderTimeOffset),
                ToInstant(response.FirstFrameTimeUSec, decoderTimeOffset));

            if (outputToLog)
            {
                Logger.Debug($"Callup timing: videoAdd={callupTiming.VideoAddCallTime}, vxdStart={callupTiming.VxdStartTime}, firstPacket={callupTiming.FirstPacketTime}, firstFrame={callupTiming.FirstFrameTime}");
            }

            var frameRates = new Framerates(response.DecodedFramerate.ValueOrDefault, response.RenderedFramerate.ValueOrDefault);
            if (outputToLog)
            {
                Logger.Debug($"Framerates: decoded={frameRates.DecodedFramerate}, rendered={frameRates.RenderedFramerate}");
            }

            var displayJitter = new DisplayJitter(response.LateFramesRatio.ValueOrDefault, 
                response.AvgFrameLatenessInUSec.ValueOrDefault);
            
            if (outputToLog)
            {
                Logger.Debug($"Display jitter: late frames ratio={displayJitter.LateFramesRatio}, average frame lateness in usec={displayJitter.AvgFrameLatenessInUSec}");
            }

            return new VideoStatistics(response.Bitrate.ValueOrDefault,
                streamDownGraded, 
                response.IsIFrameOnlyMode.ValueOrDefault,
                response.NumLostPackets.ValueOrDefault,
                response.RtxCount.ValueOrDefault,
                response.IsGpuAccelerationEnabled.ValueOrDefault,
                callupTiming, 
                response.PipelineLatencyMSec.ValueOrDefault,
                frameRates,
                displayJitter);
        }

        /// <summary>
        /// Converts a microsecond timestamp to a local instant: 5_000_750 µs becomes 5_000 ms after
        /// the epoch, and then the offset is added. A missing or zero value gives Instant.MinValue.
        /// </summary>
        private Instant ToInstant(Option<long> tm, Duration offset)
        {
            var microseconds = tm.ValueOrDefault;
            return microseconds == 0 ? Instant.MinValue : Instant.FromMillisecondsSinceUnixEpoch(microseconds / 1000) + offset;
        }

        public async Task<Instant> GetSystemTime()
        {
            // -1 remains if getSystemTime does not write the value.
            long milliseconds = -1;
            await AddTask(() => TombstoneInterface.getSystemTime(ref milliseconds), 
                name: "GetSystemTime");

            return Instant.FromMillisecondsSinceUnixEpoch(milliseconds);
        }

        /// <summary>
        /// Estimates the decoder-to-local clock offset, assuming the decoder read its clock halfway
        /// through the call. Example: local 1000 ms before, decoder 1040 ms, local 1020 ms after;
        /// half the round trip is 10 ms, the estimate is 1050, and the result is 1020 − 1050 = −30
        /// ms, which ToInstant adds to decoder times.
        /// </summary>
        protected virtual Duration GetSystemTimeOffset()
        {
            var baseTime = _clock.Now;

            var systemTimeMS = 0L;
            TombstoneInterface.getSystemTime(ref systemTimeMS);
            var systemTime = Instant.FromMillisecondsSinceUnixEpoch(systemTimeMS);

            var current = _clock.Now;
            var offset = (current - baseTime) / 2;
            var midpointTime = systemTime + offset;

            return current - midpointTime;
        }

        public async Task<Option<VideoCellChange>> VideoGetCellInfo(int videoId)
        {
            // Stays empty if the task never makes its call, for example when GetVideoHandle throws
            // for an unknown id.
            Option<VideoCellChange> cellChange = default(Option<VideoCellChange>);

            await AddTask(() =>
            {
                var response = TombstoneInterface.videoGetCellInfo(GetVideoHandle(videoId));
                cellChange = response.Info;
                return response.Result;
            });
            return cellChange;
        }

        public virtual Task ShowHideSpinner(int videoId, bool show)
        {
            // The base version does nothing and completes at once.
            return Task.CompletedTask;
        }

        public virtual Task NotifyPtzStartedOrStopped(int videoId, bool started, Instant eventTime)
        {
            // The event time is sent as milliseconds since the epoch.
            return AddTask(() => TombstoneInterface.NotifyPtzStartedOrStopped(GetVideoHandle(videoId), started, eventTime.ToMillisSinceEpoch()),
                GetIDString(videoId));
        }

        public virtual Task EnableLiveTimestamp(int videoId, bool isEnabled)
        {
            return AddTask(() => {
                Logger.Debug($"Is Live Timestamp Enabled = {isEnabled}");
                // The stored flag is the inverse of isEnabled and changes only on SUCCESS;
                // GetStreamSettings negates it again when the video is re-added, so the decoder
                // gets isEnabled back.
                var result = TombstoneInterface.enableLiveTimestamp(GetVideoHandle(videoId), isEnabled);
                if (result == Status.SUCCESS)
                {
                    var info = GetVideoInfo(videoId);
                    info.UseLiveLabelForTimestamp = !isEnabled;
                }

                return result;
             },
                GetIDString(videoId));
        }
    }
}
