using Dranetia.Phoenix.DataTypes.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    /// <summary>
    /// An error of a stream, as reported to the stream's receiver.
    /// </summary>
    public interface IStreamErrorMessage
    {
        StreamError StreamError { get; }

        /// <summary>
        /// True if the stream may be recovered by restarting it.
        /// </summary>
        bool IsRecoverable { get; }
    }
}
