using System;

namespace Dranetia.Phoenix.UI.Tucson.Controls
{
    /// <summary>
    /// Data of <see cref="ILayer.IsDraggingChanged"/>.
    /// </summary>
    public class IsDraggingChangedEventArgs : EventArgs
    {
        public IsDraggingChangedEventArgs(bool isDragging)
        {
            IsDragging = isDragging;
        }

        /// <summary>
        /// True when the layer is now being dragged, false when the drag has ended.
        /// </summary>
        public bool IsDragging { get; }
    }
}
