using NodaTime;

namespace Dranetia.Phoenix.DataTypes.Extensions
{
    public static class InstantExtensions
    {
        /// <summary>
        /// Whole milliseconds since the Unix epoch, rounded towards zero.
        /// </summary>
        public static long ToMillisSinceEpoch(this Instant instant)
        {
            return instant.Ticks / System.TimeSpan.TicksPerMillisecond;
        }
    }
}
