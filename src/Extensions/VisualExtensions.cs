using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

using Dranetia.Phoenix.Common.Logging;
using Dranetia.Phoenix.Common.PerMonitorDpi;

namespace Dranetia.Phoenix.UI.Tucson.Extensions
{
    /// <summary>
    /// Extensions on the visual class.
    /// </summary>
    public static class VisualExtensions
    {
        /// <summary>
        /// PointToScreen always returns values scaled to DPI, regardless of the PerMonitorV2 preference in the manifest, the value returned here is corrected non-scaled to represent the actual screen pixels.
        /// </summary>
        /// <remarks>GetTopLeft is required to run on the dispatcher thread because of internal dependencies on PresentationSource.
        /// <see cref="PresentationSource"/> </remarks>
        public static Point GetTopLeft(this Visual visual)
        {
            // Get the top left using PointToScreen, x and y will be scaled with DPI
            var top = visual.PointToScreen(new Point(0, 0));

            // PointToScreen is scaled to DPI, account for that by transforming the value down to a non-scaled point
            // Get the transform from device, this will be a matrix containing the scale factor for the DPI
            try
            {
                // FromVisual gives null for a visual not attached to a presentation source; the
                // exception that follows is logged, and the scaled point is returned unchanged.
                var t = PresentationSource.FromVisual(visual).CompositionTarget.TransformFromDevice;

                // Transform the scaled top left down to a non-scale point
                return t.Transform(top);
            }
            catch (Exception exception)
            {
                Log.DebugException(exception);
            }

            return top;
        }
        
        /// <summary>
        /// Return the DPI that the visual is being displayed at, using the PerMonitorV2 preference in the manifest if available to estimate Overlay specific DPI.
        /// </summary>
        public static double GetDpi(this Visual visual)
        {
            // Used as is when the visual has no presentation source, for example before it is
            // shown.
            var currentDpi = MonitorDpi.DefaultWindowsDpi; // The DPI for the prime monitor and the default for all apps before Windows 10.

            var sourceProvider = PresentationSource.FromVisual(visual);

            if (sourceProvider != null)
            {
                // Get the visual's display DPI
                currentDpi = sourceProvider.CompositionTarget.TransformToDevice.M11 * currentDpi;

                // Account for PerMonitorV2 DPI scale changes

                // PerMonitorV2 DPI scaling is monitor specific, we only have raw access to this value for Forms.
                // We can use the current monitor from the overlay window handle to fetch the correct scale ratio to use for WPF controls on the same monitor.
                var source = sourceProvider as HwndSource;

                // Only window-backed sources can give a monitor handle; for others the
                // composition-target value above is kept.
                if (source != null)
                {
                    // First - get the rendering Dpi of the visual - it might be that the content is rendered with a custom dpi (Eg. TerminalViewer rendering at x2)
                    var renderingDpi = MonitorDpi.GetWpfRenderingDpi(visual);

                    // Second - find the currentDpi for the window which is the native dpi for the monitor once PerMonitorV2 is accounted for (Overlays are rendered in their own, special, coordinate system
                    //          which has a DPI independent of the windows platform scale factor.) The actual specific value on the current monitor running at that scale factor.
                    var currentDpiForWindow = MonitorDpi.GetScaleRatioForWindow(source.Handle); // ScaleRatio is a proportion to MonitorDpi.DefaultWindowsDpi. Eg. with a 200% Dpi setting we expect a value of 2.0

                    // Third - Account for custom DPI in the rendering, eg. 100Dpi * 2.0 custom rendering * 1.5 -> 300.                 
                    currentDpi = renderingDpi * currentDpiForWindow; // This allows us to scale proportional to the unscaled value.
                }
            }

            return currentDpi;
        }
    }
}
