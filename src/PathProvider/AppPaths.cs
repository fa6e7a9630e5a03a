/*
 * Holds the agent's folder and file paths in static fields. Each path is set through a
 * one-argument overload and read through the matching no-argument one. The many directory getters
 * all return the installation folder unchanged, so they always agree. The data-folder getters
 * return the ServerInfo value. The log, download and agent-config paths add one fixed folder name
 * to one of those two. Nothing is checked or defaulted: a getter called before its setter returns
 * null, and the combined paths then throw, because Path.Combine rejects a null argument.
 */
using System.IO;

namespace PathProvider
{
    /// <summary>
    /// The agent's folders. Main sets the installation folder (the executable's), the settings
    /// file and the data folder before anything else runs; every other path is built from them.
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Plain statics with no lock, shared by every thread that reads a path.
        /// </summary>
        private static string mInstallationDir;
        private static string mSettingsFile;
        private static string mSettingsFile2;
        private static string mServerInfo;

        public static string InstallationDir()
        {
            return mInstallationDir;
        }

        public static void InstallationDir(string path)
        {
            mInstallationDir = path;
        }

        public static string SettingsFile()
        {
            return mSettingsFile;
        }

        public static void SettingsFile(string path)
        {
            mSettingsFile = path;
        }

        public static void SettingsFile2(string path)
        {
            mSettingsFile2 = path;
        }

        public static string ServerInfo()
        {
            return mServerInfo;
        }

        public static void ServerInfo(string path)
        {
            mServerInfo = path;
        }

        public static string LogDir()
        {
            // With the installation folder C:\Agent on Windows this gives C:\Agent\Logs, and
            // GetLogDirectory returns exactly the same string.
            return Path.Combine(InstallationDir(), "Logs");
        }

        public static string GetLogDirectory()
        {
            return LogDir();
        }

        public static string DownloadDir()
        {
            // Downloads sit beside Logs, directly under the installation folder.
            return Path.Combine(InstallationDir(), "Downloads");
        }

        public static string GetAgentPath()
        {
            return InstallationDir();
        }

        public static string DORDETOAgentPath()
        {
            return InstallationDir();
        }

        public static string GetInstallFolder()
        {
            return InstallationDir();
        }

        public static string GetWorkingFolder()
        {
            return InstallationDir();
        }

        public static string GetDORDETOProgramDir()
        {
            return InstallationDir();
        }

        public static string WorkingDirectory()
        {
            return InstallationDir();
        }

        public static string GetBaseDirectory()
        {
            return InstallationDir();
        }

        public static string GetWorkingDirectory()
        {
            return InstallationDir();
        }

        public static string GetDORDETOProgramDataDir()
        {
            // The ServerInfo value is handed out as a folder here and in DataPath, not as a file.
            return ServerInfo();
        }

        public static string DataPath()
        {
            return ServerInfo();
        }

        public static string DORDETOAgentConfigPath()
        {
            // The ServerInfo value is used as the parent folder, so with D:\Data on Windows the
            // agent config path is D:\Data\agent.
            return Path.Combine(ServerInfo(), "agent");
        }
    }
}
