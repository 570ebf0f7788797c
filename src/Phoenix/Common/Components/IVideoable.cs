using System.Windows;

namespace Dranetia.Phoenix.Common.Components
{
    /// <summary>
    /// The screen area where a video is shown.
    /// </summary>
    public interface IVideoable
    {
        event SizeChangedEventHandler SizeChanged;

        /// <summary>
        /// Screen bounds of the video area.
        /// </summary>
        Rect GetBounds();

        /// <summary>
        /// Asks for the video to be placed again.
        /// </summary>
        void OnUpdateRequested(object sender);
    }
}
