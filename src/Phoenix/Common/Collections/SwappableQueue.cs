using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Dranetia.Phoenix.Common.Collections
{
    /// <summary>
    /// A first-in first-out queue of boxed items in which a new item that is ISwappable may take
    /// the place of the newest waiting one: it is put into that item's box, which is the last, so
    /// nothing runs ahead of a later item, and the waiting item is dropped.
    /// </summary>
    public class SwappableQueue<T> : ConcurrentQueue<StrongBox<T>>, IProducerConsumerCollection<StrongBox<T>>
    {
        private readonly object _takeLock = new object();
        private int _swapCounter;

        /// <summary>
        /// How many waiting items have been replaced so far.
        /// </summary>
        public int SwapCounter => _swapCounter;

        bool IProducerConsumerCollection<StrongBox<T>>.TryTake(out StrongBox<T> item)
        {
            lock (_takeLock)
            {
                return TryDequeue(out item);
            }
        }

        /// <summary>
        /// Puts the item into the newest waiting box when it can replace that box's item. False,
        /// with the queue unchanged, when it is not ISwappable or can't replace it.
        /// </summary>
        internal bool TrySwap(StrongBox<T> item)
        {
            if (!(item.Value is ISwappable<T> swappable))
            {
                return false;
            }

            // Taking waits while the boxes are searched, so a box that is found is still waiting
            // and its new item will be taken.
            lock (_takeLock)
            {
                var pending = this.LastOrDefault();
                if (pending == null || !swappable.CanReplace(pending.Value))
                {
                    return false;
                }

                swappable.Replaced(pending.Value);
                pending.Value = item.Value;
                Interlocked.Increment(ref _swapCounter);
                return true;
            }
        }
    }
}
