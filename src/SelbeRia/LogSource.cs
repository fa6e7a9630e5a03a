namespace SelbeRia
{
    /// <summary>
    /// The agent's log sources; AVLog gives each one its own LogWriter.
    /// </summary>
    public enum LogSource
    {
        SettingsProvider,
        AutorunsCollector,
        EventLogCollector,
        SysmonLogCollector,
        InventoryCollector,
        CleanupJobs,
        InDepthAnalysis,
        SecuritySoftware,
        SigCheck,
        UninstallJobs,
        MacroInfoCollector,
        ThorAnalysisCollector,
        FileAnalysisCollector,
        NetworkAdapterTrackingCollector,
        SecurityControlCollector,
        RemediationJobs,
        GenericArtifactsCollector,
        DeviceInfoCollector
    }
}
