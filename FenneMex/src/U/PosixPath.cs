using System.Text;

namespace FenneMex.U
{
    public static class PosixPath
    {
        /// <summary>
        /// A file name usable unquoted on a command line: every character other than a letter, a
        /// digit, '.', '-' or '_' becomes '_'. For example "a b(1).geojson" gives "a_b_1_.geojson".
        /// </summary>
        public static string EscapeFilenameForShell(string filename)
        {
            var sb = new StringBuilder(filename.Length);
            foreach (char c in filename)
            {
                sb.Append((c < 128 && char.IsLetterOrDigit(c)) || c == '.' || c == '-' || c == '_' ? c : '_');
            }
            return sb.ToString();
        }
    }
}
