/*
 * Gives each of a fixed set of log sources its own LogWriter and routes messages to it by source.
 * A static constructor pairs every source with a display name and builds one writer per source,
 * pausing between builds. Callers only use the two Log overloads, which look up the writer and
 * hand the message on. The writer buffers the message, and its background thread later flushes the
 * buffer to that source's folder.
 */
using System.Collections.Generic;


namespace SelbeRia
{
    public static class AVLog
    {
        /// <summary>
        /// Maps each source to the name used both as its log folder and as its log file prefix.
        /// There are 18 entries, and each has a matching writer.
        /// </summary>
        private static Dictionary<LogSource, string> mSourceNames;
        /// <summary>
        /// Holds one writer per source for the life of the process. Each writer owns a background
        /// thread, so every source key in here has one running flush loop.
        /// </summary>
        private static Dictionary<LogSource, LogWriter> mWriters;
        /// <summary>
        /// Runs once, on first use of AVLog, and builds every writer up front. With 18 pauses of 50
        /// ms, the first log call waits at least 900 ms, plus the directory setup and cleanup done
        /// in each LogWriter constructor.
        /// </summary>
        static AVLog()
        {
            mSourceNames = new Dictionary<LogSource, string>();
            mSourceNames.Add(LogSource.SettingsProvider, "SettingsProvider");
            mSourceNames.Add(LogSource.AutorunsCollector, "AutorunsCollector");
            mSourceNames.Add(LogSource.EventLogCollector, "EventLogCollector");
            mSourceNames.Add(LogSource.SysmonLogCollector, "SysmonLogCollector");
            mSourceNames.Add(LogSource.InventoryCollector, "InventoryCollector");
            mSourceNames.Add(LogSource.CleanupJobs, "CleanupJobs");
            mSourceNames.Add(LogSource.InDepthAnalysis, "InDepthAnalysis");
            mSourceNames.Add(LogSource.SecuritySoftware, "SecuritySoftware");
            mSourceNames.Add(LogSource.SigCheck, "SigCheck");
            mSourceNames.Add(LogSource.UninstallJobs, "UninstallJobs");
            mSourceNames.Add(LogSource.MacroInfoCollector, "MacroInfoCollector");
            mSourceNames.Add(LogSource.ThorAnalysisCollector, "ThorAnalysisCollector");
            mSourceNames.Add(LogSource.FileAnalysisCollector, "FileAnalysisCollector");
            mSourceNames.Add(LogSource.NetworkAdapterTrackingCollector, "NetworkAdapterTrackingCollector");
            mSourceNames.Add(LogSource.SecurityControlCollector, "SecurityControlCollector");
            mSourceNames.Add(LogSource.RemediationJobs, "RemediationJobs");
            mSourceNames.Add(LogSource.GenericArtifactsCollector, "GenericArtifactsCollector");
            mSourceNames.Add(LogSource.DeviceInfoCollector, "DeviceInfoCollector");


            // Writers take their names from mSourceNames, so that map must be filled first.
            mWriters = new Dictionary<LogSource, LogWriter>();

            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.SettingsProvider, new LogWriter(mSourceNames[LogSource.SettingsProvider]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.AutorunsCollector, new LogWriter(mSourceNames[LogSource.AutorunsCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.EventLogCollector, new LogWriter(mSourceNames[LogSource.EventLogCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.SysmonLogCollector, new LogWriter(mSourceNames[LogSource.SysmonLogCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.InventoryCollector, new LogWriter(mSourceNames[LogSource.InventoryCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.CleanupJobs, new LogWriter(mSourceNames[LogSource.CleanupJobs]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.InDepthAnalysis, new LogWriter(mSourceNames[LogSource.InDepthAnalysis]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.SecuritySoftware, new LogWriter(mSourceNames[LogSource.SecuritySoftware]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.SigCheck, new LogWriter(mSourceNames[LogSource.SigCheck]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.UninstallJobs, new LogWriter(mSourceNames[LogSource.UninstallJobs]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.MacroInfoCollector, new LogWriter(mSourceNames[LogSource.MacroInfoCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.ThorAnalysisCollector, new LogWriter(mSourceNames[LogSource.ThorAnalysisCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.FileAnalysisCollector, new LogWriter(mSourceNames[LogSource.FileAnalysisCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.NetworkAdapterTrackingCollector, new LogWriter(mSourceNames[LogSource.NetworkAdapterTrackingCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.SecurityControlCollector, new LogWriter(mSourceNames[LogSource.SecurityControlCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.RemediationJobs, new LogWriter(mSourceNames[LogSource.RemediationJobs]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.GenericArtifactsCollector, new LogWriter(mSourceNames[LogSource.GenericArtifactsCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(LogSource.DeviceInfoCollector, new LogWriter(mSourceNames[LogSource.DeviceInfoCollector]));
        }

        /// <summary>
        /// When onlyIfDebug is true, the message is kept only while the writer's debug flag is set.
        /// That flag starts false and is refreshed every two seconds by the writer's thread.
        /// </summary>
        public static void Log(LogSource source, string message, bool onlyIfDebug)
        {
            // A source with no entry in mWriters makes the dictionary indexer throw
            // KeyNotFoundException.
            mWriters[source].Log(message, onlyIfDebug);
        }

        /// <summary>
        /// Passes true, so a message logged through this overload is dropped unless debug mode is
        /// on.
        /// </summary>
        public static void Log(LogSource source, string message)
        {
            mWriters[source].Log(message, true);
        }
    }

}
