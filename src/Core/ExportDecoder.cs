/*
 * Runs continuous export jobs through a TombstoneInterface and routes each job's callbacks back to
 * whoever started it. Add asks the interface to start an export process, throws a
 * DecoderResponseException on a non-success status, and stores the returned process handle with
 * its receiver in a concurrent map. The event methods (file IO errors, video events, stream
 * errors, timestamps) arrive carrying a handle; each first checks OwnsHandle and drops any handle
 * not in the map, or any that arrives after disposal. Delete and Dispose send ExportDelete to the
 * interface and remove map entries.
 */
namespace Dranetia.Phoenix.UI.Tucson.Core
{
    using System;
    using System.Collections.Concurrent;
    using Common.Resources;
    using DataTypes.Streaming;
    using Extensions;
    using libTucson.Errors;
    using Dranetia.Phoenix.UI.Tucson.Exceptions;
    using TombstoneInterface = libTucson.TombstoneInterface;
    using StreamError = libTucson.Errors.StreamError;

    /// <summary>
    /// Exports continuous segments of video to local disk.
    /// </summary>
    /// <remarks>
    /// This isn't a decoder. This is implemented to be able to communicate with Tombstone
    /// about streaming without having to duplicate all the code that deals with TombstoneInterface.
    /// </remarks>
    public class ExportDecoder : IDisposable, IExportTo
    {
        private readonly TombstoneInterface _tombstoneInterface;
        /// <summary>
        /// Maps each export process handle to the receiver given in Add; only handles present here
        /// get their callbacks forwarded.
        /// </summary>
        private readonly ConcurrentDictionary<uint, IReceiveExportMessages> _handles = new ConcurrentDictionary<uint, IReceiveExportMessages>();
        private readonly TombstoneResponseTranslator _responseTranslator;
        /// <summary>
        /// Once set, Add throws and OwnsHandle returns false, which silences every callback method
        /// and turns Delete into a no-op.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportDecoder"/> class.
        /// </summary>
        /// <param name="tombstoneInterface">The tombstone interface.</param>
        public ExportDecoder(TombstoneInterface tombstoneInterface)
        {
            this._tombstoneInterface = tombstoneInterface ?? throw new ArgumentNullException(nameof(tombstoneInterface));
            this._responseTranslator = new TombstoneResponseTranslator();
            this.TimestampProvider = new TimestampProvider();
        }

        /// <inheritdoc />
        public ITimestampProvider TimestampProvider { get; }

