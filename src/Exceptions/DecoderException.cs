/*
 * Abstract serializable base for the decoder exceptions, with a settable decoder id. Create maps a
 * library status to a concrete type: DISCONNECTED gives DecoderDisconnectedException, and any
 * other status, SUCCESS included, gives DecoderOperationException carrying the message.
 */
using System;

using libTucson.utils;

namespace Dranetia.Phoenix.UI.Tucson.Exceptions
{
    [Serializable]
    public abstract class DecoderException : Exception
    {
        public DecoderException()
        {
        }

        public DecoderException(string message)
            : base(message)
        {
        }

        public DecoderException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public string DecoderId { get; set; }
      
        public static DecoderException Create(Status status, string message)
        {
            return status == Status.DISCONNECTED ? (DecoderException)new DecoderDisconnectedException(message) : new DecoderOperationException(message);
        }
    }
}
