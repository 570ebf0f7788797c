using NodaTime;

using Dranetia.Phoenix.DataTypes.Extensions;
using Dranetia.Phoenix.DataTypes.Streaming;
using Dranetia.Phoenix.Interfaces.Streaming;

using Common;

namespace Dranetia.Phoenix.UI.Tucson.Extensions
{
    public static class TimeExtensions
    {
        #region Constants

        /// <summary>
        /// At speeds of 32x or more a wider window of 10 seconds is allowed, since position moves
        /// faster.
        /// </summary>
        private const int HIGH_SPEED_REPLAY_OFFSET_SECONDS = 10;
        private const int LOW_SPEED_REPLAY_OFFSET_SECONDS = 5;

        #endregion Constants

        /// <summary>
        /// Compare time against playback time using the default replay offset.
        /// </summary>
        /// <returns>True if time is within an acceptable range.</returns>
        /// <param name="time">The time to check</param>
        /// <param name="playParameter">The play parameter to retrieve the playback time and play speed from.</param>
        /// <param name="clock">Optional clock to use for the check. The system clock will be used if not supplied.</param>
        public static bool IsWithinAcceptableThreshold(this Instant time, PlayParameter playParameter, IClock clock = null)
        {
            // With no clock supplied the system clock is used, so tests can pass a fixed clock.
            var calcClock = clock ?? SystemClock.Instance;
            var playback = playParameter.GetCurrentPlaybackTime(calcClock);
            return time.IsWithinAcceptableThreshold(playback, playParameter.Speed);
        }

        /// <summary>
        /// Compare time against comparisonTime using the default replay offset.
        /// </summary>
        /// <returns>True if time is within an acceptable range.</returns>
        /// <param name="time">The time to check</param>
        /// <param name="comparisonTime">The time to compare against.</param>
        /// <param name="speed">The play speed used to select the replay offset.</param>
        public static bool IsWithinAcceptableThreshold(this Instant time, Instant comparisonTime, double speed)
        {
            var replayOffset = GetReplayOffset(speed);
            // The absolute difference makes the check symmetric, so being ahead or behind by the
            // same amount gives the same result.
            var result = System.Math.Abs((time - comparisonTime).Ticks);
            // The bound is inclusive: at 1x, a gap of exactly 5 seconds passes and 5.000001
            // seconds does not.
            return result <= replayOffset.Ticks;
        }

        /// <summary>
        /// Calculate offset to use for comparing time stamps.
        /// </summary>
        private static Duration GetReplayOffset(double speed)
        {
            // Reverse play uses the same offset as forward play, so -32 selects the 10 second
            // window just as 32 does.
            speed = System.Math.Abs(speed);
            var offsetSeconds = speed >= 32.0
                ? HIGH_SPEED_REPLAY_OFFSET_SECONDS
                : LOW_SPEED_REPLAY_OFFSET_SECONDS;
            return Duration.FromSeconds(offsetSeconds);
        }

        /// <summary>
        /// Convert play parameters to a tombstone play state.
        /// </summary>
        /// <param name="playParameter">The play parameter to convert.</param>
        /// <returns>A Tombstone Play State.</returns>
        public static PlayState ConvertToPlayState(this IPlayParameter playParameter)
        {
            // The play state takes milliseconds since the epoch, so anchor and start time are both
            // converted before building it.
            return new PlayState(playParameter.Anchor.ToMillisSinceEpoch(), playParameter.Initiated.ToMillisSinceEpoch(), playParameter.Speed);
        }
    }
}
