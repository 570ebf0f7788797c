/*
 * Reads a firmware file path into its file name, its extension and a version taken from the name.
 */
using System;
using System.IO;

namespace Dranetia.Phoenix.UI.Tucson.Core.Update
{
    internal class FirmwareInfo
    {
        public FirmwareInfo(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException();
            }

            FileInfo file = new FileInfo(filePath);

            if (file == null)
            {
                throw new ArgumentOutOfRangeException("filePath", "Could not find a file with the path.");
            }

            this.FileName = file.Name;
            this.Extension = file.Extension;
            // The last four characters are cut off before parsing, e.g. fw_2.1.0-12.tgz becomes
            // fw_2.1.0-12.
            this.Version = ParseVersion(file.Name.Remove(file.Name.Length - 4));
        }

        public string FileName { get; }

        public TombstoneVersion Version { get; }

        public string Extension { get; }

        private static TombstoneVersion ParseVersion(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // Splits on underscores, dropping empty pieces, and takes the second piece, so
            // fw_2.1.0-12 yields 2.1.0-12. A name with fewer than two pieces gets a null version,
            // and text that TombstoneVersion rejects throws ArgumentException.
            var splitVersion = fileName.Split(new char[]{ '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (splitVersion != null && splitVersion.Length < 2)
            {
                return null;
            }

            return new TombstoneVersion(splitVersion[1]);
        }
    }
}
