/*
 * Carries an error message and the identifier of the decoder it came from to event handlers; both
 * are fixed at construction.
 */
using System; 

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    public class DecoderErrorEventArgs : EventArgs 
    {
        public DecoderErrorEventArgs(string errorMessage, string decoderId)
        {
            ErrorMessage = errorMessage;
            DecoderId = decoderId;
        }

        public string ErrorMessage { get; private set; }

        public string DecoderId { get; private set; }
    }
}
