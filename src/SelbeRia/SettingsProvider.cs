/*
 * Loads the settings once per process. The first GetInstance call, under a lock, reads the file
 * AppPaths names as the settings file, decrypts it with Crypto and parses it as a JSON object.
 * Every later call returns that same instance. A failure is logged once and never retried, so the
 * settings stay empty for the rest of the process.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// The agent's settings, read once from the encrypted settings file. When the file cannot be
    /// read every setting is null.
    /// </summary>
    public class SettingsProvider
    {
        public const string DEV_URL = "DEV_URL";
        public const string PROD_DIR = "PROD_DIR";
        public const string CUR_VER = "CUR_VER";

        private static readonly object lockObj = new object();
        private static SettingsProvider instance;
        private JObject mSettings;

        private SettingsProvider()
        {
            try
            {
                // AppPaths.SettingsFile must be set before the first GetInstance call. Otherwise
                // ReadAllText gets null and throws, and that failure is kept as empty settings for
                // good.
                mSettings = JObject.Parse(Crypto.Decrypt(File.ReadAllText(PathProvider.AppPaths.SettingsFile())));
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SettingsProvider, "Failed to load settings from " + PathProvider.AppPaths.SettingsFile(), false);
                AVLog.Log(LogSource.SettingsProvider, e.Message ?? "", false);
            }
        }

        public static SettingsProvider GetInstance()
        {
            lock (lockObj)
            {
                // The check and the creation share the lock, so two threads calling at once still
                // build only one instance.
                if (instance == null)
                {
                    instance = new SettingsProvider();
                }
                return instance;
            }
        }

        public string GetSetting(string key)
        {
            // Settings that never loaded give null for every key, without calling GetString.
            return mSettings == null ? null : mSettings.GetString(key);
        }

        public string GetDeviceGuid()
        {
            return GetSetting("DeviceGuid");
        }
    }
}
