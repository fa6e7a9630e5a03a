/*
 * Exercises the agent's helper classes in-process against the shared folder from InProcessAgent:
 * the signature check cache, version comparison, the device info singleton, the registry helper
 * fed from a JSON file, and the data-collection server rotation. These helpers keep static or
 * singleton state that other tests also touch. So each test sets what it later reads, such as the
 * device data or the current server, before asserting on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using SelbeRia;
using SelbeRia.Helpers;
using Xunit;

namespace ServiceLauncher.Tests
{
    /// <summary>The helpers the rest of the agent calls, through their public calls.</summary>
    public class HelperTests
    {
        /// <summary>
        /// Every test in this class works in this one shared folder, so the file names the tests
        /// create must not clash with each other.
        /// </summary>
        private readonly AgentFolder agent = InProcessAgent.Agent;

        [Fact]
        public void SigcheckResultIsCachedUnderTheFileHash()
        {
            string file = Path.Combine(agent.Dir, "to-check.bin");
            File.WriteAllText(file, "a file to check");
            // The first call has no cache entry, so it runs the check. The file is plain text, so
            // the expected verdict is "Unsigned".
            JObject first = SigCheckHelper.GetSigcheckResultFromCache(file);
            Assert.Equal(file, (string)first["Path"]);
            Assert.Equal("Unsigned", (string)first["Verified"]);
            // The cache file is one JSON object whose keys are the SHA-256 of the file's contents,
            // as upper-case hex from Convert.ToHexString, and whose values are the stored results.
            JObject cache = JObject.Parse(File.ReadAllText(Path.Combine(agent.Dir, "data", "agent", "signature", "sigcheckresultcache.txt")));
            Assert.Equal(file, (string)cache[Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))]["Path"]);

            // A file that another program holds locked cannot be hashed, and is checked all the same.
            string locked = Path.Combine(agent.Dir, "locked.bin");
            File.WriteAllText(locked, "a locked file");
            // FileShare.None stops any other open of the file while this stream lives, so the
            // helper cannot read it to hash it. The second call shows that an unhashable file
            // still gets a result the next time too.
            using (new FileStream(locked, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal(locked, (string)SigCheckHelper.GetSigcheckResultFromCache(locked)["Path"]);
                Assert.Equal(locked, (string)SigCheckHelper.GetSigcheckResultFromCache(locked)["Path"]);
            }

            // With the tool renamed, the check cannot run. The third call for the already-checked
            // file must therefore be answered from the cache, and finally puts the tool back for
            // later tests.
            string tool = Path.Combine(agent.Dir, "sigcheck64.exe");
            File.Move(tool, tool + ".away");
            try
            {
                Assert.Equal(file, (string)SigCheckHelper.GetSigcheckResultFromCache(file)["Path"]);
            }
            finally
            {
                File.Move(tool + ".away", tool);
            }
        }

        [Fact]
        public void VersionComparisonCoversTheLongerOfTheTwo()
        {
            // Missing parts count as zero over the longer version: "1.2" vs "1.2.5" is 1.2.0 <
            // 1.2.5, so not OK. "1.2" vs "1.2.0" is equal, so OK.
            Assert.False(VersionHelper.IsOK("1.2", "1.2.5"));
            Assert.True(VersionHelper.IsOK("1.2.5", "1.2"));
            Assert.True(VersionHelper.IsOK("1.2", "1.2.0"));
            // Parts compare as numbers, not text: 2 < 10 gives -1, although "2.9" sorts after
            // "10.0" as a string.
            Assert.Equal(-1, VersionHelper.CompareVersions("2.9", "10.0"));
        }

        [Fact]
        public void DeviceInfoListsThePortsAndFieldsThatWereSet()
        {
            DeviceInfo.GetInstance().SetData(new DeviceInfoData { Hostname = "host-1", IP = "198.51.100.7", MACList = new JArray("AABBCCDDEEFF"), Ports = new List<int> { 22, 8080 } });

            JObject data = JObject.Parse(DeviceInfo.GetInstance().GetData());

            Assert.Equal(new[] { 22, 8080 }, data["ports"].ToObject<int[]>());
            Assert.Equal("host-1", (string)data["hostname"]);
            Assert.Equal("198.51.100.7", (string)data["IP"]);
            // OS was never set, so it reads back as "Unknown", while deviceId comes from the
            // settings rather than from the data passed in.
            Assert.Equal("Unknown", (string)data["os"]);
            Assert.Equal(SettingsProvider.GetInstance().GetDeviceGuid(), (string)data["deviceId"]);
        }

        [Fact]
        public void RegistryKeysAndValuesAreWrittenAndReadBackThroughWMI()
        {
            // 0x80000002 is HKEY_LOCAL_MACHINE, and 2147483650 in the JSON is the same number in
            // decimal. The file lists key paths under that hive, each with its values.
            const uint localMachine = 0x80000002;
            string registryFile = Path.Combine(AppContext.BaseDirectory, "registry.json");
            File.WriteAllText(registryFile, "{ \"2147483650\": { \"SOFTWARE\": {}, \"SOFTWARE\\\\Vendor\": { \"Count\": 4294967295, \"Blob\": [ 1, 2, 255 ] } } }");
            try
            {
                RegWMIHelper.CreateRegKey(localMachine, @"SOFTWARE\Vendor\Agent");
                RegWMIHelper.SetRegStringValue(localMachine, @"SOFTWARE\Vendor\Agent", "Name", "endpoint");

                // Paths match without regard to case, and only the direct child "Agent" is listed.
                Assert.Equal(new[] { "Agent" }, RegWMIHelper.GetRegKeys(localMachine, @"software\vendor"));
                Assert.Equal(new[] { "Name" }, RegWMIHelper.GetRegKeyValueNames(localMachine, @"SOFTWARE\Vendor\Agent"));
                Assert.Equal("endpoint", RegWMIHelper.GetRegStringValue(localMachine, @"SOFTWARE\VENDOR\AGENT", "name"));
                // 4294967295 is uint.MaxValue, and it must come back as a positive long rather
                // than wrap.
                Assert.Equal(4294967295L, RegWMIHelper.GetRegLongValue(localMachine, @"SOFTWARE\Vendor", "Count"));
                Assert.Equal(new byte[] { 1, 2, 255 }, RegWMIHelper.GetRegBytesValue(localMachine, @"SOFTWARE\Vendor", "Blob"));

                // Absent data gives empty results, not exceptions: null for a missing value, 0 for
                // a long under a missing key, and an empty list of keys.
                Assert.Null(RegWMIHelper.GetRegStringValue(localMachine, @"SOFTWARE\Vendor\Agent", "Missing"));
                Assert.Equal(0L, RegWMIHelper.GetRegLongValue(localMachine, @"SOFTWARE\Missing", "Count"));
                Assert.Empty(RegWMIHelper.GetRegKeys(localMachine, @"SOFTWARE\Missing"));
            }
            finally
            {
                File.Delete(registryFile);
            }
        }

        [Fact]
        public void ChangeCurrentServerMovesThroughTheServersAndWrapsToThePrimary()
        {
            // CurrentServer is static and may have been moved by another test, so it is reset. The
            // steps below show it starts on the second entry, then goes to the third and fourth,
            // and wraps to the primary after the last.
            DataCollectionServers.CurrentServer = "";

            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("https://second.example:8443", DataCollectionServers.CurrentServer);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("https://third.example:8443", DataCollectionServers.CurrentServer);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("https://fourth.example:8443", DataCollectionServers.CurrentServer);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("https://primary.example:8443", DataCollectionServers.CurrentServer);
        }
    }
}
