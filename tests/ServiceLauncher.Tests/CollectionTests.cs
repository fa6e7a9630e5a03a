/*
 * Runs each collector once inside the test process against the agent folder that InProcessAgent
 * prepares. Each test then checks what the run left behind: requests the server side received,
 * files written under the agent folder, and log lines. Server answers are steered by editing the
 * agent's Policies object, keyed by the request they answer. The agent, its list of received
 * requests and its folder are shared by all tests. So each test first counts the requests already
 * received and looks only at later ones, and tests that damage shared files restore them in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia;
using SelbeRia.Autoruns;
using SelbeRia.Collections;
using Xunit;

namespace ServiceLauncher.Tests
{
    /// <summary>Each collection against the server stand-in and the tool stand-ins.</summary>
    public class CollectionTests
    {
        /// <summary>
        /// One agent serves every test here, so received requests, policies, jobs and run-state
        /// files from earlier tests are still present.
        /// </summary>
        private readonly AgentFolder agent = InProcessAgent.Agent;

        private static string Sha256(string file)
        {
            // Uppercase hexadecimal, as Convert.ToHexString gives, so the collectors' sha256
            // fields must use the same case to compare equal.
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
        }

        private void Answer(string key, JToken answer)
        {
            JObject policies = agent.Policies;
            // Replaces any earlier answer under the same key, so the last call for a key wins. The
            // whole object is then assigned back.
            policies[key] = answer;
            agent.Policies = policies;
        }

        [Fact]
        public void AutorunsDataIsUploaded()
        {
            // Only requests after this count are examined, so an upload from an earlier test
            // cannot satisfy Single below.
            int before = agent.Received().Count;

            InProcessAgent.Collect(Scheduler.CollectionType.Autoruns, new AutorunsCollector().Collect);

            // Single fails the test when the run sent no Autoruns upload or more than one.
            JObject upload = agent.Received().Skip(before).Single(x => (string)x["Op"] == "receiveAutorunsData");
            Assert.Equal(SettingsProvider.GetInstance().GetDeviceGuid(), (string)upload["Data"]["GUID"]);
            Assert.Equal(Environment.MachineName, (string)upload["Data"]["Hostname"]);
            Assert.Equal(JTokenType.Array, upload["Data"]["Entries"].Type);
        }

        [Fact]
        public void InventoryUploadsADeviceProfileOfEachTypeWithTheIP()
        {
            // Puts in a known IP that every profile must carry, instead of the one read from the
            // network.
            DeviceInfo.GetInstance().SetData(new DeviceInfoData { IP = "198.51.100.7" });
            int before = agent.Received().Count;

            InProcessAgent.Collect(Scheduler.CollectionType.Inventory, new InventoryCollector().Collect);

            JObject[] uploads = agent.Received().Skip(before).Where(x => (string)x["type"] == "Device_Profile").ToArray();
            // Both the six types and the order they were uploaded in are checked.
            Assert.Equal(new[] { "Software", "Hardware", "Services", "Port", "Processes", "Network" }, uploads.Select(x => (string)x["data"]["type"]));
            Assert.All(uploads, x => Assert.Equal("198.51.100.7", (string)x["data"]["ip_address"]));
            Assert.All(uploads, x => Assert.NotEmpty((JArray)x["data"]["items"]));
        }

        [Fact]
        public void EventLoggerWritesItsFlagsForEachChannel()
        {
            InProcessAgent.Collect(Scheduler.CollectionType.EventLog, new EventLogCollector().Collect);

            JObject flags = JObject.Parse(File.ReadAllText(Path.Combine(agent.Dir, "EventLogTemp\\output.txt")));
            // The order of the properties in the file is checked, not just which names are
            // present.
            Assert.Equal(new[] { "System", "Application", "dpkg" }, flags.Properties().Select(x => x.Name));
            JObject config = JObject.Parse(File.ReadAllText(Path.Combine(agent.Dir, "EventLogTemp\\eventlog.json")));
            Assert.Equal(SettingsProvider.GetInstance().GetDeviceGuid(), (string)config["AgentGUID"]);
        }

        /// <summary>
        /// Appends a checkfilehash job with its own data file. freq is a period such as P1W or P1D.
        /// The optional window is two yyyy-MM-ddTHH:mm:ssZ times joined by a hyphen. Jobs added by
        /// earlier tests stay in the policies, so each test checks only its own output file.
        /// </summary>
        private string FileJob(string id, string freq, string window = null)
        {
            string file = Path.Combine(agent.Dir, id + ".data");
            // The content includes the id, so each job's file, and therefore its hash, differs.
            File.WriteAllText(file, "contents of " + id);
            JObject payload = new JObject { { "interval", "60" }, { "freq", freq }, { "files", new JArray { new JObject { { "flect_id", id + "-file" }, { "file_path", file } } } } };
            if (window != null)
            {
                payload["execution_time"] = window;
            }
            JObject policies = agent.Policies;
            ((JArray)policies["service_type=checkfilehash"]).Add(new JObject { { "flect_id", id }, { "orchestrator_id", "orch-1" }, { "id", id }, { "file_path", file }, { "payload", payload } });
            agent.Policies = policies;
            return file;
        }

        private string CheckerOutput(string id)
        {
            // The output is named after the file entry's flect_id, which FileJob sets to the job
            // id plus "-file".
            return Path.Combine(agent.Dir, "CalbetroFileCheck-" + id + "-file.txt");
        }

        [Fact]
        public void FileCheckerHashesTheNamedFile()
        {
            string file = FileJob("hash-me", "P1W");

            InProcessAgent.Collect(Scheduler.CollectionType.FileAnalysis, new FileAnalysisCollector().Collect);

            JObject output = JObject.Parse(File.ReadAllText(CheckerOutput("hash-me")));
            Assert.Equal(file, (string)output["file_path"]);
            Assert.Equal(Sha256(file), (string)output["sha256"]);
        }

        [Fact]
        public void DailyFileJobIsNotRunAgainOnTheNextPass()
        {
            FileJob("daily", "P1D");
            InProcessAgent.Collect(Scheduler.CollectionType.FileAnalysis, new FileAnalysisCollector().Collect);
            Assert.True(File.Exists(CheckerOutput("daily")));
            // Deleting the output is how a second run would show: running the job again would
            // write the file anew.
            File.Delete(CheckerOutput("daily"));

            InProcessAgent.Collect(Scheduler.CollectionType.FileAnalysis, new FileAnalysisCollector().Collect);

            // A P1D job that already ran in this pass's day must not be due yet.
            Assert.False(File.Exists(CheckerOutput("daily")));
        }

        [Fact]
        public void FileJobRunsOnlyInsideItsExecutionWindow()
        {
            string format = "yyyy-MM-ddTHH:mm:ssZ";
            // "inside" spans an hour either side of now and "outside" starts a day from now, so
            // only "inside" may run.
            FileJob("inside", "P1D", DateTime.Now.AddHours(-1).ToString(format) + "-" + DateTime.Now.AddHours(1).ToString(format));
            FileJob("outside", "P1D", DateTime.Now.AddDays(1).ToString(format) + "-" + DateTime.Now.AddDays(2).ToString(format));

            InProcessAgent.Collect(Scheduler.CollectionType.FileAnalysis, new FileAnalysisCollector().Collect);

            Assert.True(File.Exists(CheckerOutput("inside")));
            Assert.False(File.Exists(CheckerOutput("outside")));
        }

        private void Invocations(params string[] ids)
        {
            // Every invocation is daily with the same parameters, so only the last-run state
            // decides whether each one is due.
            Answer("opcode=GetRemoteThorInvocationList", new JArray(ids.Select(id => new JObject
            {
                { "Service", "Thor" }, { "Command", "invoke" }, { "InvocationId", id }, { "Name", "scan " + id },
                { "Params", new JObject { { "CYCLE", "60" }, { "INTERVAL", "Daily" } } }
            })));
        }

        [Fact]
        public void ThorPackageIsDownloadedUnpackedAndLaunched()
        {
            Invocations("inv-launch");
            // Removing any earlier output ensures the file read below comes from this run.
            File.Delete(Path.Combine(agent.Dir, "ThorOut.txt"));

            InProcessAgent.Collect(Scheduler.CollectionType.Thor, new ThorAnalysisCollector().Collect);

            // Packages install under Thor/packages/ThorRuntime and a version folder. 1.0.0 here,
            // against 0.9.0 in the fallback test, shows which source the version came from.
            string installDir = Path.Combine(agent.Dir, "Thor", "packages", "ThorRuntime", "1.0.0");
            Assert.Equal("sample key data from the server stand-in", File.ReadAllText(Path.Combine(installDir, "invocation.key")));
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(installDir, "driverVersion.txt")));
            JObject output = JObject.Parse(File.ReadAllText(Path.Combine(agent.Dir, "ThorOut.txt")));
            Assert.Equal(Path.Combine(installDir, "thor-runtime.exe"), (string)output["inputFile"]);
            // The output names the launched executable and its hash, tying the launch to the file
            // that was unpacked.
            Assert.Equal(Sha256(Path.Combine(installDir, "thor-runtime.exe")), (string)output["sha256"]);
            Assert.Equal("inv-launch", (string)output["invocationId"]);
        }

        [Fact]
        public void DailyThorInvocationRunsAfterTwoDaysButNotAfterAnHour()
        {
            // Last-run times per invocation id are kept in this JSON file. Writing it before the
            // run decides which invocations are due.
            string state = Path.Combine(agent.Dir, "Logs", "thor-runtime", "lastrunstate.json");
            Directory.CreateDirectory(Path.GetDirectoryName(state));
            JObject lastRuns = File.Exists(state) ? JObject.Parse(File.ReadAllText(state)) : new JObject();
            // With a daily interval, a run two days ago is due again and one an hour ago is not.
            string twoDaysAgo = DateTimeExt.ToJSONTime(DateTime.UtcNow.AddDays(-2));
            string anHourAgo = DateTimeExt.ToJSONTime(DateTime.UtcNow.AddHours(-1));
            lastRuns["inv-old"] = new JObject { { "LASTTIME", twoDaysAgo } };
            lastRuns["inv-recent"] = new JObject { { "LASTTIME", anHourAgo } };
            File.WriteAllText(state, lastRuns.ToString());
            Invocations("inv-old", "inv-recent");

            InProcessAgent.Collect(Scheduler.CollectionType.Thor, new ThorAnalysisCollector().Collect);

            lastRuns = JObject.Parse(File.ReadAllText(state));
            // Rewritten to roughly now when the invocation ran; the five-minute margin allows for
            // the run's own duration.
            Assert.True((DateTime)lastRuns["inv-old"]["LASTTIME"] > DateTime.UtcNow.AddMinutes(-5));
            // Must be unchanged. Both sides are taken to UTC because the parsed values may come
            // back in local time.
            Assert.Equal(DateTime.Parse(anHourAgo).ToUniversalTime(), ((DateTime)lastRuns["inv-recent"]["LASTTIME"]).ToUniversalTime());
        }

        [Fact]
        public void ThorFallsBackToTheProdDirWhenTheServerHasNoVersion()
        {
            string versionFile = Path.Combine(agent.FilesDir, "torvonix_v2", "invoker", "fileoperations", "thor-runtime");
            // Moving this file away leaves the server with no version to report. The finally puts
            // it back so later tests get 1.0.0 again.
            File.Move(versionFile, versionFile + ".away");
            try
            {
                Invocations("inv-fallback");
                InProcessAgent.Collect(Scheduler.CollectionType.Thor, new ThorAnalysisCollector().Collect);
            }
            finally
            {
                File.Move(versionFile + ".away", versionFile);
            }

            string installDir = Path.Combine(agent.Dir, "Thor", "packages", "ThorRuntime", "0.9.0");
            // 0.9.0 can only come from the PROD_DIR fallback, so both the install folder and the
            // launched file prove the fallback was used.
            Assert.Equal("0.9.0", File.ReadAllText(Path.Combine(installDir, "driverVersion.txt")));
            Assert.Equal(Path.Combine(installDir, "thor-runtime.exe"), (string)JObject.Parse(File.ReadAllText(Path.Combine(agent.Dir, "ThorOut.txt")))["inputFile"]);
        }

        [Fact]
        public void ThorPackageThatDoesNotUnpackIsInstalledAgainOnTheNextRun()
        {
            string package = Path.Combine(agent.FilesDir, "torvonix_v2", "invoker", "fileoperations", "download", "thor-runtime", "1.0.0");
            string installDir = Path.Combine(agent.Dir, "Thor", "packages", "ThorRuntime", "1.0.0");
            // Starting without an install folder makes the first run depend on unpacking alone.
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, true);
            }
            Invocations("inv-unpack");
            byte[] zip = File.ReadAllBytes(package);
            // The package is swapped for text that is not a zip archive for one run, then restored
            // from the saved bytes even if the run throws.
            File.WriteAllText(package, "not a zip archive");
            try
            {
                InProcessAgent.Collect(Scheduler.CollectionType.Thor, new ThorAnalysisCollector().Collect);
            }
            finally
            {
                File.WriteAllBytes(package, zip);
            }
            // A failed unpack must leave no driverVersion.txt. The second run, with the package
            // restored, must then install it in full.
            Assert.False(File.Exists(Path.Combine(installDir, "driverVersion.txt")));

            InProcessAgent.Collect(Scheduler.CollectionType.Thor, new ThorAnalysisCollector().Collect);

            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(installDir, "driverVersion.txt")));
            Assert.True(File.Exists(Path.Combine(installDir, "thor-runtime.exe")));
        }

        private int LogLines(string source, string text)
        {
            string folder = Path.Combine(agent.Dir, "Logs", source);
            // Counts matching lines across every log file of the source. A missing folder counts
            // as zero, so tests compare against a count taken beforehand.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).SelectMany(File.ReadAllLines).Count(x => x.Contains(text)) : 0;
        }

        private static JObject SecurityCollection(string name, params string[] keys)
        {
            // Each key becomes its own object in the array, and the name sits at the top level of
            // the collection.
            return new JObject { { "25684", name }, { "17038", new JObject { { "17062", "60" }, { "39998", new JArray(keys.Select(x => new JObject { { "40028", x } })) } } } };
        }

        private JObject[] SecuritySoftwareUploads(params JObject[] collections)
        {
            // Collections are replaced wholesale, so none from an earlier test are run again here.
            Answer("1576=16714", new JArray(collections));
            int before = agent.Received().Count;
            InProcessAgent.Collect(Scheduler.CollectionType.SecuritySoftware, new SecuritySoftware().Collect);
            return agent.Received().Skip(before).Where(x => (string)x["1576"] == "40440").ToArray();
        }

        [Fact]
        public void SecuritySoftwareUploadsEachKeysResultWithThisMachinesName()
        {
            JObject[] uploads = SecuritySoftwareUploads(SecurityCollection("sample", "openssl", "bash"));

            // One upload per key, in the order the keys were given.
            Assert.Equal(new[] { "openssl", "bash" }, uploads.Select(x => (string)x["17796"]["key"]));
            Assert.All(uploads, x => Assert.Equal(Environment.MachineName, (string)x["17796"]["17734"]));
            Assert.Contains(uploads[0]["17796"]["packages"], x => (string)x["name"] == "openssl");
        }

        [Fact]
        public void SecuritySoftwareCollectionWithoutKeysFailsAloneAndTheNextIsUploaded()
        {
            JObject[] uploads = SecuritySoftwareUploads(SecurityCollection("no-keys"), SecurityCollection("sample", "bash"));

            Assert.Equal("bash", (string)uploads.Single()["17796"]["key"]);
            // A collection without keys uploads nothing, so its failure can only be seen in the
            // SecuritySoftware log.
            Assert.True(AgentFolder.WaitFor(() => LogLines("SecuritySoftware", "~40498no-keys290") > 0), "the collection without keys is logged as failed");
            // No collections at all: nothing is uploaded, and the collection still finishes.
            Assert.Empty(SecuritySoftwareUploads());
        }

        [Fact]
        public void ServiceRunStartsEveryCollectionThroughTheScheduler()
        {
            (string Source, string Text)[] ends = AgentFolder.CollectorEnds;
            // Counts are taken per source first, so only end lines written by this service run
            // count.
            int[] before = ends.Select(x => LogLines(x.Source, x.Text)).ToArray();
            int received = agent.Received().Count;

            // Completion is judged from each collector's end line in the logs, not from anything
            // RunService returns.
            ServiceBootstrap.RunService(new AutoResetEvent(false));

            Assert.True(AgentFolder.WaitFor(() => ends.Select((x, i) => LogLines(x.Source, x.Text) > before[i]).All(x => x)), "every collection finished");
            // The Autoruns upload confirms that at least one collector reached the server through
            // the scheduled path.
            Assert.Contains(agent.Received().Skip(received), x => (string)x["Op"] == "receiveAutorunsData");
        }
    }
}
