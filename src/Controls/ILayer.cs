using System;
using System.Threading.Tasks;
using System.Windows;

namespace Dranetia.Phoenix.UI.Tucson.Controls
{
    /// <summary>
    /// A window of overlay graphics laid over a separate video (underlay) process window.
    /// </summary>
    public interface ILayer
    {
        /// <summary>
        /// The layer's own window; usually the layer itself.
        /// </summary>
        Window Window { get; }

        /// <summary>
        /// Completes with the window handle of the underlay process once that process has started.
        /// </summary>
        Task<IntPtr> UnderlayProcessStarted { get; }

        /// <summary>
        /// Raised when the layer starts or stops being dragged.
        /// </summary>
        event EventHandler<IsDraggingChangedEventArgs> IsDraggingChanged;
    }
}
