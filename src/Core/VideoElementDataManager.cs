/*
 * Pairs outgoing requests with their responses by request id. WaitForResponse registers a pending
 * completion source and returns its task. Raw response bytes are parsed and complete the matching
 * entry, while OnTimeout cancels it. Either path removes the entry, so whichever comes second
 * finds nothing and only logs a warning.
 */
using libTucson.Iptz;
using Dranetia.Phoenix.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public class VideoElementDataManager
   {
      public VideoElementDataManager()
      {
         _pendingRequests = new ConcurrentDictionary<string, VideoElementDataRequest>();
      }

      public Task<Response> WaitForResponse(string requestId)
      {
         var tcs = new VideoElementDataRequest();
         // A duplicate id is not registered; the returned task then belongs to no entry and is
         // never completed by this class.
         if (!_pendingRequests.TryAdd(requestId, tcs))
         {
            Log.WarnFormat1("Could not wait for response from request {0}.", requestId);
         }
         return tcs.Task;
      }

      public void OnReceivedResponse(byte[] responseBytes)
      {
         // Parse failures are logged and swallowed, so the request they answered stays pending
         // until its timeout.
         try
         {
            OnReceivedResponse(Response.ParseFrom(responseBytes));
         }
         catch (Exception e)
         {
            Log.Error("Failed to deserialize response.", e);
         }
      }

      public void OnTimeout(string requestId)
      {
         if (!_pendingRequests.TryRemove(requestId, out VideoElementDataRequest tcs))
         {
            Log.WarnFormat1("Could not find matching request {0} to set as timed out..", requestId);
            return;
         }
         tcs.SetCanceled();
      }

      private void OnReceivedResponse(Response response)
      {
         if (!_pendingRequests.TryRemove(response.Id, out VideoElementDataRequest tcs))
         {
            Log.WarnFormat1("Could not find matching request {0}. It may have timed out waiting for a response.",
                            response.Id);
            return;
         }
         tcs.TrySetResult(response);
      }

      private readonly ConcurrentDictionary<string, VideoElementDataRequest> _pendingRequests;
   }

   /// <summary>
   /// Completion source that also measures its own age with a Stopwatch started on creation.
   /// </summary>
   public class VideoElementDataRequest : TaskCompletionSource<Response>
   {
      public VideoElementDataRequest() : base()
      {
         _ageCounter = new Stopwatch();
         _ageCounter.Start();
      }

      public TimeSpan Age
      {
         get { return _ageCounter.Elapsed; }
      }

      private readonly Stopwatch _ageCounter;
   }
}
