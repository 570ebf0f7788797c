using System.Windows;

namespace Dranetia.Phoenix.Common.Components
{
    /// <summary>
    /// Graphics that are rasterized from a visual over a video.
    /// </summary>
    public interface IRasterizable
    {
        FrameworkElement Visual { get; }

        /// <summary>
        /// Screen bounds of what the visual draws.
        /// </summary>
        Rect GetBounds();

        /// <summary>
        /// Asks for the graphics to be rasterized again.
        /// </summary>
        void OnUpdateRequested(object sender);
    }
}
