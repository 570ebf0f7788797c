/*
 * Base for playback controllers that keeps the clock and builds convenience calls on a set of
 * abstract operations. Play by time wraps its arguments in a PlayParameter stamped with the
 * current clock time and the playback operation. GoLive uses a live parameter with the configured
 * live buffer, and the current playback time is worked out from the last requested parameter and
 * the clock.
 */
using NodaTime;
using NodaTime.Extensions;
using Dranetia.Phoenix.DataTypes;
using Dranetia.Phoenix.DataTypes.Extensions;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.Interfaces.Streaming;
using Dranetia.Phoenix.UI.Tucson.Properties;
using System.Threading.Tasks;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public abstract class PlaybackController : IPlaybackController
   {
      private readonly IClock _clock;

      protected PlaybackController(IClock clock)
      {
         _clock = clock;
      }

      public virtual Task Play(Instant time, double speed = 1, bool waitForOut = false)
      {
         // PlayParameter takes speed before time, the reverse of this method's argument order.
         return Play(new PlayParameter( speed, time, _clock.Now, DecoderOperation.Playback, 1.0), waitForOut);
      }

      public Task GoLive()
      {
         return Play(PlayParameter.CreateLivePlayParameter(Settings.Default.LiveBuffer));
      }

      public abstract Task Play(PlayParameter param, bool waitForOut  = false );
      public abstract Task Pause(Instant time);
      public abstract PlayParameter LastRequestedPlayParameter { get; }

      public Instant GetCurrentPlaybackTime()
      {
         return LastRequestedPlayParameter.GetCurrentPlaybackTime(_clock);
      }

      protected IClock Clock => _clock;

      public abstract Task StepForward(Instant time);

      public abstract Task StepFrameForward();

      public abstract Task SetLowLatencyMode(bool isLowLatency);

      public abstract Task StepBackward(Instant time);

      public abstract Task Queue(PlayParameter param);

      public abstract Task EnterGap();

      public abstract Task ExitGap();
   }
}
