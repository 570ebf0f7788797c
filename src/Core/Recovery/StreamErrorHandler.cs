/*
 * Schedules a delayed controller reset for a failed stream, using the stream's RecoveryData state
 * as a guard so that a call made while a recovery is pending is refused. AttemptRecovery marks the
 * stream Recovering, updates the delay and schedules Recover on the given scheduler. Recover
 * checks the state again and resets the controller. It then lowers the state to
 * PotentialFailureDetected, so a later error can start another attempt.
 */
using System;
using System.Reactive.Concurrency;
using System.Threading.Tasks;

using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.Common.Logging;

namespace Dranetia.Phoenix.UI.Tucson.Core.Recovery
{
    public class StreamErrorHandler
    {
        private readonly IHaveTucsonController _tucsonControllerProvider;
        private readonly IScheduler _scheduler;
        private readonly VideoInfo _videoInfo;

        public StreamErrorHandler(IHaveTucsonController tucsonControllerProvider, VideoInfo videoInfo, IScheduler scheduler)
        {
            if (tucsonControllerProvider == null)
            {
                throw new ArgumentNullException(nameof(tucsonControllerProvider));
            }

            if (videoInfo == null)
            {
                throw new ArgumentNullException(nameof(videoInfo));
            }

            if (scheduler == null)
            {
                throw new ArgumentNullException(nameof(scheduler));
            }

            _tucsonControllerProvider = tucsonControllerProvider;
            _videoInfo = videoInfo;
            _scheduler = scheduler;
        }

        public bool AttemptRecovery()
        {
            // Returns false without scheduling when the stream is unrecoverable or a recovery is
            // already pending; true means a recovery was scheduled.
            if (_videoInfo.RecoveryData.StreamRecoveryState == StreamRecoveryState.Unrecoverable)
            {
                Log.Debug("Video is not recoverable. " + Details);
                return false;
            }

            if (_videoInfo.RecoveryData.StreamRecoveryState == StreamRecoveryState.Recovering)
            {
                Log.Debug("Video is already in recovery " + Details);
                return false;
            }

            _videoInfo.RecoveryData.StreamRecoveryState = StreamRecoveryState.Recovering;
            // The delay is updated before it is read below, so even the first attempt waits the
            // updated RecoveryTime, in milliseconds.
            _videoInfo.RecoveryData.TryIncreaseRecoveryTime();

            _scheduler.Schedule(TimeSpan.FromMilliseconds(_videoInfo.RecoveryData.RecoveryTime), () => Recover().RunAsync());

            return true;
        }

        private async Task Recover()
        {
            // The state may have changed during the delay, so it is checked again; anything other
            // than Recovering cancels this run.
            if (_videoInfo.RecoveryData.StreamRecoveryState != StreamRecoveryState.Recovering)
            {
                Log.Info("Tried recovering a video not in recovery. " + Details);
                return;
            }

            if (_videoInfo.Deleting)
            {
                Log.Debug("Skipping recovery for video pending delete. " + Details);
                return;
            }

            Log.Info("Recovery play attempted. " + Details);

            try
            {
                var tucsonController = _tucsonControllerProvider.TucsonController;

                if (tucsonController != null)
                {
                    await tucsonController.Reset();
                }
                else
                {
                    Log.Warn("Could not attempt recovery. No TucsonController.");
                }
            }
            finally
            {
                // Runs whether or not Reset throws. The state is lowered only if no other code
                // changed it meanwhile, so an Unrecoverable state set during the reset is kept.
                if (_videoInfo.RecoveryData.StreamRecoveryState == StreamRecoveryState.Recovering)
                {
                    _videoInfo.RecoveryData.StreamRecoveryState = StreamRecoveryState.PotentialFailureDetected;
                }
            }
        }

        /// <summary>
        /// Shared log suffix with the video id, URI, recovery state, play parameter and delay.
        /// </summary>
        private string Details =>
            nameof(VideoInfo.VideoId) + "=" + _videoInfo.VideoId + " " +
            nameof(VideoInfo.Uri) + "=" + _videoInfo.Uri + " " +
            nameof(StreamRecoveryState) + "=" + _videoInfo.RecoveryData.StreamRecoveryState + " " +
            nameof(VideoInfo.RecoveryPlayParameter) + "=" + _videoInfo.RecoveryPlayParameter + " " +
            nameof(RecoveryData.RecoveryTime) + "=" + _videoInfo.RecoveryData.RecoveryTime;
    }
}
