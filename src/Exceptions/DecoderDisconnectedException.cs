/*
 * Exception returned by DecoderException.Create when the status is DISCONNECTED; its constructors
 * only forward message and inner exception.
 */
using System;

namespace Dranetia.Phoenix.UI.Tucson.Exceptions
{
    public class DecoderDisconnectedException : DecoderException
    {
        public DecoderDisconnectedException()
        {
        }

        public DecoderDisconnectedException(string message)
            : base(message)
        {
        }

        public DecoderDisconnectedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
