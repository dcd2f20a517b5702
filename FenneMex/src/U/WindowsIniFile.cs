using System;
using System.Collections.Generic;
using System.IO;

namespace FenneMex.U
{
    /// <summary>
    /// Reads a Windows .ini file: "[Section]" lines, "key=value" lines and ';' or '#' comments.
    /// Section and key names ignore case, as in Windows; the first of two equal keys wins, and
    /// lines before the first section are ignored.
    /// </summary>
    public static class WindowsIniFile
    {
        public static Dictionary<string, Dictionary<string, string>> LoadFile(string filepath)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            foreach (var rawLine in File.ReadLines(filepath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections.Add(name, section);
                    }
                    continue;
                }
                int eq = line.IndexOf('=');
                if (section == null || eq <= 0)
                    continue;
                var key = line.Substring(0, eq).Trim();
                if (!section.ContainsKey(key))
                    section.Add(key, line.Substring(eq + 1).Trim());
            }
            return sections;
        }
    }
}
