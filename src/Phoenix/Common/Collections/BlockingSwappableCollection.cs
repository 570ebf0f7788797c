using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Dranetia.Phoenix.Common.Collections
{
    /// <summary>
    /// A blocking collection over a SwappableQueue: an added item that replaces a waiting one
    /// takes its place instead of joining the end.
    /// </summary>
    public class BlockingSwappableCollection<T> : BlockingCollection<StrongBox<T>>
    {
        private readonly SwappableQueue<T> _queue;

        public BlockingSwappableCollection(SwappableQueue<T> queue) : base(queue)
        {
            _queue = queue;
        }

        /// <summary>
        /// Throws InvalidOperationException once adding is completed.
        /// </summary>
        public new void Add(StrongBox<T> item)
        {
            if (IsAddingCompleted || !_queue.TrySwap(item))
            {
                base.Add(item);
            }
        }
    }
}
