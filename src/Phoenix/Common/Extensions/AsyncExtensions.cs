using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Dranetia.Phoenix.Common.Logging;
using Functional.Option;

namespace Dranetia.Phoenix.Common.Extensions
{
    /// <summary>
    /// Extensions on tasks: fire and forget, time limits, and required results.
    /// </summary>
    public static class AsyncExtensions
    {
        /// <summary>
        /// Lets the task run on without waiting for it; a failure is written to the log, with the
        /// place RunAsync was called from, instead of being lost.
        /// </summary>
        public static void RunAsync(this Task task, [CallerFilePath] string callerPath = "",
            [CallerMemberName] string callerMember = "", [CallerLineNumber] int callerLine = 0)
        {
            task.ContinueWith(t => Log.Error("A task that was not waited for failed.", t.Exception.GetBaseException(), callerPath, callerMember, callerLine),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Completes as the task does, or throws TimeoutException when the task is still running
        /// after the timeout. The task itself is not stopped.
        /// </summary>
        public static async Task TimeoutAfter(this Task task, TimeSpan timeout)
        {
            using (var delayCancellation = new CancellationTokenSource())
            {
                if (await Task.WhenAny(task, Task.Delay(timeout, delayCancellation.Token)) != task)
                {
                    throw new TimeoutException($"The operation did not complete within {timeout}.");
                }

                delayCancellation.Cancel();
            }

            await task;
        }

        /// <inheritdoc cref="TimeoutAfter(Task, TimeSpan)"/>
        public static async Task<T> TimeoutAfter<T>(this Task<T> task, TimeSpan timeout)
        {
            await ((Task)task).TimeoutAfter(timeout);
            return await task;
        }

        /// <summary>
        /// The value of the option the task gives, or a TException (made with a message) when the
        /// option is empty.
        /// </summary>
        public static async Task<T> RequireOrFail<T, TException>(this Task<Option<T>> task) where TException : Exception
        {
            var option = await task;
            if (!option.HasValue)
            {
                throw (TException)Activator.CreateInstance(typeof(TException), $"No {typeof(T).Name} value was returned.");
            }

            return option.Value;
        }
    }
}
