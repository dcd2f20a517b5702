/*
 * Represents a UTC time as a 10-byte structure read and written in place in a byte array. The
 * structure holds the year, the day of year, seconds with a fraction, the hour and the minute. The
 * class converts it to and from DateTime and Unix timestamps. Copy and CopyFrom give an
 * independent 10-byte buffer, while CopyTo writes the bytes into another record.
 */
using System;
using FenneMex.U;

namespace FenneMex.S7K
{
    public class SonarTime
    {
        public const int SIZE = 10;

        internal readonly byte[] Buffer;
        internal readonly int Offset;
        public SonarTime(byte[] buffer, int offset)
        {
            Buffer = buffer;
            Offset = offset;
        }
        public UInt16 year { get { return BitConverter.ToUInt16(Buffer, Offset); } set { BitConverterEx.FromUInt16(Buffer, Offset, value); } }
        public UInt16 day { get { return BitConverter.ToUInt16(Buffer, Offset + 2); } set { BitConverterEx.FromUInt16(Buffer, Offset + 2, value); } }
        /// <summary>
        /// Seconds within the minute, including the fraction; for example, 12.345 for 12 s 345 ms.
        /// </summary>
        public Single seconds { get { return BitConverter.ToSingle(Buffer, Offset + 4); } set { BitConverterEx.FromFloat32(Buffer, Offset + 4, value); } }
        public byte hours { get { return Buffer[Offset + 8]; } set { Buffer[Offset + 8] = value; } }
        public byte minutes { get { return Buffer[Offset + 9]; } set { Buffer[Offset + 9] = value; } }
        public SonarTime Copy()
        {
            return CopyFrom(this.Buffer, this.Offset);
        }
        public static SonarTime CopyFrom(byte[] buffer, int offset)
        {
            var buf2 = new byte[SonarTime.SIZE];
            Array.Copy(buffer, offset, buf2, 0, SonarTime.SIZE);
            return new SonarTime(buf2, 0);
        }
        public void CopyTo(byte[] buffer, int offset) { Array.Copy(this.Buffer, this.Offset, buffer, offset, SIZE); }
        /// <summary>
        /// Builds a fresh standalone time on each access.
        /// </summary>
        public static SonarTime UtcNow { get { return fromUtc(System.DateTime.UtcNow); } }
        public static SonarTime fromUtc(DateTime utc)
        {
            return new SonarTime(new byte[SIZE], 0)
            {
                year = (ushort)utc.Year,
                day = (ushort)utc.DayOfYear,
                seconds = (float)(utc.Second + 0.001 * utc.Millisecond),
                hours = (byte)utc.Hour,
                minutes = (byte)utc.Minute
            };
        }
        /// <summary>
        /// Splits the value into whole seconds and a fraction. For example, 1.5 gives the epoch
        /// plus 1 s plus 0.5 s, which is 00:00:01.5 on 1 January 1970, day 1. Only milliseconds
        /// survive fromUtc.
        /// </summary>
        public static SonarTime fromTimestampUtc(double timestampUtc)
        {
            ulong unix_time_seconds = (ulong)timestampUtc;
            var timestamp = System.DateTimeOffset.FromUnixTimeSeconds((long)unix_time_seconds);
            var remainder = timestampUtc - unix_time_seconds;
            var time = timestamp.AddSeconds(remainder);
            return fromUtc(time.UtcDateTime);
        }
        public double toUnixTimestampUtc()
        {
            int sec = (int)this.seconds;
            var dt_year = new DateTime(this.year, 1, 1, this.hours, this.minutes, sec, DateTimeKind.Utc);
            var fraction = seconds - sec;
            // Returns the Unix seconds of the year's 1 January at the stored time, plus the
            // fraction and the days past day 1. The constant is the tick count of the Unix epoch.
            // For example, 1970, day 2, 00:00, 5.25 s gives 0 + 5 + 0.25 + 86400 = 86405.25.
            return (dt_year.Ticks - 621355968000000000) * 0.0000001 + fraction + (day - 1) * 86400;

        }
        public DateTime toDatetimeUtc()
        {
            int sec = (int)this.seconds;
            var dt_year = new DateTime(this.year, 1, 1, this.hours, this.minutes, sec, DateTimeKind.Utc);
            var fraction = seconds - sec;
            // Same composition as toUnixTimestampUtc, kept as a DateTime. The stored day is
            // 1-based, so day 1 adds nothing.
            return dt_year.AddSeconds(fraction + (day - 1) * 86400.0);
        }
    }

}
