using System;
using System.Collections.Generic;
using System.IO;

namespace AuxiliaryFunctions.IO
{
    /// <summary>
    /// A profile (.ini) file, read and written in managed code by the rules of the Windows profile
    /// API: sections and keys match in any case, a missing file, section or key reads as "", a
    /// written key replaces its old value or is added after the last entry of its section, and a
    /// missing section is added at the end of the file.
    /// </summary>
    public class IniFile
    {
        private readonly string fileName;

        public IniFile(string aFileName)
        {
            fileName = aFileName;
        }

        public void IniWriteValue(string section, string key, string value)
        {
            List<string> lines = File.Exists(fileName) ? new List<string>(File.ReadAllLines(fileName)) : new List<string>();
            string entry = key + "=" + value;
            int start = FindSection(lines, section);
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }
            else
            {
                int insertAt = start + 1;
                int i = start + 1;
                for (; i < lines.Count && !IsSection(lines[i]); i++)
                {
                    if (IsKey(lines[i], key))
                        break;
                    if (lines[i].Trim().Length > 0)
                        insertAt = i + 1;
                }
                if (i < lines.Count && !IsSection(lines[i]))
                    lines[i] = entry;
                else
                    lines.Insert(insertAt, entry);
            }
            File.WriteAllLines(fileName, lines);
        }

        public string IniReadValue(string section, string key)
        {
            if (!File.Exists(fileName))
                return "";
            string[] lines = File.ReadAllLines(fileName);
            int start = FindSection(lines, section);
            for (int i = start + 1; start >= 0 && i < lines.Length && !IsSection(lines[i]); i++)
            {
                if (IsKey(lines[i], key))
                {
                    string value = lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
                    // Quotes around a value are not part of it.
                    if (value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"')
                        value = value.Substring(1, value.Length - 2);
                    return value;
                }
            }
            return "";
        }

        private static int FindSection(IList<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (IsSection(line) && string.Equals(line.Substring(1, line.IndexOf(']') - 1).Trim(), section, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static bool IsSection(string line)
        {
            line = line.TrimStart();
            return line.StartsWith("[") && line.IndexOf(']') > 0;
        }

        private static bool IsKey(string line, string key)
        {
            int equals = line.IndexOf('=');
            return equals > 0 && !line.TrimStart().StartsWith(";")
                && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase);
        }
    }
}
