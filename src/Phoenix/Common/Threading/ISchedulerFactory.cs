using System.Reactive.Concurrency;

namespace Dranetia.Phoenix.Common.Threading
{
    public interface ISchedulerFactory
    {
        /// <summary>
        /// A scheduler that runs its work on new threads carrying the given name.
        /// </summary>
        IScheduler GetNewThreadScheduler(string name);
    }
}
