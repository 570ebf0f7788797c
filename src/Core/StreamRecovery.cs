using System;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.UI.Tucson.Core.Models;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// One recovery of a stopped audio stream: runs the recovery action after the stream's growing
    /// delay (RecoveryData: 500 ms for the first attempt, doubling up to 128 s).
    /// </summary>
    public class StreamRecovery
    {
        private readonly AudioModel _model;
        private readonly IScheduler _scheduler;
        private readonly Func<Task> _recover;

        public StreamRecovery(AudioModel model, IScheduler scheduler, Func<Task> recover)
        {
            _model = model ?? throw new ArgumentNullException(nameof(model));
            _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
            _recover = recover ?? throw new ArgumentNullException(nameof(recover));
        }

        /// <summary>
        /// Returns false when the stream is unrecoverable or already recovering; otherwise marks it
        /// Recovering and schedules the recovery action.
        /// </summary>
        public bool AttemptRecovery()
        {
            var data = _model.RecoveryData;
            if (data.StreamRecoveryState == StreamRecoveryState.Unrecoverable || data.StreamRecoveryState == StreamRecoveryState.Recovering)
            {
                return false;
            }

            data.StreamRecoveryState = StreamRecoveryState.Recovering;
            data.TryIncreaseRecoveryTime();
            _scheduler.Schedule(TimeSpan.FromMilliseconds(data.RecoveryTime), () => Recover().RunAsync());
            return true;
        }

        private async Task Recover()
        {
            // A delete during the delay makes the stream Unrecoverable; it is then left alone.
            if (_model.RecoveryData.StreamRecoveryState != StreamRecoveryState.Recovering)
            {
                return;
            }

            try
            {
                await _recover();
            }
            finally
            {
                // The next error may start another, longer attempt.
                if (_model.RecoveryData.StreamRecoveryState == StreamRecoveryState.Recovering)
                {
                    _model.RecoveryData.StreamRecoveryState = StreamRecoveryState.PotentialFailureDetected;
                }
            }
        }
    }
}
