using System.Linq;
using System.Windows;
using Dranetia.Phoenix.Common.Extensions;
using Dranetia.Phoenix.UI.Tucson.Controls;

namespace Dranetia.Phoenix.UI.Tucson.Extensions
{
    /// <summary>
    /// Extensions that act on the overlays hosted inside a window.
    /// </summary>
    public static class WindowExtensions
    {
        /// <summary>
        /// Triggers an update on all the overlays in the visual tree to ensure consistent display.
        /// </summary>
        /// <param name="parent">the parent window to search on.</param>
        public static void UpdateVideoPositions(this Window parent)
        {
            // The overlays are copied into a list first so the visual tree is only walked once
            // before any update runs.
            var overlays = parent.FindVisualChildren<OverlayPanel>().ToList();
            foreach (var overlayPanel in overlays)
            {
                overlayPanel.OnUpdateRequested(parent, UpdateRequestedEventArgs.UpdateAll);
            }
        }
    }
}
