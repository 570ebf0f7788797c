/*
 * Carries the decoder's response status. It derives from Exception directly, so handlers for
 * DecoderException miss it. ToString puts the status line before the base text.
 */
using System;

using Dranetia.Phoenix.UI.Tucson.Core;

namespace Dranetia.Phoenix.UI.Tucson.Exceptions
{
    public class DecoderResponseException : Exception
    {
        public DecoderResponseException(DecoderResponseStatus responseStatus)
        {
            ResponseStatus = responseStatus;
        }

        public DecoderResponseStatus ResponseStatus { get; internal set; }

        public override string ToString()
        {
            return $"Response = {ResponseStatus};\n{base.ToString()}";
        }
    }
}
