using System.Collections.Generic;


namespace SelbeRia
{
    /// <summary>
    /// Maps each LogSource to its own LogWriter, so each collector or job gets a separate log
    /// directory and background thread.
    /// </summary>
    public static class AVLog
    {
        /// <summary>
        /// The names given here become both the folder name and the file name prefix for each
        /// source.
        /// </summary>
        private static Dictionary<LogSource, string> mSourceNames;
        private static Dictionary<LogSource, LogWriter> mWriters;
        static AVLog()
        {
            mSourceNames = new Dictionary<LogSource, string>();
            mSourceNames.Add(global::SelbeRia.LogSource.SettingsProvider, "SettingsProvider");
            mSourceNames.Add(global::SelbeRia.LogSource.AutorunsCollector, "AutorunsCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.EventLogCollector, "EventLogCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.SysmonLogCollector, "SysmonLogCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.InventoryCollector, "InventoryCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.CleanupJobs, "CleanupJobs");
            mSourceNames.Add(global::SelbeRia.LogSource.InDepthAnalysis, "InDepthAnalysis");
            mSourceNames.Add(global::SelbeRia.LogSource.SecuritySoftware, "SecuritySoftware");
            mSourceNames.Add(global::SelbeRia.LogSource.SigCheck, "SigCheck");
            mSourceNames.Add(global::SelbeRia.LogSource.UninstallJobs, "UninstallJobs");
            mSourceNames.Add(global::SelbeRia.LogSource.MacroInfoCollector, "MacroInfoCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.ThorAnalysisCollector, "ThorAnalysisCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.FileAnalysisCollector, "FileAnalysisCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.NetworkAdapterTrackingCollector, "NetworkAdapterTrackingCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.SecurityControlCollector, "SecurityControlCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.RemediationJobs, "RemediationJobs");
            mSourceNames.Add(global::SelbeRia.LogSource.GenericArtifactsCollector, "GenericArtifactsCollector");
            mSourceNames.Add(global::SelbeRia.LogSource.DeviceInfoCollector, "DeviceInfoCollector");


            // A LogSource added to the enum also needs an entry here and in mSourceNames;
            // otherwise Log throws KeyNotFoundException for it.
            mWriters = new Dictionary<LogSource, LogWriter>();

            // Each writer starts its own thread, and the 50 ms pauses stagger those starts; with
            // 18 writers the static constructor takes about 0.9 s.
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.SettingsProvider, new LogWriter(mSourceNames[global::SelbeRia.LogSource.SettingsProvider]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.AutorunsCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.AutorunsCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.EventLogCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.EventLogCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.SysmonLogCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.SysmonLogCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.InventoryCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.InventoryCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.CleanupJobs, new LogWriter(mSourceNames[global::SelbeRia.LogSource.CleanupJobs]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.InDepthAnalysis, new LogWriter(mSourceNames[global::SelbeRia.LogSource.InDepthAnalysis]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.SecuritySoftware, new LogWriter(mSourceNames[global::SelbeRia.LogSource.SecuritySoftware]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.SigCheck, new LogWriter(mSourceNames[global::SelbeRia.LogSource.SigCheck]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.UninstallJobs, new LogWriter(mSourceNames[global::SelbeRia.LogSource.UninstallJobs]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.MacroInfoCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.MacroInfoCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.ThorAnalysisCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.ThorAnalysisCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.FileAnalysisCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.FileAnalysisCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.NetworkAdapterTrackingCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.NetworkAdapterTrackingCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.SecurityControlCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.SecurityControlCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.RemediationJobs, new LogWriter(mSourceNames[global::SelbeRia.LogSource.RemediationJobs]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.GenericArtifactsCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.GenericArtifactsCollector]));
            System.Threading.Thread.Sleep(50);
            mWriters.Add(global::SelbeRia.LogSource.DeviceInfoCollector, new LogWriter(mSourceNames[global::SelbeRia.LogSource.DeviceInfoCollector]));
        }

        public static void Log(LogSource source, string message, bool onlyIfDebug)
        {
            // Throws KeyNotFoundException when the source has no writer registered.
            mWriters[source].Log(message, onlyIfDebug);
        }

        /// <summary>
        /// This overload passes onlyIfDebug as true, so its messages are written only while debug
        /// mode is on.
        /// </summary>
        public static void Log(LogSource source, string message)
        {
            mWriters[source].Log(message, true);
        }
    }

}
