using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Dranetia.Phoenix.Common.PerMonitorDpi
{
    /// <summary>
    /// DPI of WPF visuals and of windows on their monitors.
    /// </summary>
    public static class MonitorDpi
    {
        /// <summary>
        /// The DPI of a monitor at 100% scale.
        /// </summary>
        public const double DefaultWindowsDpi = 96.0;

        /// <summary>
        /// The DPI that WPF renders the visual at; the default when it is not shown.
        /// </summary>
        public static double GetWpfRenderingDpi(Visual visual)
        {
            var target = PresentationSource.FromVisual(visual)?.CompositionTarget;
            return target == null ? DefaultWindowsDpi : target.TransformToDevice.M11 * DefaultWindowsDpi;
        }

        /// <summary>
        /// The window's DPI as a ratio of <see cref="DefaultWindowsDpi"/>, e.g. 2.0 at 200%; 1.0 for
        /// an invalid handle.
        /// </summary>
        public static double GetScaleRatioForWindow(IntPtr windowHandle)
        {
            uint dpi = GetDpiForWindow(windowHandle);
            return dpi == 0 ? 1.0 : dpi / DefaultWindowsDpi;
        }

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);
    }
}
