using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BERFAC
{
    /// <summary>
    /// Reads and writes the keys of an ini file: "[section]" lines, each followed by "key=value"
    /// lines. Names are matched without regard to case.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Sets the key in the section, adding either when missing. The other keys are kept.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int end;
            int found = FindKey(lines, section, key, out end);
            if (found >= 0)
            {
                lines[found] = key + "=" + value;
            }
            else if (end < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                // After the section's last line that is not blank.
                while (lines[end - 1].Trim().Length == 0)
                {
                    end--;
                }

                lines.Insert(end, key + "=" + value);
            }

            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// The key's value, or an empty string when the file, the section or the key is missing.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int end;
            int found = FindKey(lines, section, key, out end);
            return found < 0 ? string.Empty : lines[found].Substring(lines[found].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// The line that holds the key in the section, or -1. end is the line after the section,
        /// or -1 when there is no such section.
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int end)
        {
            int start = lines.FindIndex(line => string.Equals(line.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (start < 0)
            {
                end = -1;
                return -1;
            }

            end = start + 1;
            while (end < lines.Count && !lines[end].Trim().StartsWith("["))
            {
                end++;
            }

            for (int i = start + 1; i < end; i++)
            {
                int equals = lines[i].IndexOf('=');
                if (equals > 0 && string.Equals(lines[i].Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
