using System.Windows;

namespace Dranetia.Phoenix.UI.Tucson.Controls
{
    /// <summary>
    /// The control that displays a video: its size in device-independent units and its changes.
    /// </summary>
    public interface IImageable
    {
        double ActualWidth { get; }

        double ActualHeight { get; }

        event SizeChangedEventHandler SizeChanged;
    }
}
