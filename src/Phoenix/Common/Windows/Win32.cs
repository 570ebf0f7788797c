using System;
using System.Runtime.InteropServices;

namespace Dranetia.Phoenix.Common.Windows
{
    /// <summary>
    /// Win32 device-context calls.
    /// </summary>
    public static class Win32
    {
        /// <summary>
        /// The device context of the window's client area; release it with ReleaseDC.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// Copies a width x height block from (sourceX, sourceY) of hdcSrc to (currentX, currentY)
        /// of hdc.
        /// </summary>
        [DllImport("gdi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool BitBlt(IntPtr hdc, int currentX, int currentY, int width, int height, IntPtr hdcSrc, int sourceX, int sourceY, TernaryRasterOperations dwRop);
    }
}
