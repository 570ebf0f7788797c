using System;
using System.IO;

namespace Dranetia.Phoenix.Common.Constants
{
    /// <summary>
    /// Folders shared by the product's parts.
    /// </summary>
    public static class CommonDirectories
    {
        /// <summary>
        /// The folder the running program was started from.
        /// </summary>
        public static string AppDirectory { get; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The product's folder in the machine-wide application data, e.g. C:\ProgramData\Dranetia\Phoenix.
        /// </summary>
        public static string CommonAppDataFolder { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dranetia", "Phoenix");
    }
}
