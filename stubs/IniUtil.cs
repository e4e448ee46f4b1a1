// Stand-in for the INI reader library that ConfigData uses. The real library reads an encrypted file
// with the given entropy; this one reads a plain INI file and ignores the entropy.
using System;
using System.IO;

namespace com.honeywell.usp.Fog.IniConfig
{
    public static class IniUtil
    {
        /// <summary>
        /// A missing file, section or key gives the default.
        /// </summary>
        public static void GetKey(string entropy, string fileName, string section, string key, ref string value,
            string defaultValue)
        {
            value = Read(fileName, section, key) ?? defaultValue;
        }

        /// <summary>
        /// A missing or unparsable value gives the default.
        /// </summary>
        public static void GetKey(string entropy, string fileName, string section, string key, ref int value,
            int defaultValue)
        {
            int parsed;
            value = int.TryParse(Read(fileName, section, key), out parsed) ? parsed : defaultValue;
        }

        private static string Read(string fileName, string section, string key)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }

            var inSection = false;
            foreach (var rawLine in File.ReadAllLines(fileName))
            {
                var line = rawLine.Trim();
                var equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section,
                        StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && equals > 0 &&
                         string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equals + 1).Trim();
                }
            }

            return null;
        }
    }
}
