/*
 * Plain holder for the facts about this machine that Scheduler's network read fills in and passes
 * to DeviceInfo. It has no logic, and any property left unset stays null.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    /// <summary>
    /// What DeviceInfo hands out about this machine.
    /// </summary>
    public class DeviceInfoData
    {
        public string Hostname { get; set; }
        public string IP { get; set; }
        public string MACAddress { get; set; }
        public string OS { get; set; }
        public string UserName { get; set; }
        public string ExternalIp { get; set; }
        public JArray MACList { get; set; }
        public List<int> Ports { get; set; }
    }
}
