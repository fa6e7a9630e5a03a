/*
 * Holds one shared snapshot of device details and turns it into a JSON string. GetInstance lazily
 * creates a single object, but the snapshot lives in a static field, so SetData replaces it for
 * every caller. GetData reads that snapshot, substitutes "Unknown" for missing text fields, adds
 * the device id and the agent version read from a Version.info file, and logs the result. The
 * single-value getters return null until a snapshot has been set.
 */
namespace SelbeRia
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.IO;

    public class DeviceInfo
    {
        public static DeviceInfo GetInstance()
        {
            // The object is created on the first call, and later calls return that same object.
            if (DeviceInfo.instance == null)
            {
                DeviceInfo.instance = new DeviceInfo();
            }
            return DeviceInfo.instance;
        }

        public void SetData(DeviceInfoData newData)
        {
            // A null argument keeps the earlier snapshot rather than clearing it.
            if (newData != null)
            {
                DeviceInfo.data = newData;
            }
        }

        public string GetData()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "Getting basic device info...", true);
            JObject deviceJson = new JObject();
            try
            {
                deviceJson.Add("hostname", DeviceInfo.data?.Hostname ?? "Unknown");
                deviceJson.Add("IP", DeviceInfo.data?.IP ?? "Unknown");
                // MACList has no "Unknown" fallback, so without a snapshot the key holds a JSON
                // null.
                deviceJson.Add("MACList", (DeviceInfo.data == null) ? null : DeviceInfo.data.MACList);
                deviceJson.Add("MACAddress", DeviceInfo.data?.MACAddress ?? "Unknown");
                deviceJson.Add("os", DeviceInfo.data?.OS ?? "Unknown");
                deviceJson.Add("username", DeviceInfo.data?.UserName ?? "Unknown");
                deviceJson.Add("externalIp", DeviceInfo.data?.ExternalIp ?? "Unknown");
                deviceJson.Add("deviceId", SettingsProvider.GetInstance().GetDeviceGuid());
                deviceJson.Add("agentVersion", this.GetAgentVersion());
                JArray arrPorts = new JArray();
                // The "ports" key is still written, as an empty array, when there is no snapshot
                // or no ports.
                if (((DeviceInfo.data != null) && (DeviceInfo.data.Ports != null)) && (DeviceInfo.data.Ports.Count > 0))
                {
                    foreach (int port in DeviceInfo.data.Ports)
                    {
                        arrPorts.Add(port);
                    }
                }
                // Add keeps this same array in deviceJson, so it is not cleared afterwards.
                deviceJson.Add("ports", arrPorts);
                arrPorts = null;
                AVLog.Log(LogSource.DeviceInfoCollector, "Device Info Collected:" + deviceJson.ToString(Newtonsoft.Json.Formatting.None) + "\n", true);
            }
            catch (Exception exception)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "Failed to get basic device info...", false);
                Logger.ErrorLogger.Log(exception.Message, false);
                Logger.ErrorLogger.Log(exception.StackTrace, false);
            }
            // If an exception occurred, this returns the partly filled object with only the keys
            // added before the failure.
            return deviceJson.ToString();
        }

        private string GetAgentVersion()
        {
            string version = null;
            try
            {
                string path = Path.Combine(PathProvider.AppPaths.GetAgentPath(), "Version.info");
                string fileText = null;
                try
                {
                    // A missing or unreadable file is ignored here, so the code falls through to
                    // the default version.
                    fileText = System.IO.File.ReadAllText(path);
                }
                catch
                {
                }
                if (!string.IsNullOrWhiteSpace(fileText))
                {
                    // For example, file text " 1.2.3-RC\n" becomes "1.2.3-rc".
                    version = fileText.Trim().ToLower();
                }
                else
                {
                    version = "9.9.9";
                }
            }
            catch (Exception exception)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "Failed to get agent version...", false);
                Logger.ErrorLogger.Log(exception.Message, false);
                Logger.ErrorLogger.Log(exception.StackTrace, false);
            }
            // This is null only when the outer block throws, for example while building the path.
            return version;
        }

        public string GetIPAddress()
        {
            string iP = null;
            // Unlike GetData, which writes "Unknown", these getters return null when no snapshot
            // exists.
            if (DeviceInfo.data != null)
            {
                iP = DeviceInfo.data.IP;
            }
            return iP;
        }

        public string GetMACAddress()
        {
            string mACAddress = null;
            if (DeviceInfo.data != null)
            {
                mACAddress = DeviceInfo.data.MACAddress;
            }
            return mACAddress;
        }

        public string GetExternalIPAddress()
        {
            string externalIp = null;
            if (DeviceInfo.data != null)
            {
                externalIp = DeviceInfo.data.ExternalIp;
            }
            return externalIp;
        }

        public string GetHostname()
        {
            string hostname = null;
            if (DeviceInfo.data != null)
            {
                hostname = DeviceInfo.data.Hostname;
            }
            return hostname;
        }

        private static DeviceInfo instance;
        /// <summary>
        /// This is set only through SetData and is read by every method on the class.
        /// </summary>
        private static DeviceInfoData data;
    }
}
