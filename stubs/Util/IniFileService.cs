// Stand-in for the maker's utility library (INI file reading): small working replacement written from the project's calls.
using System;
using System.Globalization;
using System.IO;

namespace MeldeRix.Misc
{
    /// <summary>
    /// Reads single values from an INI file: "[Section]" headers, "key = value" lines, comments starting
    /// with ';' or '#'. Section and key names ignore case. A missing file, section or key, or a value that
    /// does not parse, gives the default.
    /// </summary>
    public static class IniFileService
    {
        public static string GetString(string section, string key, string defaultValue, string iniFilePath)
        {
            return TryRead(section, key, iniFilePath, out string value) ? value : defaultValue;
        }

        public static bool GetBool(string section, string key, bool defaultValue, string iniFilePath)
        {
            if (!TryRead(section, key, iniFilePath, out string value))
                return defaultValue;
            switch (value.ToLowerInvariant())
            {
                case "1": case "true": case "yes": case "on":
                    return true;
                case "0": case "false": case "no": case "off":
                    return false;
            }
            // Any other number counts as true when not zero.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number != 0 : defaultValue;
        }

        public static int GetInt(string section, string key, int defaultValue, string iniFilePath)
        {
            return TryRead(section, key, iniFilePath, out string value)
                && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : defaultValue;
        }

        public static float GetFloat(string section, string key, float defaultValue, string iniFilePath)
        {
            return TryRead(section, key, iniFilePath, out string value)
                && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
        }

        private static bool TryRead(string section, string key, string iniFilePath, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(iniFilePath) || !File.Exists(iniFilePath))
                return false;

            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(iniFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line[0] == '[')
                {
                    int end = line.IndexOf(']');
                    string name = end > 0 ? line.Substring(1, end - 1).Trim() : line.Substring(1).Trim();
                    inSection = string.Equals(name, section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inSection)
                    continue;
                int eq = line.IndexOf('=');
                if (eq <= 0 || !string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    continue;
                string text = line.Substring(eq + 1).Trim();
                if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                    text = text.Substring(1, text.Length - 2);
                value = text;
                return true;
            }
            return false;
        }
    }
}
