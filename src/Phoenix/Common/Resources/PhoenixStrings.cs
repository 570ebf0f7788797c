using System.Resources;

namespace Dranetia.Phoenix.Common.Resources
{
    /// <summary>
    /// The user-facing texts, read from PhoenixStrings.resx in the current UI culture.
    /// </summary>
    public static class PhoenixStrings
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager(typeof(PhoenixStrings).FullName, typeof(PhoenixStrings).Assembly);

        /// <summary>
        /// The export stopped because the video stream contained data that could not be read.
        /// </summary>
        public static string BadStreamDataErrorMessage => ResourceManager.GetString(nameof(BadStreamDataErrorMessage));

        /// <summary>
        /// The export stopped because there is not enough free space on the destination drive.
        /// </summary>
        public static string FileIOErrorNoSpace => ResourceManager.GetString(nameof(FileIOErrorNoSpace));

        /// <summary>
        /// The export stopped because access to the export file was denied.
        /// </summary>
        public static string FileIOErrorNotAllowed => ResourceManager.GetString(nameof(FileIOErrorNotAllowed));

        /// <summary>
        /// The export file could not be opened for writing.
        /// </summary>
        public static string FileIOErrorOpenForWrite => ResourceManager.GetString(nameof(FileIOErrorOpenForWrite));

        /// <summary>
        /// The export stopped because the export file could not be read.
        /// </summary>
        public static string FileIOErrorRead => ResourceManager.GetString(nameof(FileIOErrorRead));

        /// <summary>
        /// The export stopped because a position in the export file could not be reached.
        /// </summary>
        public static string FileIOErrorSeek => ResourceManager.GetString(nameof(FileIOErrorSeek));

        /// <summary>
        /// The export stopped because the export file could not be written.
        /// </summary>
        public static string FileIOErrorWrite => ResourceManager.GetString(nameof(FileIOErrorWrite));

        /// <summary>
        /// An unknown error occurred.
        /// </summary>
        public static string UnknownError => ResourceManager.GetString(nameof(UnknownError));
    }
}
