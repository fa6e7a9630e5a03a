using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PathProvider;
using SelbeRia;
using Xunit;

namespace ServiceLauncher.Tests
{
    /// <summary>
    /// One agent folder for the tests that call the agent's classes in this process: the paths are
    /// set as Main sets them, so the settings, logs and tools are that folder's. It is removed,
    /// with its server stand-in, when the test run ends.
    /// </summary>
    public static class InProcessAgent
    {
        private static readonly Lazy<AgentFolder> folder = new Lazy<AgentFolder>(() =>
        {
            AgentFolder agent = new AgentFolder(extraSettings: new Dictionary<string, string>
            {
                { "DataCollection.Servers.PrimaryServer", "https://primary.example:8443" },
                { "DataCollection.Servers.AllServers", "https://second.example:8443,third.example:8443,https://fourth.example:8443" }
            });
            AppPaths.InstallationDir(agent.Dir);
            AppPaths.SettingsFile(Path.Combine(agent.Dir, "info"));
            AppPaths.ServerInfo(Path.Combine(agent.Dir, "data"));
            Directory.CreateDirectory(Path.Combine(agent.Dir, "data", "agent"));
            // A tool started by name (powershell.exe) is found beside the executable; here the
            // executable is the test host, so the folder goes on the path.
            Environment.SetEnvironmentVariable("PATH", agent.Dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => agent.Dispose();
            return agent;
        });

        public static AgentFolder Agent
        {
            get { return folder.Value; }
        }

        /// <summary>
        /// Starts a collection as the Scheduler does and waits until it reports that it finished.
        /// </summary>
        public static void Collect(Scheduler.CollectionType type, Action collect)
        {
            Scheduler scheduler = new Scheduler(new AutoResetEvent(false), false);
            collect();
            Assert.True(AgentFolder.WaitFor(() => !scheduler.DueCollections(DateTime.Now).Contains(type)), type + " collection did not finish");
        }
    }
}
