/*
 * Immutable record of a decoder error for a video handle, holding the VxdError, the handle, the
 * Instant it occurred and a message, all set once by the constructor.
 */
using libTucson.utils;
using NodaTime;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public class UnknownStreamError
   {
      public VxdError    Error        { get; }
      public uint        Handle       { get; }
      public Instant     TimeOccurred { get; }
      public string      Message      { get; }

      public UnknownStreamError( VxdError error, uint videoHandle, Instant timeOccurred, string message )
      {
         Error        = error;
         Handle       = videoHandle;
         TimeOccurred = timeOccurred;
         Message      = message;
      }
   }
}
