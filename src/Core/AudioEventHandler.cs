/*
 * Takes decoder error and audio-event callbacks by handle, finds the model through
 * AudioDecoder.GetAudioModelByHandle, and recovers a stopped stream with a DeleteAdd using its
 * last play parameter. A stopped-playing error on a known handle starts a StreamRecovery at once.
 * A network error event is scheduled through DelayedRecoveryManager with a one-second delay. A
 * stopped-playing error for a handle no model holds yet is queued. A background loop started in
 * the constructor replays it once the handle appears, if that happens within 30 seconds. Dispose
 * cancels that loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using libTucson.utils;
using NodaTime;
using Dranetia.Phoenix.Interfaces.Log;
using Dranetia.Phoenix.UI.Tucson.Core.Models;
using Dranetia.Phoenix.UI.Tucson.Exceptions;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    public class AudioEventHandler : IAudioEventHandler, IDisposable
    {
        public AudioEventHandler(
          AudioDecoder decoder,
          ILogger logger,
          IClock clock,
          System.Reactive.Concurrency.IScheduler scheduler)
        {
            _clock = clock;
            this.Logger = logger;
            this.Decoder = decoder;
            this.Scheduler = scheduler;
            this._delayedRecoveryManager = new DelayedRecoveryManager(AudioEventHandler.RECOVERY_DELAY, scheduler, logger);
            // The token passed here only stops a start that is already cancelled; the running loop
            // watches the same token through GetConsumingEnumerable.
            Task.Run(this.UnknownErrorLoop, this._unknownErrorLoopCancellationTokenSource.Token);
        }

        public AudioDecoder Decoder { get; }

        private System.Reactive.Concurrency.IScheduler Scheduler { get; }

        private ILogger Logger { get; }

        public void OnVxdError(string msg, VxdError error, uint handle)
        {
            this.HandleVxdError(msg, error, handle);
        }

        /// <summary>
        /// Events for unknown handles are logged and dropped, not queued like errors. Only
        /// NETWORK_ERROR is acted on, STREAM_START is ignored silently, and any other event is
        /// logged at Info.
        /// </summary>
        public void OnAudioEvent(string msg, AudioEvent eventId, uint handle)
        {
            AudioModel audioModelByHandle = this.Decoder.GetAudioModelByHandle(handle);
            if (audioModelByHandle == null)
            {
                this.Logger.Warn(string.Format("Received {0} for unknown audio stream with handle {1}.", eventId, handle));
            }
            else
            {
                if (eventId == AudioEvent.AUDIO_EVENT_NETWORK_ERROR)
                {
                    this.NetworkError(audioModelByHandle);
                    return;
                }
                if (!AudioEventHandler.IGNORE_ERROR_EVENTS.Contains(eventId))
                {
                    this.Logger.Info(string.Format("Audio event {0} was not handled.", eventId));
                }
            }
        }

        private void HandleVxdError(string message, VxdError error, uint handle)
        {
            // Errors outside the stopped-playing list are only logged.
            if (!AudioEventHandler.STOPPED_PLAYING_ERRORS.Contains(error))
            {
                this.Logger.Warn(string.Format("Received unhandled error, {0}.", error));
            }
            else
            {
                AudioModel audioModelByHandle = this.Decoder.GetAudioModelByHandle(handle);
                if (audioModelByHandle != null)
                {
                    this.Logger.Debug(string.Format("Received {0} for audio stream {1}. msg={2}.", error, audioModelByHandle.Id, message));
                    audioModelByHandle.IsPlaying = false;
                    new StreamRecovery(audioModelByHandle, this.Scheduler, () => this.Decoder.DeleteAdd(audioModelByHandle, audioModelByHandle.LastPlayParameter)).AttemptRecovery();
                }
                else
                {
                    this.Logger.Warn(string.Format("Received {0} for unknown audio stream {1} with handle {2} saying \"{3}\".", error, audioModelByHandle, handle, message));
                    // Stamped with the clock time so the background loop can drop it after
                    // MAX_UNKNOWN_ERROR_AGE.
                    this._unknownAudioErrors.Add(new UnknownStreamError(error, handle, this._clock.Now, message));
                    this.Logger.Debug(string.Format("Added unknown audio error {0} to out of band queue for {1}.", error, handle) + 
                      string.Format(" {0} cached.", this._unknownAudioErrors.Count));
                }
            }
        }

        private void NetworkError(AudioModel audioStream)
        {
            // A stream at speed 0 is skipped and keeps its IsPlaying value.
            if (audioStream.LastPlayParameter.Speed == 0.0)
                return;
            audioStream.IsPlaying = false;
            this._delayedRecoveryManager.ScheduleRecovery(audioStream, new StreamRecovery(audioStream, this.Scheduler, () => this.Decoder.DeleteAdd(audioStream, audioStream.LastPlayParameter)));
        }

        /// <summary>
        /// Takes queued errors one at a time and blocks while the queue is empty. It checks every
        /// two seconds until the handle maps to a model or the error is 30 seconds old; an error
        /// that ages out is dropped. Example: an error stamped at 0 s whose model appears at 5 s is
        /// replayed on the 6 s check. Errors queued behind it wait meanwhile.
        /// </summary>
        private async Task UnknownErrorLoop()
        {
            foreach (UnknownStreamError unknownAudioError in this._unknownAudioErrors.GetConsumingEnumerable(this._unknownErrorLoopCancellationTokenSource.Token))
            {
                while (this._clock.Now - unknownAudioError.TimeOccurred < AudioEventHandler.MAX_UNKNOWN_ERROR_AGE)
                {
                    AudioModel audioModelByHandle = this.Decoder.GetAudioModelByHandle(unknownAudioError.Handle);
                    if (audioModelByHandle != null)
                    {
                        this.Logger.Debug(string.Format("Raised error {0} for ", unknownAudioError.Error) + 
                          string.Format("{0}/{1} out of band.", unknownAudioError.Handle, audioModelByHandle.Id));
                        // HandleVxdError looks the model up again; if it vanished in between, the
                        // error is queued anew with a fresh timestamp.
                        this.HandleVxdError("msg", unknownAudioError.Error, unknownAudioError.Handle);
                        break;
                    }
                    // The delay takes no token, so cancellation is seen only when the enumeration
                    // asks for the next item.
                    await Task.Delay(TimeSpan.FromSeconds(2.0));
                }
            }
        }

        public void Dispose()
        {
            this._unknownErrorLoopCancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Filled by HandleVxdError and drained by UnknownErrorLoop.
        /// </summary>
        private readonly BlockingCollection<UnknownStreamError> _unknownAudioErrors = new BlockingCollection<UnknownStreamError>();
        private readonly CancellationTokenSource _unknownErrorLoopCancellationTokenSource = new CancellationTokenSource();
        private readonly DelayedRecoveryManager _delayedRecoveryManager;
        private readonly IClock _clock;
        private static readonly TimeSpan RECOVERY_DELAY = TimeSpan.FromSeconds(1.0);
        private static readonly Duration MAX_UNKNOWN_ERROR_AGE = Duration.FromSeconds(30);
        /// <summary>
        /// Errors that mark a stream as no longer playing and start a recovery.
        /// </summary>
        private static readonly List<VxdError> STOPPED_PLAYING_ERRORS = new List<VxdError>()
        {
            VxdError.VXD_ERROR_EOF,
            VxdError.VXD_ERROR_INVALID_STREAM_INFO,
            VxdError.VXD_ERROR_NETWORK_ERROR,
            VxdError.VXD_ERROR_PLAY_STREAM_FAILED
        };

        private static readonly List<AudioEvent> IGNORE_ERROR_EVENTS = new List<AudioEvent>()
        {
            AudioEvent.AUDIO_EVENT_STREAM_START
        };
    }
}
