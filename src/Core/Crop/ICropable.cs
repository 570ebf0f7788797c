using System;
using System.Windows;

namespace Dranetia.Phoenix.UI.Tucson.Core.Crop
{
    /// <summary>
    /// An element that shows only a cropped part of its video.
    /// </summary>
    public interface ICropable
    {
        /// <summary>
        /// The shown part of the video.
        /// </summary>
        Rect CropBounds { get; set; }

        /// <summary>
        /// Raised when the crop bounds change.
        /// </summary>
        event EventHandler CropDataChanged;
    }
}
