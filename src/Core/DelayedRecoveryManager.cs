using System;
using System.Collections.Concurrent;
using System.Reactive.Concurrency;
using Dranetia.Phoenix.Interfaces.Log;
using Dranetia.Phoenix.UI.Tucson.Core.Models;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Holds back the recovery of an audio stream for a set delay, so that a burst of errors gives
    /// one recovery and a stream that plays again in time is not recovered. At most one pending
    /// recovery per stream: a new one replaces it and restarts the delay.
    /// </summary>
    public class DelayedRecoveryManager
    {
        private readonly TimeSpan _delay;
        private readonly IScheduler _scheduler;
        private readonly ILogger _logger;
        private readonly ConcurrentDictionary<int, IDisposable> _pending = new ConcurrentDictionary<int, IDisposable>();

        public DelayedRecoveryManager(TimeSpan delay, IScheduler scheduler, ILogger logger)
        {
            _delay = delay;
            _scheduler = scheduler;
            _logger = logger;
        }

        public void ScheduleRecovery(AudioModel model, StreamRecovery recovery)
        {
            var scheduled = _scheduler.Schedule(_delay, () =>
            {
                if (model.IsPlaying)
                {
                    _logger.Debug($"Audio {model} plays again; no recovery.");
                    return;
                }

                _logger.Debug($"Recovering audio {model}.");
                recovery.AttemptRecovery();
            });
            _pending.AddOrUpdate(model.Id, scheduled, (id, old) =>
            {
                old.Dispose();
                return scheduled;
            });
        }
    }
}
