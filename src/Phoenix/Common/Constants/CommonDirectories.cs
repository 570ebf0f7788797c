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
        /// The product's folder in the machine-wide application data, e.g. C:\ProgramData\Dranetia\Phoenix; when this
        /// user can't write there (Mono maps it to /usr/share), the same folder in the user's application data.
        /// </summary>
        public static string CommonAppDataFolder => CommonAppData.Value;

        private static readonly Lazy<string> CommonAppData = new Lazy<string>(() =>
        {
            var machineWide = AppDataFolder(Environment.SpecialFolder.CommonApplicationData);
            return IsWritable(machineWide) ? machineWide : AppDataFolder(Environment.SpecialFolder.LocalApplicationData);
        });

        private static string AppDataFolder(Environment.SpecialFolder folder) =>
            Path.Combine(Environment.GetFolderPath(folder), "Dranetia", "Phoenix");

        private static bool IsWritable(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                using (File.Create(Path.Combine(folder, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                    return true;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
