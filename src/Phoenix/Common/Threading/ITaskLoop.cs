using System;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.Common.Threading
{
    /// <summary>
    /// Runs queued tasks one at a time, in the order they were added.
    /// </summary>
    public interface ITaskLoop<T> where T : Task
    {
        /// <summary>
        /// Raised on the loop's thread after each task has run.
        /// </summary>
        event EventHandler<TaskExecutedEventArgs<T>> TaskExecuted;

        void Start();

        /// <summary>
        /// Queues the task; the returned task completes (or fails) when it has run.
        /// </summary>
        Task AddTask(T task);
    }
}
