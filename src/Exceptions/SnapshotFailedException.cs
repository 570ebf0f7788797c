/*
 * Exception with the three usual constructors. It derives from Exception, not DecoderException, so
 * decoder-exception handlers don't catch it.
 */
using System;

namespace Dranetia.Phoenix.UI.Tucson.Exceptions
{
    public class SnapshotFailedException : Exception
    {
        public SnapshotFailedException()
        {
        }

        public SnapshotFailedException(string message)
            : base(message)
        {
        }

        public SnapshotFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
