/*
 * Reads string and integer settings from one fixed data file under the machine-wide common
 * application data folder. It passes section, key and default to IniUtil.GetKey, which fills the
 * caller's variable through ref.
 */
using System;
using com.honeywell.usp.Fog.IniConfig;

namespace com.honeywell.usp.common.applicationlogger.Classes
{
    public static class ConfigData
    {
        private static string _appData;
        private static string _fileName;
        private const string Entropy = "00000000-0000-0000-0000-000000000000";

        /// <summary>
        /// Resolved on first use and then cached, so the folder lookup happens once per process.
        /// </summary>
        private static string AppDataPath
        {
            get
            {
                if (string.IsNullOrEmpty(_appData))
                {
                    _appData =
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                }
                return _appData;
            }
        }

        private static string AppFileName
        {
            get
            {
                if (string.IsNullOrEmpty(_fileName))
                {
                    _fileName = AppDataPath + "\\Honeywell\\Eldemex\\Express\\Eldemex.dat";
                }
                return _fileName;
            }
        }

        /// <summary>
        /// Every call passes the same Entropy constant and file path, so all settings come from one
        /// file.
        /// </summary>
        public static void GetConfigValue(string section, string key, ref string value, string defaultValue)
        {
            IniUtil.GetKey(Entropy, AppFileName, section, key, ref value, defaultValue);
        }

        public static void GetConfigValue(string section, string key, ref int value, int defaultValue)
        {
            IniUtil.GetKey(Entropy, AppFileName, section, key, ref value, defaultValue);
        }
    }
}
