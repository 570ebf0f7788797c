/*
 * Serializable decoder exception that can record a decoder id in the inherited DecoderId property;
 * the parameterless constructor leaves it null.
 */
using System;

namespace Dranetia.Phoenix.UI.Tucson.Exceptions
{
    [Serializable]
    public class DecoderConnectionException : DecoderException
    {
        public DecoderConnectionException() {  }             

        public DecoderConnectionException(string message, string decoderId)
            : base(message)
        {
            DecoderId = decoderId;
        }

        public DecoderConnectionException(string message, Exception inner, string decoderId)
            : base(message, inner)
        {
          DecoderId = decoderId;
        }
    }
}
