namespace Dranetia.Phoenix.Common.Collections
{
    /// <summary>
    /// An item that can take the place of an item still waiting in a SwappableQueue, e.g. a newer
    /// command that makes an older one for the same target needless.
    /// </summary>
    public interface ISwappable<in T>
    {
        /// <summary>
        /// True when this item can run in place of the pending one, which is then dropped and
        /// never taken from the queue.
        /// </summary>
        bool CanReplace(T pending);

        /// <summary>
        /// Called once this item has taken the pending one's place.
        /// </summary>
        void Replaced(T pending);
    }
}
