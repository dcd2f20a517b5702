using System;
using System.Globalization;

namespace FenneMex.U
{
    /// <summary>
    /// JavaScript time is milliseconds since 1970-01-01 UTC; .NET ticks are 100 ns since year 1.
    /// </summary>
    public static class Time
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The time is taken as UTC whatever its Kind.
        /// </summary>
        public static long ToJavascript(DateTime utc) => ToJavascript(utc.Ticks);

        public static long ToJavascript(long ticksUtc) => (ticksUtc - Epoch.Ticks) / TimeSpan.TicksPerMillisecond;

        public static DateTime FromJavascript(long milliseconds) => Epoch.AddMilliseconds(milliseconds);

        /// <summary>
        /// Week of the year, weeks starting on Monday and the first week holding at least four days
        /// of the year.
        /// </summary>
        public static int CalenderWeek(DateTime dt)
            => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(dt, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
    }
}
