// Stand-in for NodaTime 1.x (the time library): the clock that reads the system time.
using System;

namespace NodaTime
{
    /// <summary>
    /// The clock of this machine, read in UTC.
    /// </summary>
    public sealed class SystemClock : IClock
    {
        public static readonly SystemClock Instance = new SystemClock();

        private SystemClock()
        {
        }

        public Instant Now => new Instant(DateTime.UtcNow.Ticks - Instant.UnixEpochTicks);
    }
}
