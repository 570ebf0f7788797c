using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.Common.Threading
{
    /// <summary>
    /// Runs the added tasks one at a time, in order, on a thread of its own that Start begins.
    /// Dispose stops taking new tasks; the thread still runs the ones already added, then ends.
    /// </summary>
    public sealed class TaskLoop<T> : ITaskLoop<T>, IDisposable where T : Task
    {
        private readonly BlockingCollection<T> _pending = new BlockingCollection<T>();

        public event EventHandler<TaskExecutedEventArgs<T>> TaskExecuted;

        public void Start()
        {
            new Thread(Run) { Name = "TaskLoop", IsBackground = true }.Start();
        }

        /// <summary>
        /// The task itself is returned. Throws InvalidOperationException after Dispose.
        /// </summary>
        public Task AddTask(T task)
        {
            _pending.Add(task);
            return task;
        }

        public void Dispose()
        {
            _pending.CompleteAdding();
        }

        private void Run()
        {
            foreach (var task in _pending.GetConsumingEnumerable())
            {
                var timer = Stopwatch.StartNew();
                try
                {
                    // A failing action leaves the task faulted; it does not throw here.
                    task.RunSynchronously();
                }
                catch (InvalidOperationException)
                {
                    // The task was cancelled (or started elsewhere) before its turn came.
                }

                TaskExecuted?.Invoke(this, new TaskExecutedEventArgs<T>(task, timer.Elapsed));
            }
        }
    }
}
