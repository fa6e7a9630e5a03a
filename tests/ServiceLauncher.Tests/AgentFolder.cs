using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceLauncher.Tests
{
    /// <summary>
    /// A copy of the built agent in a folder of the test's own, with the server stand-in running
    /// and the encrypted settings written next to the executable as the README says.
    /// </summary>
    public sealed class AgentFolder : IDisposable
    {
        public static readonly string StubsDir = Metadata("StubsDir");
        /// <summary>The log source and closing entry of each collector that logs its end outside debug mode.</summary>
        public static readonly (string Source, string Text)[] CollectorEnds =
        {
            ("AutorunsCollector", "~ThreadCollection finished"), ("InventoryCollector", "~Finished"), ("EventLogCollector", "~Event log collection complete"),
            ("FileAnalysisCollector", "~Completed File Hash Analysis"), ("ThorAnalysisCollector", "~**********Ending ThorAnalysisCollector***********")
        };
        public string Dir { get; }
        public string PoliciesFile { get; }
        public string FilesDir { get; }
        public string RecordFile { get; }
        public int Port { get; }
        private readonly Process server;

        public AgentFolder(bool withSettings = true, Dictionary<string, string> extraSettings = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N"));
            CopyFolder(Metadata("AgentDir"), Dir, true);
            PoliciesFile = Path.Combine(Dir, "policies.json");
            File.Copy(Path.Combine(StubsDir, "server", "policies.json"), PoliciesFile);
            FilesDir = Path.Combine(Dir, "server-files");
            CopyFolder(Path.Combine(StubsDir, "server", "files"), FilesDir);
            RecordFile = Path.Combine(Dir, "server-record.jsonl");

            server = Process.Start(new ProcessStartInfo("python3")
            {
                ArgumentList = { "-u", Path.Combine(StubsDir, "server", "server.py"), "--port", "0", "--policies", PoliciesFile, "--record", RecordFile, "--files", FilesDir },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            });
            server.ErrorDataReceived += (s, e) => { };
            server.BeginErrorReadLine();
            Port = int.Parse(server.StandardOutput.ReadLine().Split(':').Last());

            if (withSettings)
            {
                string plain = File.ReadAllText(Path.Combine(StubsDir, "settings.json")).Replace("__PORT__", Port.ToString()).Replace("__STUBS__", StubsDir);
                JObject settings = JObject.Parse(plain);
                foreach (KeyValuePair<string, string> pair in extraSettings ?? new Dictionary<string, string>())
                {
                    settings[pair.Key] = pair.Value;
                }
                Encrypt(settings.ToString(), Path.Combine(Dir, "info"));
                File.Copy(Path.Combine(Dir, "info"), Path.Combine(Dir, "5546"));
            }
        }

        public static string Metadata(string key)
        {
            return typeof(AgentFolder).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(x => x.Key == key).Value;
        }

        /// <summary>Writes a file in the agent's encrypted settings format with the README's script.</summary>
        public void Encrypt(string plainText, string outFile)
        {
            string plainFile = outFile + ".plain";
            File.WriteAllText(plainFile, plainText);
            Run(Path.Combine(StubsDir, "encrypt-settings.sh"), plainFile, outFile);
            File.Delete(plainFile);
        }

        public JObject Policies
        {
            get { return JObject.Parse(File.ReadAllText(PoliciesFile)); }
            set { File.WriteAllText(PoliciesFile, value.ToString()); }
        }

        /// <summary>The bodies of the POSTs the server stand-in received, oldest first.</summary>
        public List<JObject> Received()
        {
            if (!File.Exists(RecordFile))
            {
                return new List<JObject>();
            }
            return File.ReadAllLines(RecordFile).Select(x => JObject.Parse(x)["body"] as JObject).Where(x => x != null).ToList();
        }

        /// <summary>Runs a program of the agent's folder to its end and gives its exit code and output.</summary>
        public (int ExitCode, string Output) Run(string program, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program) { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(info))
            {
                // Both streams are read at once, so neither pipe can fill and stall the program.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// Copies the files of a folder and its subfolders; from the agent's build output only what
        /// the build made, not the settings, record, logs and services of earlier runs there.
        /// </summary>
        private static void CopyFolder(string from, string to, bool buildOutput = false)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from).Where(x => !buildOutput || !new[] { "info", "5546", "4990", "server-record.jsonl" }.Contains(Path.GetFileName(x))))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from).Where(x => !buildOutput || Path.GetFileName(x) == "runtimes"))
            {
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
