using System;
using libTucson.Errors;
using libTucson.utils;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Stands in for the exporter where exporting is not available: it owns no handle, refuses
    /// new exports and ignores all events.
    /// </summary>
    public class NullExportDecoder : IExportTo
    {
        /// <inheritdoc />
        public ITimestampProvider TimestampProvider { get; } = new TimestampProvider();

        /// <inheritdoc />
        public uint Add(string inputFile, string outputFile, IReceiveExportMessages receiver)
        {
            throw new NotSupportedException("Exporting is not available with this decoder configuration.");
        }

        /// <inheritdoc />
        public void Delete(uint handle)
        {
        }

        /// <inheritdoc />
        public bool OwnsHandle(uint handle) => false;

        /// <inheritdoc />
        public void OnVideoEvent(VideoEvent eventType, uint handle)
        {
        }

        /// <inheritdoc />
        public void OnVxdError(string message, VxdError data, uint handle)
        {
        }

        /// <inheritdoc />
        public void OnVxdStreamError(uint handle, StreamError error)
        {
        }

        /// <inheritdoc />
        public void OnTimestamp(uint handle, long timeInMs)
        {
        }

        /// <inheritdoc />
        public void OnVxdFileIOError(uint handle, FileIOError error)
        {
        }

        /// <inheritdoc />
        public void Dispose()
        {
            TimestampProvider.Dispose();
        }
    }
}
