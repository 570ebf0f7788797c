/*
 * Holds back stream error reports per video so that a failure clearing within a set delay is never
 * reported. StartReport marks the video as a potential failure, schedules a delayed callback and
 * keeps its cancellation handle keyed by video id. CancelReport, or the callback when it fires,
 * takes that entry out and disposes it. The callback sends the error only if the video is still
 * not playing and its receiver still accepts messages for that video.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public class DelayedErrorReporter
   {
      private readonly TimeSpan _reportDelay;
      private readonly IScheduler _scheduler;
      /// <summary>
      /// Pending report handles by video id; disposing a handle cancels its scheduled callback.
      /// </summary>
      private readonly ConcurrentDictionary<int, IDisposable> _errorDictionary;

      public DelayedErrorReporter(TimeSpan reportDelay, IScheduler scheduler)
      {
         _reportDelay = reportDelay;
         _scheduler   = scheduler;
         _errorDictionary = new ConcurrentDictionary<int, IDisposable>();
      }

      public void StartReport(VideoInfo info, BasicStreamErrorMessage errorMessage)
      {
         IDisposable delayedCancellation = SendDelayed(info, errorMessage);
         info.RecoveryData.StreamRecoveryState = StreamRecoveryState.PotentialFailureDetected;
         _errorDictionary.AddOrUpdate(
            info.VideoId,
            delayedCancellation,
            (videoId, oldDelayedCancellation) =>
            {
               oldDelayedCancellation.Dispose(); 
               return delayedCancellation;
            } );
      }

      public void CancelReport(VideoInfo info)
      {
         RemoveErrorReport(info);
      }

      private IDisposable SendDelayed(VideoInfo info, BasicStreamErrorMessage message)
      {
         return _scheduler.ScheduleAsync(
                     _reportDelay,
                     async (s, t) =>
         {

            RemoveErrorReport(info);
            if (t.IsCancellationRequested || info.IsPlaying)
            {
               return;
            }

            if (!info.MessageReceiver.IsValidMessageRecipient(info.VideoId))
            {
               return;
            }

            Log.Debug($"Network error report sent for video {info.VideoId}.");
            await info.MessageReceiver.OnError(message);
         } );
      }

      private void RemoveErrorReport(VideoInfo info)
      {
         if (_errorDictionary.TryRemove(info.VideoId, out var disposable))
         {
            disposable.Dispose();
         }
      }
   }
}
