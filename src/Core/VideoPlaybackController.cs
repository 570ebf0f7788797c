/*
 * Concrete playback controller that forwards every abstract playback operation, and the last
 * requested play parameter, straight to an injected IVideoHandler without adding logic. The
 * time-based Play and GoLive inherited from PlaybackController end up in the Play override here,
 * so they reach the handler too.
 */
using NodaTime;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.UI.Tucson.Transport;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public class VideoPlaybackController : PlaybackController
   {
      public VideoPlaybackController( IVideoHandler videoHandler, IClock clock ) : base( clock )
      {
         _videoHandler = videoHandler;
      }

      /// <summary>
      /// Reads through to the handler on each access, so GetCurrentPlaybackTime in the base follows
      /// whatever the handler last recorded.
      /// </summary>
      public override PlayParameter LastRequestedPlayParameter => _videoHandler.LastRequestedPlayParameter;

      /// <summary>
      /// The wait flag is passed through unchanged; its default of false matches the base
      /// declaration.
      /// </summary>
      public override Task Play( PlayParameter param, bool waitForVideoOut = false )
      {
         return _videoHandler.Play( param, waitForVideoOut );
      }

      public override Task SetLowLatencyMode(bool isLowLatency )
      {
         return _videoHandler.SetLowLatencyMode( isLowLatency );
      }

      public override Task Pause(Instant time)
      {
         return _videoHandler.Pause(time);
      }

      public override Task StepForward(Instant time)
      {
         return _videoHandler.StepForward(time);
      }

      public override Task StepFrameForward()
      {
         return _videoHandler.StepFrameForward();
      }

      public override Task StepBackward(Instant time)
      {
         return _videoHandler.StepBackward(time);
      }

      public override Task Queue(PlayParameter param)
      {
         return _videoHandler.Queue(param);
      }

      public override Task EnterGap()
      {
         return _videoHandler.EnterGap();
      }

      public override Task ExitGap()
      {
         return _videoHandler.ExitGap();
      }

      private readonly IVideoHandler _videoHandler;
   }
}
