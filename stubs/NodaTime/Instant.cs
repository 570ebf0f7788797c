// Stand-in for NodaTime 1.x (the time library): a point in time as ticks (100 ns) since the Unix
// epoch, as in NodaTime 1.x.
using System;
using System.Globalization;

namespace NodaTime
{
    /// <summary>
    /// A point on the global time line, in ticks since 1970-01-01T00:00:00Z.
    /// </summary>
    public struct Instant
    {
        internal const long UnixEpochTicks = 621355968000000000L;
        private const long TicksPerMillisecond = TimeSpan.TicksPerMillisecond;

        public static readonly Instant MinValue = new Instant(long.MinValue);

        public Instant(long ticks)
        {
            Ticks = ticks;
        }

        public long Ticks { get; }

        public static Instant FromMillisecondsSinceUnixEpoch(long milliseconds)
        {
            return new Instant(milliseconds * TicksPerMillisecond);
        }

        public static Duration operator -(Instant left, Instant right) => new Duration(left.Ticks - right.Ticks);

        public static Instant operator +(Instant instant, Duration duration) => new Instant(instant.Ticks + duration.Ticks);

        public static bool operator ==(Instant left, Instant right) => left.Ticks == right.Ticks;

        public static bool operator !=(Instant left, Instant right) => left.Ticks != right.Ticks;

        public override bool Equals(object obj) => obj is Instant other && other.Ticks == Ticks;

        public override int GetHashCode() => Ticks.GetHashCode();

        /// <summary>
        /// ISO form in UTC, e.g. 2020-05-01T12:00:00.250Z; an instant outside the calendar range
        /// (such as MinValue) prints as its tick count.
        /// </summary>
        public override string ToString()
        {
            if (Ticks < -UnixEpochTicks || Ticks > DateTime.MaxValue.Ticks - UnixEpochTicks)
            {
                return Ticks.ToString(CultureInfo.InvariantCulture);
            }

            return new DateTime(Ticks + UnixEpochTicks, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }
}
