/*
 * Maps status codes from the libTucson Status enum onto DecoderResponseStatus through a fixed
 * lookup table with one entry per known code, so callers work with the application's own response
 * type.
 */
using System;
using System.Collections.Generic;
using libTucson.utils;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public class TombstoneResponseTranslator
   {
      /// <summary>
      /// Any Status value not in the table throws ArgumentException with the value in its message;
      /// there is no default mapping.
      /// </summary>
      public DecoderResponseStatus Translate(Status tfwStatus)
      {
         DecoderResponseStatus status;
         if (!StatusReference.TryGetValue(tfwStatus, out status))
         {
            throw new ArgumentException($"Status value: {tfwStatus} could not be translated to DecoderResponseStatus");
         }
         return status;
      }

      /// <summary>
      /// Static and read-only, so one table is shared by every translator instance and is only read
      /// after initialization.
      /// </summary>
      private static readonly Dictionary<Status, DecoderResponseStatus> StatusReference =
         new Dictionary<Status, DecoderResponseStatus>()
         {
            {Status.STATUS_OK, DecoderResponseStatus.Ok},
            {Status.STATUS_NUL_PTR, DecoderResponseStatus.NullPointer},
            {Status.STATUS_INVALID_VALUE, DecoderResponseStatus.InvalidValue},
            {Status.STATUS_INSUF_MEM, DecoderResponseStatus.InsufficientMemory},
            {Status.STATUS_IN_USE, DecoderResponseStatus.InUse},
            {Status.STATUS_NOT_IN_USE, DecoderResponseStatus.NotInUse},
            {Status.STATUS_TCN_TIMEOUT, DecoderResponseStatus.TcnTimeOut},
            {Status.STATUS_IMPERMISSIBLE, DecoderResponseStatus.Impermissible},
            {Status.STATUS_SYSTEM_ERROR, DecoderResponseStatus.SystemError},
            {Status.STATUS_TCN_RESPONSE_ERROR, DecoderResponseStatus.TcnResponseError},
            {Status.STATUS_TCN_NO_SOCKET, DecoderResponseStatus.TcnNoSocket},
            {Status.STATUS_TCN_DISCONNECTED, DecoderResponseStatus.TcnDisconnected},
            {Status.STATUS_TCN_SEND_ERROR, DecoderResponseStatus.TcnSendError},
            {Status.STATUS_CMD_UNKNOWN, DecoderResponseStatus.CommandUnknown}
         };

   }
}
