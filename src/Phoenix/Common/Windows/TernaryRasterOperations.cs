namespace Dranetia.Phoenix.Common.Windows
{
    /// <summary>
    /// Win32 raster operation codes of BitBlt.
    /// </summary>
    public enum TernaryRasterOperations : uint
    {
        /// <summary>
        /// Copies the source rectangle directly to the destination.
        /// </summary>
        SRCCOPY = 0x00CC0020
    }
}
