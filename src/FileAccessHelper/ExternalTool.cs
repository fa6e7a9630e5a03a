using System;
using System.IO;
using Logger;

namespace FileAccessHelper
{
    /// <summary>
    /// Called by the collectors just before they start one of the agent's external tools. Off
    /// Windows the tool gets its run bits; the tool and its config are logged.
    /// </summary>
    public static class ExternalTool
    {
        public static void Prepare(string toolPath, string configPath)
        {
            ErrorLogger.Log("Starting " + toolPath + " with " + configPath, false);
            if (!OperatingSystem.IsWindows() && File.Exists(toolPath))
            {
                try
                {
                    File.SetUnixFileMode(toolPath, File.GetUnixFileMode(toolPath) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                }
                catch (Exception e)
                {
                    ErrorLogger.Log("Could not make " + toolPath + " runnable: " + e.Message, false);
                }
            }
        }

        public static void PrepareRun(string toolPath, string configPath)
        {
            Prepare(toolPath, configPath);
        }

        public static void EnsureAccess(string toolPath, string configPath)
        {
            Prepare(toolPath, configPath);
        }

        public static void SetDirectorySecurity(string toolPath, string configPath)
        {
            Prepare(toolPath, configPath);
        }

        public static void ChmodFile(string toolPath, string configPath)
        {
            Prepare(toolPath, configPath);
        }

        public static void LogCommandLine(string toolPath, string configPath)
        {
            Prepare(toolPath, configPath);
        }
    }
}
