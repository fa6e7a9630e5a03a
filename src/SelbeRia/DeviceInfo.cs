namespace SelbeRia
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.IO;

    public class DeviceInfo
    {
        /// <summary>
        /// Lazy singleton with no locking; concurrent first calls could create separate instances,
        /// though they all share the static data.
        /// </summary>
        public static DeviceInfo GetInstance()
        {
            if (DeviceInfo.instance == null)
            {
                DeviceInfo.instance = new DeviceInfo();
            }
            return DeviceInfo.instance;
        }

        /// <summary>
        /// A null argument is ignored, so previously stored data is never cleared.
        /// </summary>
        public void SetData(DeviceInfoData newData)
        {
            if (newData != null)
            {
                DeviceInfo.data = newData;
            }
        }

        /// <summary>
        /// Always returns a JSON object string, even on failure: if any step throws, the fields
        /// added before the throw are kept and the rest are missing.
        /// </summary>
        public string GetData()
        {
            AVLog.Log(LogSource.DeviceInfoCollector, "Getting basic device info...", true);
            JObject obj2 = new JObject();
            try
            {
                obj2.Add("hostname", (JToken)(DeviceInfo.data?.Hostname ?? "Unknown"));
                obj2.Add("IP", (JToken)(DeviceInfo.data?.IP ?? "Unknown"));
                // Unlike the string fields, MACList has no "Unknown" fallback, so it is written as
                // JSON null when no data has been set.
                obj2.Add("MACList", (DeviceInfo.data == null) ? null : DeviceInfo.data.MACList);
                obj2.Add("MACAddress", (JToken)(DeviceInfo.data?.MACAddress ?? "Unknown"));
                obj2.Add("os", (JToken)(DeviceInfo.data?.OS ?? "Unknown"));
                obj2.Add("username", (JToken)(DeviceInfo.data?.UserName ?? "Unknown"));
                obj2.Add("externalIp", (JToken)(DeviceInfo.data?.ExternalIp ?? "Unknown"));
                // deviceId and agentVersion are read fresh on every call rather than taken from
                // the stored data.
                obj2.Add("deviceId", (JToken)SettingsProvider.GetInstance().GetDeviceGuid());
                obj2.Add("agentVersion", (JToken)this.GetAgentVersion());
                JArray arrPorts = new JArray();
                if (((DeviceInfo.data != null) && (DeviceInfo.data.Ports != null)) && (DeviceInfo.data.Ports.Count > 0))
                {
                    foreach (int port in DeviceInfo.data.Ports)
                    {
                        arrPorts.Add(port);
                    }
                }
                // Add keeps this same array in obj2, so it is not cleared afterwards.
                obj2.Add("ports", arrPorts);
                arrPorts = null;
                AVLog.Log(LogSource.DeviceInfoCollector, "Device Info Collected:" + obj2.ToString(Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonConverter[0]) + "\n", true);
            }
            catch (Exception exception)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "Failed to get basic device info...", false);
                Logger.ErrorLogger.Log(exception.Message, false);
                Logger.ErrorLogger.Log(exception.StackTrace, false);
            }
            return obj2.ToString();
        }

        private string GetAgentVersion()
        {
            string str = null;
            try
            {
                string path = Path.Combine(PathProvider.AppPaths.GetAgentPath(), "Version.info");
                string str3 = null;
                try
                {
                    // A missing or unreadable Version.info is swallowed here so the fallback below
                    // applies instead of an exception.
                    str3 = System.IO.File.ReadAllText(path);
                }
                catch
                {
                }
                if (!string.IsNullOrWhiteSpace(str3))
                {
                    str = str3.Trim().ToLower();
                }
                else
                {
                    // Placeholder version sent when the file is empty, whitespace or unreadable.
                    str = "9.9.9";
                }
            }
            catch (Exception exception)
            {
                AVLog.Log(LogSource.DeviceInfoCollector, "Failed to get agent version...", false);
                Logger.ErrorLogger.Log(exception.Message, false);
                Logger.ErrorLogger.Log(exception.StackTrace, false);
            }
            return str;
        }

        /// <summary>
        /// Unlike GetData, these getters return null rather than "Unknown" when nothing has been
        /// set.
        /// </summary>
        public string GetIPAddress()
        {
            string iP = null;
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
        private static DeviceInfoData data;
    }
}
