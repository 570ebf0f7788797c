/*
 * Serializable exception that DecoderException.Create returns for every status except
 * DISCONNECTED; it adds nothing beyond the usual constructors.
 */
using System;

namespace Dranetia.Phoenix.UI.Tucson.Exceptions
{
    [Serializable]
    public class DecoderOperationException : DecoderException
    {
        public DecoderOperationException()
        {
        }

        public DecoderOperationException(string message)
            : base(message)
        {
        }

        public DecoderOperationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