        /// <inheritdoc />
        public uint Add(string inputFile, string outputFile, IReceiveExportMessages receiver)
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(ExportDecoder));
            }

            var response = this._tombstoneInterface.ExportAdd(inputFile, outputFile);
            // The status is checked before the handle is read, so a failed export start throws
            // here and leaves the map untouched.
            this.ThrowIfResponseIsNotSuccessful(response.Result);

            // If the handle is already a key, TryAdd returns false and the receiver registered
            // earlier stays in place.
            this._handles.TryAdd(response.NewProcessHandle.Value, receiver);

            return response.NewProcessHandle.Value;
        }

        /// <inheritdoc />
        public void Delete(uint handle)
        {
            // Unknown or already deleted handles return without touching the interface, so calling
            // Delete twice sends ExportDelete only once.
            if (!this.OwnsHandle(handle))
            {
                return;
            }

            // The interface is told first and the entry removed after, so callbacks for this
            // handle still reach the receiver until removal.
            this._tombstoneInterface.ExportDelete(handle);
            this._handles.TryRemove(handle, out _);
        }

        /// <inheritdoc />
        public bool OwnsHandle(uint handle)
        {
            return !this._disposed && this._handles.ContainsKey(handle);
        }

        /// <inheritdoc />
        public void OnVxdFileIOError(uint handle, FileIOError error)
        {
            // The second lookup also fails if another thread removed the entry after OwnsHandle
            // succeeded, so a receiver is only used when actually fetched.
            if (!this.OwnsHandle(handle) || !this._handles.TryGetValue(handle, out var receiver))
            {
                return;
            }

            receiver.OnError(translateError(error.ErrorCode));

            // Anything not listed, including plain write failures and unexpected codes, falls to
            // the generic write-error message.
            string translateError(libTucson.utils.FILEIO_ERROR_CODE errorCode)
            {
                switch (errorCode)
                {
                    case libTucson.utils.FILEIO_ERROR_CODE.FILEIO_ERROR_OPENFORWRITE:
                        return PhoenixStrings.FileIOErrorOpenForWrite;
                    case libTucson.utils.FILEIO_ERROR_CODE.FILEIO_ERROR_READ:
                        return PhoenixStrings.FileIOErrorRead;
                    case libTucson.utils.FILEIO_ERROR_CODE.FILEIO_ERROR_SEEK:
                        return PhoenixStrings.FileIOErrorSeek;
                    case libTucson.utils.FILEIO_ERROR_CODE.FILEIO_ERROR_NOT_ALLOWED:
                        return PhoenixStrings.FileIOErrorNotAllowed;
                    case libTucson.utils.FILEIO_ERROR_CODE.FILEIO_ERROR_NOSPACE:
                        return PhoenixStrings.FileIOErrorNoSpace;
                    default:
                        return PhoenixStrings.FileIOErrorWrite;
                }
            }
        }

        /// <inheritdoc />
        public void OnVideoEvent(libTucson.utils.VideoEvent eventType, uint handle)
        {
            if (!this.OwnsHandle(handle) || !this._handles.TryGetValue(handle, out var receiver))
            {
                return;
            }

            // Only Out and EndOfStream are forwarded; any other event type is ignored.
            switch (eventType)
            {
                case libTucson.utils.VideoEvent.Out:
                    receiver.OnOut();
                    break;
                case libTucson.utils.VideoEvent.EndOfStream:
                    receiver.OnEndOfStream();
                    break;
            }
        }

        /// <inheritdoc />
        public void OnTimestamp(uint handle, long timeInMs)
        {
            if (!this.OwnsHandle(handle))
            {
                return;
            }

            // The uint handle is cast to int unchecked, so a handle of 4294967295 would be pushed
            // as -1.
            this.TimestampProvider.Push(new StreamTime((int)handle, timeInMs));
        }

        private void ThrowIfResponseIsNotSuccessful(libTucson.utils.Status result)
        {
            if (!result.IsSuccess())
            {
                throw new DecoderResponseException(this._responseTranslator.Translate(result));
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Keys on a ConcurrentDictionary is a snapshot, so Delete can remove entries while
            // this loop runs.
            foreach (var handle in this._handles.Keys)
            {
                this.Delete(handle);
            }

            // The flag must be set only after the loop, because OwnsHandle returns false once it
            // is set and Delete would then skip every ExportDelete.
            this._disposed = true;
            this.TimestampProvider.Dispose();
        }

        /// <inheritdoc />
        public void OnVxdError(string message, libTucson.utils.VxdError data, uint handle)
        {
            // The message and error data are not passed on; the receiver gets only a fixed
            // unknown-error text.
            this.SendErrorToReceiver(handle, PhoenixStrings.UnknownError);
        }

        /// <inheritdoc />
        public void OnVxdStreamError(uint handle, StreamError error)
        {
            this.SendErrorToReceiver(handle, PhoenixStrings.BadStreamDataErrorMessage);
        }

        /// <summary>
        /// Shared by the VXD and stream error callbacks; drops the message when the handle is not
        /// owned or no longer in the map.
        /// </summary>
        private void SendErrorToReceiver(uint handle, string userFriendlyErrorMessage)
        {
            if (!this.OwnsHandle(handle) || !this._handles.TryGetValue(handle, out var receiver))
            {
                return;
            }

            receiver.OnError(userFriendlyErrorMessage);
        }
    }
}
