using System.Threading.Tasks;
using NodaTime;
using Dranetia.Phoenix.DataTypes.Streaming;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
    /// <summary>
    /// Playback control of one video.
    /// </summary>
    public interface IPlaybackController
    {
        PlayParameter LastRequestedPlayParameter { get; }

        Task Play(Instant time, double speed = 1, bool waitForOut = false);

        Task Play(PlayParameter param, bool waitForOut = false);

        Task GoLive();

        Task Pause(Instant time);

        /// <summary>
        /// Where playback is now, worked out from the last requested play parameter.
        /// </summary>
        Instant GetCurrentPlaybackTime();

        Task StepForward(Instant time);

        Task StepFrameForward();

        Task StepBackward(Instant time);

        Task SetLowLatencyMode(bool isLowLatency);

        Task Queue(PlayParameter param);

        Task EnterGap();

        Task ExitGap();
    }
}
