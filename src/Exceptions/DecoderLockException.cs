/*
 * Serializable decoder exception with the three usual constructors and no extra data; catching
 * DecoderException also catches it.
 */
using System;

namespace Dranetia.Phoenix.UI.Tucson.Exceptions
{
    [Serializable]
    public class DecoderLockException : DecoderException
    {
        public DecoderLockException()
        {
        }

        public DecoderLockException(string message)
            : base(message)
        {
        }

        public DecoderLockException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
