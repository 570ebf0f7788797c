using System;
using System.Windows.Threading;

namespace Dranetia.Phoenix.Common.Threading
{
    public static class DispatchHelper
    {
        /// <summary>
        /// Runs the action now when called on the dispatcher's thread, otherwise on that thread,
        /// waiting for it to finish.
        /// </summary>
        public static void DispatchIfNeeded(Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
