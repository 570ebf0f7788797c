// Stand-in for NodaTime 1.x (the time library): a length of time in ticks (100 ns).
namespace NodaTime
{
    /// <summary>
    /// A fixed length of elapsed time, in ticks.
    /// </summary>
    public struct Duration
    {
        public static readonly Duration Zero = new Duration(0);

        public Duration(long ticks)
        {
            Ticks = ticks;
        }

        public long Ticks { get; }

        public static Duration FromSeconds(long seconds)
        {
            return new Duration(seconds * System.TimeSpan.TicksPerSecond);
        }

        public static Duration operator /(Duration duration, long divisor) => new Duration(duration.Ticks / divisor);

        public static bool operator <(Duration left, Duration right) => left.Ticks < right.Ticks;

        public static bool operator >(Duration left, Duration right) => left.Ticks > right.Ticks;
    }
}
