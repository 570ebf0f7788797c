using System;
using libTucson.Errors;
using libTucson.utils;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Exports recorded video to files and receives the decoder's events for the exports it runs.
    /// </summary>
    public interface IExportTo : IDisposable
    {
        /// <summary>
        /// Publishes the export position of each running export (StreamTime.VideoId is the export handle).
        /// </summary>
        ITimestampProvider TimestampProvider { get; }

        /// <summary>
        /// Starts exporting inputFile to outputFile; the receiver gets the export's events.
        /// </summary>
        /// <returns>The handle of the export.</returns>
        uint Add(string inputFile, string outputFile, IReceiveExportMessages receiver);

        void Delete(uint handle);

        /// <summary>
        /// True if the handle is one of this exporter's exports.
        /// </summary>
        bool OwnsHandle(uint handle);

        void OnVideoEvent(VideoEvent eventType, uint handle);

        void OnVxdError(string message, VxdError data, uint handle);

        void OnVxdStreamError(uint handle, StreamError error);

        void OnTimestamp(uint handle, long timeInMs);

        void OnVxdFileIOError(uint handle, FileIOError error);
    }
}
