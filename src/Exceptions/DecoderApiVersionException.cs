/*
 * Decoder exception type with no message or data of its own.
 */
namespace Dranetia.Phoenix.UI.Tucson.Exceptions
{
    public class DecoderApiVersionException : DecoderException
    {
        public DecoderApiVersionException()
        {
        }
    }
}
