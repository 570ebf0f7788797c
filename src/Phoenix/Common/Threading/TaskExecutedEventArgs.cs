/*
 * Event data pairing a finished task, typed as its own Task subtype T, with how long it took to
 * run.
 */
using System;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.Common.Threading
{
    public class TaskExecutedEventArgs<T> : EventArgs where T : Task
    {
        public TaskExecutedEventArgs(T executedTask, TimeSpan duration)
        {
            ExecutedTask = executedTask;
            Duration = duration;
        }

        /// <summary>
        /// The task as passed in, so handlers can read its Status to tell completion, fault or
        /// cancellation.
        /// </summary>
        public T ExecutedTask { get; }

        /// <summary>
        /// How long the task took to run.
        /// </summary>
        public TimeSpan Duration { get; }
    }
}
