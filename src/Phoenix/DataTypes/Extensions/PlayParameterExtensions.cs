using Dranetia.Phoenix.DataTypes.Streaming;
using NodaTime;

namespace Dranetia.Phoenix.DataTypes.Extensions
{
    public static class PlayParameterExtensions
    {
        /// <summary>
        /// A stream this close behind real time counts as close to live.
        /// </summary>
        private static readonly Duration CloseToLiveThreshold = Duration.FromSeconds(10);

        /// <summary>
        /// True for a parameter that follows the live edge (no anchor), whatever its speed.
        /// </summary>
        public static bool IsLive(this PlayParameter playParameter)
        {
            return playParameter.Anchor == Instant.MinValue;
        }

        /// <summary>
        /// True when the speed is 0, as after a pause or a frame step.
        /// </summary>
        public static bool IsPaused(this PlayParameter playParameter)
        {
            return playParameter.Speed == 0.0;
        }

        /// <summary>
        /// True for live, or for playback now showing a time less than 10 seconds behind the clock.
        /// </summary>
        public static bool IsCloseToLive(this PlayParameter playParameter, IClock clock)
        {
            return playParameter.IsLive() || clock.Now - playParameter.GetCurrentPlaybackTime(clock) < CloseToLiveThreshold;
        }
    }
}
