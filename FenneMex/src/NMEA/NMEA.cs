/*
 * Helpers for NMEA 0183 text: checksum checking and appending, sentence name tests, and parsing
 * and formatting of times and coordinates. Builder keeps the checksum running while a sentence is
 * appended piece by piece. The checksum is the XOR of every character after the leading start
 * character up to the asterisk, written as two uppercase hex digits. IsChecksumOk, AppendChecksum
 * and Builder all compute it that way.
 */
using System;
using System.Globalization;
using System.Windows;

namespace FenneMex.NMEA
{
    public static class NMEA
    {
        public static bool IsChecksumOk(string s)
        {
            // The line must end with '*' and exactly two hex digits; a trailing line break or
            // space makes the check fail.
            int checksumPos = s.Length - 3;
            Byte checksum = 0;
            if (s.Length <= 3 || s[checksumPos] != '*' || !Byte.TryParse(s.Substring(checksumPos + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out checksum))
            {
                return false;
            }
            Byte b = 0;
            for (int i = 1; i < checksumPos; ++i)
            {
                b ^= (Byte)(s[i]);
            }
            return b == checksum;
        }

        /// <summary>
        /// Expects a line with a start character and no '*' yet; every character from index 1 is
        /// folded in.
        /// </summary>
        public static string AppendChecksum(string line)
        {
            Byte b = 0;
            for (int i= 1; i < line.Length; ++i)
            {
                b ^= (Byte)(line[i]);
            }
            return FormattableString.Invariant($"{line}*{b:X2}");
        }

        public static readonly char[] Separators = new char[] {',','*'};

        /// <summary>
        /// Tests whether a line contains the SENTACE (3-character name of a sentence) following the $ at the start of the line.
        /// </summary>
        /// <param name="line"></param>
        /// <param name="sentence"></param>
        /// <returns></returns>
        public static bool IsSentence(string line, string sentence)
        {
            // Index 3 onward holds the sentence name, after '$' and a two-letter talker ID, so
            // "$GPGGA,..." matches "GGA"; a short line returns false before the sentence argument
            // is checked.
            if (line.Length < 6) return false;
            if (line[0] != '$') return false;
            if (sentence.Length != 3) throw new ArgumentException("Length must be 3","sentence");
            for (int i=0;i<sentence.Length;++i)
            {
                // skip first three: $SENTENCEds...
                if (line[i+3] != sentence[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Parse time in hours/miniutes/seconddS.millisS format
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static TimeSpan ParseTime(string time)
        {
            // "191957.000" gives 19*3600 + 19*60 + 57 = 69597 seconds; the fraction text keeps its
            // dot, so ".000" parses as 0.
            var hrs = ParseInt(time.Substring(0, 2));
            var min = ParseInt(time.Substring(2, 2));
            var sec = ParseInt(time.Substring(4, 2));
            double fraction = 0;
            if (time.Length > 6)
            {
                fraction = ParseDouble(time.Substring(6));
            }
            return TimeSpan.FromSeconds((hrs * 3600) + (min * 60) + (sec) + fraction);
        }

        public static double ParseCoordinate(string stringDegrees, string quadrant)
        {
            int numDegrees;
            double numMinutes;
            double decimalDegrees;

            double degreesAndMinutes = Double.Parse(stringDegrees, CultureInfo.InvariantCulture);
            // The cast applies before the division: "4521.47" gives 45 degrees and 21 + 0.47 =
            // 21.47 minutes, so 45.35783. Only an uppercase S or W negates; any other letter or a
            // blank is positive.
            numDegrees = (int)degreesAndMinutes / 100;

            numMinutes = ((int)degreesAndMinutes % 100) + (degreesAndMinutes - (int)degreesAndMinutes);
            decimalDegrees = numDegrees + (numMinutes * (1d / 60d));
            if (quadrant == "S" || quadrant == "W")
            {
                return -decimalDegrees;
            }

            return decimalDegrees;
        }

        /// <summary>
        /// Parse but "fix" strange 9's at the end of some Garmin emulator values.
        /// Reference: http://www.trimble.com/OEM_ReceiverHelp/V4.44/en/NMEA-0183messages_GGA.html
        /// </summary>
        /// <param name="stringDegrees"></param>
        /// <param name="quadrant"></param>
        /// <param name="nleft"></param>
        /// <returns></returns>
        public static double ParseCoordinateFixLeft(string stringDegrees, string quadrant, int nleft)
        {
            // Degrees come from a fixed digit count, not from the decimal point: "5113.3765056"
            // with 2 gives 51 + 13.3765056/60 = 51.22294.
            int degrees = ParseInt(stringDegrees.Substring(0, nleft));
            var min = ParseDouble(stringDegrees.Substring(nleft));
            double res = degrees + (min * (1d / 60d));
            if (quadrant == "S" || quadrant == "W")
            {
                return -res;
            }
            return res;
        }


        public static string CoordinateToString(double pLat, double pLon)
        {
            char latch;
            double lat;
            if (pLat >= 0) { lat = pLat; latch = 'N'; }
            else { lat = -pLat; latch = 'S'; }

            char lonch;
            double lon;
            if (pLon >= 0) { lon = pLon; lonch = 'E'; }
            else { lon = -pLon; lonch = 'W'; }

            // Minutes are formatted from the fraction after degrees, e.g. 45.35783 gives
            // "4521.4698".
            // Minutes are rounded to five decimals before the degrees are taken, so that minutes
            // which round to 60 carry into the degrees.
            lat = Math.Round(lat * 60.0, 5);
            // Carry example: 45.99999999 becomes 2760.00000 minutes, so latdeg is 46 and the
            // minutes are 0, giving "4600,N".
            var latdeg = (int)(lat / 60);
            lat -= latdeg * 60;

            lon = Math.Round(lon * 60.0, 5);
            var londeg = (int)(lon / 60);
            lon -= londeg * 60;

            // Minutes print with at least two integer digits and up to five decimals without
            // trailing zeros, and longitude degrees print with three digits, so 7.5 east gives
            // "00730,E".
            return FormattableString.Invariant( $"{latdeg:00}{lat:00.#####},{latch},{londeg:000}{lon:00.#####},{lonch}" );
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale; bad
        /// text throws FormatException.
        /// </summary>
        private static int ParseInt(string s)
        {
            return Int32.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static double ParseDouble(string s)
        {
            return Double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Builds up a NMEA sentence iteratively.
    /// </summary>
    public class Builder
    {
        public readonly System.Text.StringBuilder Buffer = new System.Text.StringBuilder();
        public byte CheckSum = 0;

        public void Start(char startCharacter='$')
        {
            // Resets the running checksum; the start character is not folded in, matching
            // AppendChecksum, which starts at index 1.
            CheckSum = 0;
            Buffer.Clear();
            Buffer.Append(startCharacter);
        }

        public void Append(string s)
        {
            Buffer.Append(s);
            foreach (var c in s) CheckSum ^= (byte)c;
        }

        public void Append(char c)
        {
            CheckSum ^= (byte)c;
            Buffer.Append(c);
        }

        public string Finish(string linebreak=null)
        {
            // Finish does not reset anything, so Start must be called before another sentence is
            // built in the same Builder.
            Buffer.Append('*');
            Buffer.Append(CheckSum.ToString("X02", CultureInfo.InvariantCulture));
            if (linebreak != null)
                Buffer.Append(linebreak);
            return Buffer.ToString();
        }
    }
}
