/*
 * Runs the built ServiceLauncher as a separate process in a fresh AgentFolder for each test, and
 * judges it only by what it leaves behind. That covers its console output, the per-source log
 * folders under Logs, the uploads the folder records through Received(), and the service pid file.
 * The cases are a console run stopped by SIGINT, a start with no settings file, an empty
 * DeviceGuid, and installing and removing the service through the "service-start" and
 * "service-uninstall" arguments. Each folder is disposed when its test ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServiceLauncher.Tests
{
    /// <summary>The built executable, started in a folder of the test's own as a person starts it.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// The log folder names that must each hold a non-empty file before the console run counts
        /// as fully started.
        /// </summary>
        private static readonly string[] CollectorLogs = { "AutorunsCollector", "InventoryCollector", "EventLogCollector", "FileAnalysisCollector", "ThorAnalysisCollector", "SecuritySoftware" };

        [Fact]
        public void ConsoleRunStartsEveryCollectorAndStopsOnCtrlC()
        {
            using (AgentFolder agent = new AgentFolder())
            {
                // Whoever started the tests may ignore SIGINT or run in session 0 (which the agent
                // takes for the service manager), and the child would inherit both; the agent gets
                // the default handling and a session of its own, as in a terminal.
                ProcessStartInfo info = new ProcessStartInfo("python3") { WorkingDirectory = agent.Dir, RedirectStandardOutput = true, UseShellExecute = false };
                info.ArgumentList.Add("-c");
                // execv replaces python with the launcher in the same process, so process.Id below
                // is the launcher's own pid and the later kill -INT reaches it directly.
                info.ArgumentList.Add("import os, signal, sys; signal.signal(signal.SIGINT, signal.SIG_DFL); os.setsid(); os.execv(sys.argv[1], sys.argv[1:])");
                info.ArgumentList.Add(Path.Combine(agent.Dir, "ServiceLauncher"));
                StringBuilder output = new StringBuilder();
                using (Process process = Process.Start(info))
                {
                    // Output lines arrive on another thread while WaitFor reads the builder, hence
                    // the lock on both sides.
                    process.OutputDataReceived += (s, e) => { lock (output) { output.AppendLine(e.Data); } };
                    process.BeginOutputReadLine();
                    try
                    {
                        Assert.True(AgentFolder.WaitFor(() => { lock (output) { return output.ToString().Contains("Executing on console session"); } }));
                        Assert.True(AgentFolder.WaitFor(() => CollectorLogs.All(x => Directory.Exists(Path.Combine(agent.Dir, "Logs", x)) && Directory.GetFiles(Path.Combine(agent.Dir, "Logs", x)).Any(f => new FileInfo(f).Length > 0))), "every collector writes its log");
                        // Exactly six Device_Profile uploads must arrive, each with a non-empty
                        // ip_address.
                        Assert.True(AgentFolder.WaitFor(() => agent.Received().Count(x => (string)x["type"] == "Device_Profile" && !string.IsNullOrEmpty((string)x["data"]["ip_address"])) == 6), "each inventory upload carries this machine's IP");

                        // SIGINT to the pid is what Ctrl+C delivers in a terminal.
                        agent.Run("kill", "-INT", process.Id.ToString());
                        Assert.True(process.WaitForExit(30000));
                    }
                    finally
                    {
                        // Kill only if it is still running, so a failed assertion never leaves the
                        // launcher behind.
                        if (!process.HasExited) { process.Kill(); }
                    }
                    // The untimed WaitForExit also waits for redirected output to drain, so the
                    // check below sees every line.
                    process.WaitForExit();
                }
                // Ctrl+C leaves Cancel false, so the process may end before "Service exited".
                Assert.Contains("exited gracefully", output.ToString());
            }
        }

        [Fact]
        public void WithoutSettingsTheFailureIsLoggedAndMainReturns()
        {
            using (AgentFolder agent = new AgentFolder(withSettings: false))
            {
                (int exitCode, string output) = agent.Run(Path.Combine(agent.Dir, "ServiceLauncher"));

                // A missing settings file is logged, not raised: the exit code is 0 and console
                // mode is never announced.
                Assert.Equal(0, exitCode);
                Assert.DoesNotContain("Executing on console session", output);
                string[] log = Directory.GetFiles(Path.Combine(agent.Dir, "Logs", "ErrorLogger")).SelectMany(File.ReadAllLines).ToArray();
                // Error log lines end with "]~" and then the message, which here names the file
                // "5546" in the agent folder.
                Assert.Contains(log, x => x.EndsWith("]~Could not find file '" + Path.Combine(agent.Dir, "5546") + "'."));
            }
        }

        [Fact]
        public void WithoutADeviceGuidEachCollectorStillEndsItsPass()
        {
            using (AgentFolder agent = new AgentFolder(extraSettings: new Dictionary<string, string> { { "DeviceGuid", "" } }))
            {
                (string Source, string Text)[] ends = AgentFolder.CollectorEnds;
                using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(agent.Dir, "ServiceLauncher")) { WorkingDirectory = agent.Dir, RedirectStandardOutput = true, UseShellExecute = false }))
                {
                    // Nothing reads these lines, but draining stdout keeps the child from blocking
                    // on a full pipe.
                    process.BeginOutputReadLine();
                    try
                    {
                        // Each CollectorEnds entry pairs a log folder with the line that ends a
                        // collector's pass, and every pair must appear.
                        Assert.True(AgentFolder.WaitFor(() => ends.All(x => Directory.Exists(Path.Combine(agent.Dir, "Logs", x.Source))
                            && Directory.GetFiles(Path.Combine(agent.Dir, "Logs", x.Source)).SelectMany(File.ReadAllLines).Any(l => l.EndsWith(x.Text)))), "every collector logs its end");
                    }
                    finally
                    {
                        // The launcher is stopped by force once the ends are seen or the wait
                        // fails. The wait lets the folder be disposed after the process is gone.
                        process.Kill();
                        process.WaitForExit();
                    }
                }
            }
        }

        [Fact]
        public void ServiceStartRunsTheServiceAndServiceUninstallReportsStopsAndDeletes()
        {
            using (AgentFolder agent = new AgentFolder())
            {
                string launcher = Path.Combine(agent.Dir, "ServiceLauncher");
                // An encrypted copy of the stub uninstall request is written into the folder as
                // "4990" before the launcher first runs.
                agent.Encrypt(File.ReadAllText(Path.Combine(AgentFolder.StubsDir, "uninstall-request.json")), Path.Combine(agent.Dir, "4990"));

                string first = agent.Run(launcher, "service-start").Output;
                Assert.Contains("Service Install Success", first);
                Assert.Contains("Service Start Success", first);
                // The service's process id is read from the pid file it writes under "services".
                int pid = int.Parse(File.ReadAllText(Path.Combine(agent.Dir, "services", "8044.pid")));
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as not running.
                Func<bool> running = () => { try { return !Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return false; } };
                Assert.True(AgentFolder.WaitFor(() => agent.Received().Any(x => (string)x["Op"] == "receiveAutorunsData")), "the service's Autoruns upload arrives");
                Assert.True(running());
                // A second start finds the service and reports it instead of installing again.
                Assert.Contains("Service already installed", agent.Run(launcher, "service-start").Output);

                Assert.Contains("Service Uninstall Success", agent.Run(launcher, "service-uninstall").Output);
                // Checked at once, so the uninstall command returns only after the service process
                // has gone.
                Assert.False(running());
                // The stop request reached OnStop, which stops the Scheduler.
                Assert.Contains(Directory.GetFiles(Path.Combine(agent.Dir, "Logs", "ErrorLogger")).SelectMany(File.ReadAllLines), x => x.EndsWith("]~Scheduler stopping"));
                // Exactly one received upload carries "info", and its value is a JSON string that
                // is parsed again.
                JObject report = agent.Received().Single(x => x["info"] != null);
                JObject info = JObject.Parse((string)report["info"]);
                Assert.Equal(JTokenType.Null, info["2358"].Type);
                Assert.Equal("sample-host", (string)info["hostname"]);

                (int exitCode, string output) = agent.Run(Path.Combine(agent.Dir, "SC"), "delete", "8044");
                Assert.NotEqual(0, exitCode);
                Assert.Contains("does not exist", output);
            }
        }
    }
}
