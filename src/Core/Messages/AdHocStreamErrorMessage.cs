/*
 * A stream error message that always reports itself as not recoverable and may or may not know
 * whether the stream was live. The one-argument constructor leaves IsLive as None, the
 * two-argument one wraps the given flag, and ToString prints "Unset" when no flag was given.
 */
using Functional.Option;

using Dranetia.Phoenix.DataTypes.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core.Messages
{
    public class AdHocStreamErrorMessage : IStreamErrorMessage
    {
        public AdHocStreamErrorMessage(StreamError streamError)
            : this(streamError, Option<bool>.None)
        {
        }

        public AdHocStreamErrorMessage(StreamError streamError, bool isLive)
            : this(streamError, Option.Create(isLive))
        {
        }

        private AdHocStreamErrorMessage(StreamError streamError, Option<bool> isLive)
        {
            StreamError = streamError;
            IsLive = isLive;
        }

        public StreamError StreamError { get; }

        public Option<bool> IsLive { get; }

        public bool IsRecoverable => false;

        public override string ToString()
        {
            var isLiveValue = IsLive.HasValue ? IsLive.Value.ToString() : "Unset";

            // Example output: StreamError=<error> IsRecoverable=False IsLive=True.
            return nameof(StreamError) + "=" + StreamError +
                   " " + nameof(IsRecoverable) + "=" + IsRecoverable +
                   " IsLive=" + isLiveValue;
        }
    }
}
