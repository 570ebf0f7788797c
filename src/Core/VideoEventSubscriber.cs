/*
 * Receives the native decoder library's callbacks through TombstoneEventInterface, maps each
 * stream handle to the VideoInfo held by Decoder, and turns events and errors into calls on that
 * video's message receiver. Video events and VxdError codes are routed through two lookup tables
 * built in the constructor, while RTSP, HTTP, stream and startup errors go straight to
 * SendErrorToReceiver. Several callbacks hand handles that match no video to the export decoder.
 * VxdErrors that still match nothing are queued, and a background task retries them for up to 30
 * seconds. Dispose stops that task and closes the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using libTucson;
using libTucson.Errors;
using libTucson.utils;
using NodaTime;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.DataTypes;
using Dranetia.Phoenix.DataTypes.Extensions;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.Interfaces.Log;
using Dranetia.Phoenix.Interfaces.Streaming;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using Decoder = Dranetia.Phoenix.UI.Tucson.Decoders.Decoder;
using StreamError = Dranetia.Phoenix.DataTypes.Streaming.StreamError;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Parses events from video decoder and dispatches calls to the object that the video should be talking to.
    /// </summary>
    public class VideoEventSubscriber : IVideoEventSubscriber, TombstoneEventInterface, IDisposable
    {
        /// <summary>
        /// Age limit for queued unknown errors. UnknownErrorLoop keeps retrying the handle lookup
        /// only while now minus the error's TimeOccurred is below this, so with its 2-second waits
        /// an error dequeued at once gets about 15 lookups.
        /// </summary>
        private static readonly Duration MAX_UNKNOWN_VIDEO_ERROR_AGE = Duration.FromSeconds(30);
        private static readonly Duration THRESHOLD_FOR_CLOSE_TO_LIVE = Duration.FromSeconds(10);
        /// <summary>
        /// Handler tables keyed by event or error code. They are filled once in the constructor and
        /// only read afterwards, so a code with no entry is logged as unhandled rather than
        /// throwing.
        /// </summary>
        private readonly Dictionary<VideoEvent, Action<VideoEventArgs<VideoEvent>>> _eventDictionary;
        private readonly Dictionary<VxdError, Action<VideoEventArgs<VxdError>>> _errorDictionary;
        private readonly IClock _clock;
        /// <summary>
        /// This value is cast to both Event and Error, and events or errors carrying it are handled
        /// exactly like PleoBuildRequested and PleoBuildError.
        /// </summary>
        private const int OLD_TFW_INSTALL_CODE = 28;
        /// <summary>
        /// Unbounded queue of VxdErrors whose handle matched no video, stream or export handle when
        /// they arrived. OnVxdError adds to it and UnknownErrorLoop is its only consumer.
        /// </summary>
        private readonly BlockingCollection<UnknownStreamError> _unknownVideoErrors = new BlockingCollection<UnknownStreamError>();
        /// <summary>
        /// Cancelled by Dispose. It ends the consuming enumeration in UnknownErrorLoop.
        /// </summary>
        private readonly CancellationTokenSource _unknownErrorLoopCancellationTokenSource = new CancellationTokenSource();

        public VideoEventSubscriber(DecoderBase decoder, ILogger logger, IClock clock, IScheduler scheduler, ITimestampProvider timestampProvider)
        {
            _clock = clock;
            Logger = logger;
            Decoder = decoder;
            Scheduler = scheduler;
            TimestampProvider = timestampProvider;

            _eventDictionary = new Dictionary<VideoEvent, Action<VideoEventArgs<VideoEvent>>>();
            _errorDictionary = new Dictionary<VxdError, Action<VideoEventArgs<VxdError>>>();
            // Both tables are built before StartUnknownVideoLoop, because the background loop
            // dispatches into _errorDictionary as soon as an item arrives. Dictionary.Add throws
            // on a duplicate key, so registering a code twice would make the constructor fail.
            BuildEventDictionary();
            BuildErrorDictionary();
            StartUnknownVideoLoop();
        }

        public DecoderBase Decoder { get; }

        /// <summary>
        /// May stay null. Every use goes through a null-conditional call or a type pattern, so
        /// audio callbacks are dropped while it is unset.
        /// </summary>
        public IAudioEventHandler AudioEventHandler { get; set; }

        /// <summary>
        /// May be null. It is asked through OwnsHandle about handles that match no live video.
        /// </summary>
        public IExportTo ExportDecoder { get; set; }

        /// <summary>
        /// Scheduler used to post work from async thread.
        /// </summary>
        protected IScheduler Scheduler { get; }

        /// <summary>The thing that manages the scheduled playback times</summary>
        protected ITimestampProvider TimestampProvider { get; }

        private ILogger Logger { get; }

        /// <summary>
        /// Six quality events share QualitySwitched, which tells them apart by args.Data.
        /// </summary>
        private void BuildEventDictionary()
        {
            _eventDictionary.Add(VideoEvent.VOut, VideoOut);
            _eventDictionary.Add(VideoEvent.OPT_READY_DELAYED, OpteraReadyDelayed);
            _eventDictionary.Add(VideoEvent.OPT_READY, OpteraReady);
            _eventDictionary.Add(VideoEvent.NETWORK_DOWN, NetworkDown);
            _eventDictionary.Add(VideoEvent.END_OF_STREAM_ERROR, EndOfStreamError);
            _eventDictionary.Add(VideoEvent.W_QUALITY_PRIMARY, QualitySwitched);
            _eventDictionary.Add(VideoEvent.W_QUALITY_SECONDARY, QualitySwitched);
            _eventDictionary.Add(VideoEvent.W_QUALITY_FULLFRAME, QualitySwitched);
            _eventDictionary.Add(VideoEvent.W_QUALITY_IFONLY, QualitySwitched);
            _eventDictionary.Add(VideoEvent.W_QUALITY_TERMINATED, QualitySwitched);
            _eventDictionary.Add(VideoEvent.W_QUALITY_RESTORED, QualitySwitched);
        }

        private void BuildErrorDictionary()
        {
            _errorDictionary.Add(VxdError.VXDE_PARSING, PlayerError);
            _errorDictionary.Add(VxdError.VXDE_BC_UNSUPPORTED, PlayerError);
            _errorDictionary.Add(VxdError.VXDE_PLAYER_GENERAL, PlayerError);
        }

        /// <summary>
        /// Finds the handler for eventType and passes it a VideoEventArgs that carries info, the
        /// code and the message. For example, VXDE_PARSING from OnVxdError reaches PlayerError. A
        /// code that has no entry only logs a warning.
        /// </summary>
        private void Decoder_EventReceived<T>(T eventType, string message, VideoInfo info,
            Dictionary<T, Action<VideoEventArgs<T>>> handlerDictionary)
        {
            Action<VideoEventArgs<T>> value;
            if (handlerDictionary.TryGetValue(eventType, out value))
            {
                value(new VideoEventArgs<T>(info, eventType, message));
            }
            else
            {
                Logger.Warn($"Received unhandled event {eventType}.");
            }
        }

        protected virtual void VideoOut(VideoEventArgs<VideoEvent> args)
        {
            VideoInfo info = args.VideoInfo;
            // The stream is marked playing and its recovery is reset before the recipient check,
            // so this state changes even when the receiver no longer accepts messages. Setting
            // IsPlaying also ends the jump-start loop early.
            info.IsPlaying = true;
            info.RecoveryData.ResetRecovery();
            if (!info.MessageReceiver.IsValidMessageRecipient(info.VideoId))
            {
                return;
            }
            info.MessageReceiver.OnOut();
        }

        protected virtual void OpteraReadyDelayed(VideoEventArgs<VideoEvent> args)
        {
            VideoInfo info = args.VideoInfo;
            if (info.MessageReceiver.IsValidMessageRecipient(info.VideoId))
            {
                Logger.Warn("Optera not ready - input data probably missing or corrupt");
                // Reported as a warning, not an error. OpteraReady clears it through
                // OnWarningCleared.
                info.MessageReceiver.OnWarning(StreamError.OpteraUnresponsive, info, Decoder);
            }
        }

        protected virtual void OpteraReady(VideoEventArgs<VideoEvent> args)
        {
            VideoInfo info = args.VideoInfo;
            if (info.MessageReceiver.IsValidMessageRecipient(info.VideoId))
            {
                Logger.Debug("Optera ready!");
                info.MessageReceiver.OnWarningCleared();
            }
        }

        /// <summary>
        /// Declared async void because the table stores Action delegates, so the dispatcher does
        /// not wait for it. Paused streams ignore network loss entirely. Live streams report the
        /// error at once, and all other streams go through the playback path.
        /// </summary>
        private async void NetworkDown(VideoEventArgs<VideoEvent> args)
        {
            VideoInfo info = args.VideoInfo;

            if (info.RecoveryPlayParameter.IsPaused())
            {
                return;
            }

            info.IsPlaying = false;
            if (info.RecoveryPlayParameter.IsLive())
            {
                await SendNetworkDown(info);
            }
            else
            {
                await PlaybackNetworkDown(args);
            }
        }

        /// <summary>
        /// Returns an already completed task when the video is playing again or the receiver no
        /// longer accepts messages for this VideoId. Otherwise it returns the task from the
        /// receiver's OnError.
        /// </summary>
        private static Task SendNetworkDown(VideoInfo info)
        {
            BasicStreamErrorMessage message = new BasicStreamErrorMessage(info, StreamError.NetworkError);
            if (info.IsPlaying)
            {
                return Task.CompletedTask;
            }

            if (!info.MessageReceiver.IsValidMessageRecipient(info.VideoId))
            {
                return Task.CompletedTask;
            }

            Log.Debug($"Network error report sent for video {info.VideoId}.");
            return info.MessageReceiver.OnError(message);
        }

        /// <summary>
        /// Handle a network down message for a playback stream.
        /// If playing back close to live, we jump start it once or twice before reporting the error.
        /// </summary>
        /// <param name="args">Error info.</param>
        /// <returns>Awaitable task.</returns>
        private Task PlaybackNetworkDown(VideoEventArgs<VideoEvent> args)
        {
            VideoInfo info = args.VideoInfo;
            PlayParameter play = info.RecoveryPlayParameter;

            // A stream near live that is not paused is replayed first, and the error is only
            // reported if the replays do not bring video out back. Every other playback stream
            // reports the network error at once.
            if (play.IsCloseToLive(_clock) && !play.IsPaused())
            {
                return JumpStartCloseToLiveStream(args);
            }

            return SendNetworkDown(info);
        }

        private async Task JumpStartCloseToLiveStream(VideoEventArgs<VideoEvent> args)
        {
            VideoInfo info = args.VideoInfo;
            // The first replay starts 250 ms after the network-down event.
            await Task.Delay(250);

            // There are at most four play attempts, 500 ms apart, so about 2.25 seconds in total.
            // The loop stops early once a video-out has come or recovery is marked Unrecoverable.
            // A failed VideoPlay is only logged so that the remaining attempts still run.
            for (int i = 0; i < 4; ++i)
            {
                if (info.IsPlaying || info.RecoveryData.StreamRecoveryState == StreamRecoveryState.Unrecoverable)
                {
                    break;
                }

                try
                {
                    // Replays with the same RecoveryPlayParameter that NetworkDown examined, so
                    // the stream resumes at its recovery position.
                    await Decoder.VideoPlay(info.VideoId, info.RecoveryPlayParameter);
                }
                catch (Exception e)
                {
                    Log.DebugException(e);
                }

                await Task.Delay(500);
            }

            if (!info.IsPlaying)
            {
                Log.Debug($"No EOS received. Jumpstart of video {info.VideoId} failed after 4 plays. Sending artificial EOS.");
                // if jump started and not video out, pretend we received an EOS
                EndOfStreamError(args);
            }
        }

        /// <summary>
        /// Serves both the decoder's END_OF_STREAM_ERROR event and the synthesized end of stream
        /// after a failed jump start.
        /// </summary>
        private void EndOfStreamError(VideoEventArgs<VideoEvent> args)
        {
            VideoInfo info = args.VideoInfo;
            info.IsPlaying = false;
            if (!info.MessageReceiver.IsValidMessageRecipient(info.VideoId))
            {
                return;
            }
            info.MessageReceiver.OnError(new BasicStreamErrorMessage(info, StreamError.EndOfStream));
        }

        /// <summary>
        /// All three VxdError codes in the error table end here, and each of them is reported as
        /// the generic StreamError.StreamError.
        /// </summary>
        private void PlayerError(VideoEventArgs<VxdError> args)
        {
            VideoInfo info = args.VideoInfo;
            info.IsPlaying = false;
            if (!info.MessageReceiver.IsValidMessageRecipient(info.VideoId))
            {
                return;
            }
            info.MessageReceiver.OnError(new BasicStreamErrorMessage(info, StreamError.StreamError));
        }

        private void QualitySwitched(VideoEventArgs<VideoEvent> args)
        {
            // Unknown only remains if Data is none of the six cases. The table registers only
            // those six, so it is not reached through dispatch.
            VideoDegradedMessage.VideoQuality quality = VideoDegradedMessage.VideoQuality.Unknown;
            VideoInfo info = args.VideoInfo;
            switch (args.Data)
            {
                case VideoEvent.W_QUALITY_FULLFRAME:
                    quality = VideoDegradedMessage.VideoQuality.FullFrame;
                    info.IsSelfDowngraded = false;
                    break;
                case VideoEvent.W_QUALITY_PRIMARY:
                    quality = VideoDegradedMessage.VideoQuality.Primary;
                    info.IsSelfDowngraded = false;
                    break;
                case VideoEvent.W_QUALITY_SECONDARY:
                    quality = VideoDegradedMessage.VideoQuality.Secondary;
                    // Secondary quality counts as a self-downgrade only when the video was not
                    // already marked Downgraded. For example, Downgraded false gives
                    // IsSelfDowngraded true.
                    info.IsSelfDowngraded = !info.Downgraded;
                    break;
                case VideoEvent.W_QUALITY_IFONLY:
                    quality = VideoDegradedMessage.VideoQuality.IFrameOnly;
                    info.IsSelfDowngraded = true;
                    break;
                case VideoEvent.W_QUALITY_TERMINATED:
                    quality = VideoDegradedMessage.VideoQuality.Terminated;
                    info.IsSelfDowngraded = true;
                    break;
                case VideoEvent.W_QUALITY_RESTORED:
                    quality = VideoDegradedMessage.VideoQuality.Restored;
                    info.IsSelfDowngraded = false;
                    break;
            }
            // IsSelfDowngraded is updated and logged even when the receiver then rejects the
            // message.
            Log.Debug($"Stream {info.VideoId} quality switched to {quality}.");
            if (!info.MessageReceiver.IsValidMessageRecipient(info.VideoId))
            {
                return;
            }
            info.MessageReceiver.OnDegraded(new VideoDegradedMessage(info, quality));
        }

        /// <summary>
        /// Shared path for RTSP, HTTP, stream and startup errors. It clears IsPlaying first, then
        /// checks the recipient using message.StreamId rather than info.VideoId.
        /// </summary>
        private async Task SendErrorToReceiver(BasicStreamErrorMessage message)
        {
            VideoInfo info = message.Info;
            info.IsPlaying = false;
            IReceiveStreamMessages receiver = info.MessageReceiver;
            if (!receiver.IsValidMessageRecipient(message.StreamId))
            {
                return;
            }
            await receiver.OnError(message);
        }

        /// <summary>
        /// The started task is neither awaited nor stored, so Dispose reaches it only through the
        /// cancellation token.
        /// </summary>
        private void StartUnknownVideoLoop()
        {
            // Run as a task, rather than as an actor, because the actor framework can deliver messages to us
            // much faster than the task wrapper can execute. That's how Akka started to choke a few times.
            // This allows for a buffered collection of unknown errors to be processed.
            Task.Run(UnknownErrorLoop, _unknownErrorLoopCancellationTokenSource.Token);
        }

        /// <summary>
        /// Gets called automatically by async stuff created in StartUnknownVideoLoop.
        /// Receives out of band messages from VXD about a video that not match what decoder knows.
        /// At any time, here and now, the decoder has not made a callbak with a message that
        /// returned the data we are getting now about our stream handles. This OOB error contains
        /// handle, error, and title that we match to our current stream handles. If we cant match it
        /// immediately this manages to make a few retries over about 30s. Then it gives up.
        /// </summary>
        private async Task UnknownErrorLoop()
        {
            // Blocks until an error is queued. Cancellation makes the enumeration throw
            // OperationCanceledException, which ends the task. CompleteAdding on an empty queue
            // ends the loop normally.
            foreach (var error in _unknownVideoErrors.GetConsumingEnumerable(_unknownErrorLoopCancellationTokenSource.Token))
            {
                if (_unknownErrorLoopCancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }

                // Errors are handled one at a time, so a retrying error holds back the ones behind
                // it. An error queued at 0 s and dequeued at 25 s gets lookups at 25, 27 and 29 s
                // and is then dropped. One already 30 s old when dequeued gets no lookup at all.
                while (_clock.Now - error.TimeOccurred < MAX_UNKNOWN_VIDEO_ERROR_AGE)
                {
                    VideoInfo info = Decoder.GetVideoInfoByHandle(error.Handle);
                    if (info != null)
                    {
                        Logger.Debug($"Raised error {error.Error} for " +
                        $"{error.Handle}/{info.VideoId} out of band.");
                        // Dispatches through the same table OnVxdError uses, passing the fixed
                        // text "unknown error" as the message.
                        Decoder_EventReceived(error.Error, "unknown error", info, _errorDictionary);
                        break;
                    }

                    await Task.Delay(TimeSpan.FromSeconds(2));
                }
            }
        }

        #region IDisposable

        public void Dispose()
        {
            // Cancellation comes first so that the consumer stops before the queue is completed
            // and disposed. A second Dispose makes CompleteAdding throw ObjectDisposedException,
            // which is ignored. Any other exception is only logged.
            _unknownErrorLoopCancellationTokenSource.Cancel();
            AudioEventHandler?.Dispose();
            try
            {
                _unknownVideoErrors.CompleteAdding();
                _unknownVideoErrors.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // ignore. We are disposing to try to keep VXD from callbacks when our app is closing
            }
            catch (Exception e)
            {
                Log.DebugException(e);
            }
        }

        #endregion

        #region TombstoneEventInterface

        void TombstoneEventInterface.OnConnected(IPAddress ip, int port)
        {
            Decoder.OnConnected();
            // Only the local decoder's subscriber has an audio handler; its audio is restored on
            // each connect, as the decoder restores its videos.
            if (AudioEventHandler is AudioEventHandler { Decoder: var audioDecoder })
            {
                // Both calls are started through RunAsync without being awaited, so OnConnected
                // returns before audio is restored.
                audioDecoder.DeleteUnknownAudio().RunAsync();
                audioDecoder.RestoreAudio().RunAsync();
            }
        }

        void TombstoneEventInterface.OnDisconnected()
        {
            Decoder.OnDisconnected();
        }

        void TombstoneEventInterface.OnEvent(string msg, Event eventType, uint handle)
        {
            // Install results go only to the concrete Decoder type, with false as the first
            // argument here and true in OnError. Other decoder types ignore them, but the event is
            // still logged.
            if(eventType == Event.PleoBuildRequested || eventType == (Event) OLD_TFW_INSTALL_CODE)
            {
                (Decoder as Decoder)?.OnInstallComplete(new Decoder.UpdateInstallStatus(false, msg, eventType.ToString(), handle));
            }
            Logger.Debug($"Event={eventType}, handle={handle}, Message={msg}");
        }

        void TombstoneEventInterface.OnError(string errmsg, Error errorType, uint handle)
        {
            if (errorType == Error.PleoBuildError || errorType == (Error) OLD_TFW_INSTALL_CODE)
            {
                (Decoder as Decoder)?.OnInstallComplete(new Decoder.UpdateInstallStatus(true, errmsg, errorType.ToString(), handle));
            }
            Logger.Error($"Error={errorType}, handle={handle}, Error={errmsg}");
        }

        void TombstoneEventInterface.OnVideoEvent(string message, VideoEvent eventType, uint handle)
        {
            // Invalid events are dropped without logging.
            if (eventType == VideoEvent.Invalid)
            {
                return;
            }
            VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
            // The handle must map to a video with a non-zero id. A null result or a zero id falls
            // through to the export decoder and then to a warning. Unlike VxdErrors, these events
            // are never queued for retry.
            if (info is { VideoId: not 0 })
            {
                Logger.Debug($"Received {eventType} event for video {info.VideoId}. msg={message}.");
                Decoder_EventReceived(eventType, message, info, _eventDictionary);
                return;
            }
            if ((ExportDecoder?.OwnsHandle(handle)).GetValueOrDefault())
            {
                ExportDecoder.OnVideoEvent(eventType, handle);
                return;
            }

            Logger.Warn($"Received event for unknown video {eventType} for {handle} saying \"{message}\".");
        }

        void TombstoneEventInterface.OnVideoCellEvent(string msg, uint handle, VideoCellChange vcc)
        {
            VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
            if (info is { VideoId: not 0 })
            {
                Logger.Debug($"Received VideoCellEvent for video {info.VideoId}. msg=\"{msg}\".");
                info.VideoCellChangeReciever?.OnChange(vcc);

                // Ratio is width over height, for example 1920 by 1080 gives about 1.78. It stays
                // 0 when the height is zero, which avoids dividing by zero, and 0 is still passed
                // to the receiver.
                double videoAspectRatio = 0;
                if (vcc.Size.Height != 0)
                {
                    videoAspectRatio = (double)vcc.Size.Width / vcc.Size.Height;
                }
                info.MessageReceiver.OnVideoCellChange(videoAspectRatio);

                return;
            }
            Logger.Warn($"Received event for unknown video for {handle} saying \"{msg}\".");
        }

        void TombstoneEventInterface.OnVxdError(string message, VxdError data, uint handle)
        {
            // Invalid errors are dropped before any lookup.
            if (data == VxdError.Invalid)
            {
                return;
            }
            VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
            if (info is { VideoId: not 0 })
            {
                Logger.Debug($"Received {data} event for video {info.VideoId}. msg={message.RemoveWhitespace()}."); // don't use Log.Debug. It can lag.
                Decoder_EventReceived(data, message, info, _errorDictionary);
                return;
            }
            if (ExportDecoder?.OwnsHandle(handle) == true)
            {
                ExportDecoder.OnVxdError(message, data, handle);
                return;
            }
            // An error that reaches this point is given to the audio handler and is still logged
            // and queued for the retry loop, whatever the audio handler does with it.
            AudioEventHandler?.OnVxdError(message, data, handle);
            Logger.Warn($"Received event for unknown video {data} for {handle} saying \"{message}\".");

            // TimeOccurred is taken from _clock.Now here, and UnknownErrorLoop measures the
            // 30-second age against it.
            _unknownVideoErrors.Add(new UnknownStreamError(data, handle, _clock.Now, message));
            Logger.Debug($"Added unknown error {data} to out of band queue for {handle}." +
            $" {_unknownVideoErrors.Count} cached.");
        }

        void TombstoneEventInterface.OnVxdRtspError(uint handle, RtspError error)
        {
            VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
            // Only videos with a positive id get RTSP errors. There is no export-decoder fallback
            // here. The returned task goes to RunAsync rather than being awaited, so the callback
            // does not wait for the receiver.
            if (info == null || info.VideoId <= 0)
            {
                return;
            }

            SendErrorToReceiver(new RtspErrorMessage(info, error)).RunAsync();
        }

        void TombstoneEventInterface.OnVxdHttpError(uint handle, HttpError error)
        {
            VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
            if (info == null || info.VideoId <= 0)
            {
                return;
            }

            SendErrorToReceiver(new HttpErrorMessage(info, error)).RunAsync();
        }

        void TombstoneEventInterface.OnVxdStreamError(uint handle, libTucson.Errors.StreamError error)
        {
            VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
            // Here the id must be positive, while OnVideoEvent only excludes zero. Handles that no
            // video or export decoder owns are dropped silently.
            if (info is { VideoId: > 0 })
            {
                SendErrorToReceiver(new StreamErrorMessage(info, error.ErrorCode, error.DebugInfo)).RunAsync();
                return;
            }

            if ((ExportDecoder?.OwnsHandle(handle)).GetValueOrDefault())
            {
                ExportDecoder.OnVxdStreamError(handle, error);
            }
        }

        void TombstoneEventInterface.OnVideoElementData(uint streamHandle, uint elementId, byte[] data)
        {
            // Element data is passed on no matter which stream handle or element id it came with.
            Decoder.VideoElementDataReceived(data);
        }

        void TombstoneEventInterface.OnAudioEvent(string msg, AudioEvent id, uint handle)
        {
            AudioEventHandler?.OnAudioEvent(msg, id, handle);
        }

        void TombstoneEventInterface.OnUnlocked(IPAddress ip, int port)
        {
            Logger.Info($"Unlocked: Port={port}");
        }

        void TombstoneEventInterface.OnLocked(IPAddress ip, int port)
        {
            Logger.Info($"Locked: Port={port}");
        }

        public void OnTimestamp(uint handle, long timeInMs)
        {
            try
            {
                // Any non-null info is pushed, keyed by its VideoId, even when that id is zero. A
                // NullReferenceException thrown anywhere in this block is logged with the same
                // missing-video warning.
                VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
                if (info != null)
                {
                    TimestampProvider.Push(new StreamTime(info.VideoId, timeInMs));
                }
                else if (ExportDecoder?.OwnsHandle(handle) == true)
                {
                    ExportDecoder.OnTimestamp(handle, timeInMs);
                }
                else
                {
                    Logger.Warn($"No video with handle {handle}. Could not publish timestamp.");
                }
            }
            catch (NullReferenceException)
            {
                Logger.Warn($"No video with handle {handle}. Could not publish timestamp.");
            }
        }

        public void OnBuffering(uint handle, long timeInMs, int percentFull, bool selfBlocked)
        {
            try
            {
                VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
                // There is no null check. A handle with no video throws NullReferenceException
                // here, which the catch below turns into a warning.
                info.BufferingPercent = percentFull;
                if (selfBlocked)
                {
                    Logger.Info($"Stream {handle} is behind and needs to re-buffer");
                    // timeInMs is read as milliseconds since the Unix epoch, so 1000 becomes the
                    // instant one second after it. The percent change below is sent whether or not
                    // rebuffering started.
                    info.MessageReceiver.OnRebufferingStarted(Instant.FromMillisecondsSinceUnixEpoch(timeInMs));
                }

                Logger.Info($"Stream {handle} is buffering @ timestamp {timeInMs}ms: {percentFull}%");
                info.MessageReceiver.OnBufferingPercentChange(percentFull);
            }
            catch (NullReferenceException)
            {
                Logger.Warn($"No video with handle {handle}. Could not control buffering.");
            }
        }

        public Task OnVideoAddError(VideoInfo info, Status status)
        {
            // Startup failures take the shared error path, which also clears IsPlaying.
            return SendErrorToReceiver(new StreamStartupErrorMessage(info, status));
        }

        public void OnVxdFileIOError(uint handle, FileIOError error)
        {
            // File IO errors go only to the export decoder and are dropped when it is unset.
            ExportDecoder?.OnVxdFileIOError(handle, error);
        }

        public void OnLineCountersChanged(uint handle, IList<string> changedCounterIds)
        {
            VideoInfo info = Decoder.GetVideoInfoByHandle(handle);
            if (info is { VideoId: not 0 })
            {
                // The ids are copied into a new list before being handed to the receiver. The
                // logged count is read from the original collection.
                var idList = changedCounterIds.ToList();
                Logger.Info(
                    $"Received line counters changed message for stream {handle} which contains {changedCounterIds.Count} counter(s).");
                info.MessageReceiver.OnLineCountersChanged(idList);
                return;
            }

            Logger.Warn(
                $"Received line counters changed message for stream {handle} which was ignored because the stream was not found.");
        }

        #endregion
    }
}
