using System;

namespace FenneMex.MapServer
{
    public class FileName
    {

        const int TIMESTAMP_LENGTH = 17;
        /// <summary>
        /// Describes the shape only: 17 characters with underscores at positions 4, 7, 10 and 12
        /// and digits everywhere else.
        /// </summary>
        const string UnderscorePattern = "2020_09_24__12_19";

        private static bool IsTimestampValid(string filepath, int start_pos, int length)
        {
            // Also guards against indexing past the end, since callers may pass shorter lengths.
            if (length != TIMESTAMP_LENGTH) return false;
            for (int i = 0; i < TIMESTAMP_LENGTH; ++i)
            {
                var c = filepath[start_pos + i];
                var expected = UnderscorePattern[i];
                if (expected == '_')
                {
                    if (c != '_') return false;
                }
                else if (!char.IsDigit(c)) return false;
            }
            return true;
        }

        private static (int start_pos, int length) ExtractTimestampLocation(string filepath)
        {
            int start_name = filepath.LastIndexOfAny(AllSeparators) + 1; // if no match, then 0 == start of name.
            var past_name = start_name - 1;

            int earliest_dot = -1;
            do
            {
                // Each pass tries the 17 characters ending before the next dot, or before the end
                // of the path after the last dot, so "a.2020_09_24__12_19.txt" is found.
                past_name = filepath.IndexOf('.', past_name + 1);
                if (past_name < 0)
                {
                    past_name = filepath.Length;
                }
                else
                {
                    if (earliest_dot < 0) earliest_dot = past_name;
                }

                // Try to extract timestamp backwards from past_name.

                var length = Math.Min(past_name - start_name, TIMESTAMP_LENGTH);
                var start = past_name - length;

                if (IsTimestampValid(filepath, start, length))
                    return (start, length);

            } while (past_name != filepath.Length);

            // When nothing matches, the fallback range stops at the first dot in the name so
            // extensions are left out.
            if (past_name == filepath.Length && earliest_dot >= 0)
                past_name = earliest_dot; // we prefer to return the timestamp than the total name if that's possible.

            // in this case, we didn't succeeded to find a global timestamp looking at everything.
            // let's try to find a timestamp before the extension. Only the name, longest timestamp possible.
            if (start_name < 2) return (start_name, past_name - start_name); // no way to find one.

            // try in the directory name.
            var start_directory = filepath.LastIndexOfAny(AllSeparators, start_name - 2) + 1;

            // Tries the last 17 characters of the folder that directly contains the file.
            var length2 = Math.Min(start_name - 1 - start_directory, TIMESTAMP_LENGTH);
            var start2 = start_name - 1 - length2;

            if (IsTimestampValid(filepath, start2, length2))
                return (start2, length2);

            // well, finally. return the whole thing.
            return (start_name, past_name - start_name);
        }

        public static bool MatchesTimestampPattern(string s)
        {
            return IsTimestampValid(s, 0, s.Length);
        }

        public static string ExtractTimestamp(string filepath)
        {
                var (start_pos, length) = ExtractTimestampLocation(filepath);

            // A range covering the whole path means no timestamp was found, and the path itself is
            // returned.
            if (length != filepath.Length)
                return filepath.Substring(start_pos, length);

            return filepath; // couldn't find it.
        }

        /// <summary>
        /// Compares the two filepath names and extracts the timestamps in them. Exceptions for file formats that don't make sense, and null for missing timestamps, are not handled.
        /// </summary>
        /// <param name="filepath1"></param>
        /// <param name="filepath2"></param>
        /// <returns></returns>
        public static int CompareTimestamps(string filepath1, string filepath2)
        {
            var (start_pos1, length1) = ExtractTimestampLocation(filepath1);
            var (start_pos2, length2) = ExtractTimestampLocation(filepath2);

            // Equal lengths are compared in place without copying; ordinal order suits fixed-width
            // zero-padded timestamps.
            if (length1 == length2) return string.CompareOrdinal(filepath1, start_pos1, filepath2, start_pos2, length1);

            string substring1 = length1 == filepath1.Length ? filepath1 : filepath1.Substring(start_pos1, length1);
            string substring2 = length2 == filepath2.Length ? filepath2 : filepath2.Substring(start_pos2, length2);

            return string.CompareOrdinal(substring1, substring2);
        }

        static readonly char[] AllSeparators = new char[] { '\\', '/' };

    }
}
