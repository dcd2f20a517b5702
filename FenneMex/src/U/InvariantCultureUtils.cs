using System.Globalization;

namespace FenneMex.U
{
    /// <summary>
    /// Number parsing and formatting that ignores the user's culture (NMEA, file names, JSON-like text).
    /// </summary>
    public static class InvariantCultureUtils
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static bool TryParseInt(string s, out int value) => int.TryParse(s, NumberStyles.Integer, Invariant, out value);

        public static int ParseInt(this string s) => int.Parse(s, NumberStyles.Integer, Invariant);

        public static bool TryParseInt64(string s, out long value) => long.TryParse(s, NumberStyles.Integer, Invariant, out value);

        public static string IntToString(this int value) => value.ToString(Invariant);

        public static string Int64ToString(this long value) => value.ToString(Invariant);

        /// <summary>
        /// The integer before the first separator, e.g. 12 of "12_History.zip" with '_'.
        /// </summary>
        public static bool TryParsePrefixInt(this string s, char separator, out int value)
        {
            var end = s.IndexOf(separator);
            return TryParseInt(end < 0 ? s : s.Substring(0, end), out value);
        }

        public static int ParsePrefixInt(this string s, char separator)
        {
            var end = s.IndexOf(separator);
            return ParseInt(end < 0 ? s : s.Substring(0, end));
        }

        public static string FloatToString(this double value) => value.ToString(Invariant);

        public static string FloatToString(this double value, string format) => value.ToString(format, Invariant);

        public static double ParseFloat(this string s) => double.Parse(s, NumberStyles.Float, Invariant);

        public static bool TryParseFloat(string s, out double value) => double.TryParse(s, NumberStyles.Float, Invariant, out value);

        /// <summary>
        /// The value, or null when the text is empty or not a number.
        /// </summary>
        public static double? TryParseFloat(string s) => TryParseFloat(s, out double value) ? value : (double?)null;
    }
}
