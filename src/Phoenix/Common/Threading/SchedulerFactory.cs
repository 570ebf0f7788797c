using System.Reactive.Concurrency;
using System.Threading;

namespace Dranetia.Phoenix.Common.Threading
{
    public class SchedulerFactory : ISchedulerFactory
    {
        /// <summary>
        /// Its threads are background threads, so they don't keep the process alive.
        /// </summary>
        public IScheduler GetNewThreadScheduler(string name)
        {
            return new NewThreadScheduler(start => new Thread(start) { Name = name, IsBackground = true });
        }
    }
}
