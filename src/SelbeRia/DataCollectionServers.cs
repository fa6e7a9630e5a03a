/*
 * Rotates the process-wide data collection server through a list read from settings on each call,
 * keeping the chosen address in static state for other code to read. ChangeCurrentServer rebuilds
 * the list, finds the current server in it, and moves to the next usable entry.
 * DecodeRawServerInfo turns each raw entry into a full address for comparison and storage. Any
 * exception is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Logger;
namespace SelbeRia
{
    public static class DataCollectionServers
    {
        /// <summary>
        /// Holds the decoded address; while empty, the next call seeds it with the raw primary
        /// setting.
        /// </summary>
        public static string CurrentServer = "";
        public static List<string> AvailableServers = new List<string>();
        /// <summary>
        /// Set only when a switch actually happens, so it stays null until the first one.
        /// </summary>
        public static DateTime? LastServerChangedTime;
        public static int ServerCheckIntervalMinutes = 60;
        public static void ChangeCurrentServer()
        {
          ErrorLogger.Log("Getting next server...", true);
          try
          {
            string setting = SettingsProvider.GetInstance().GetSetting("DataCollection.Servers.AllServers");
            if (!string.IsNullOrEmpty(setting))
            {
              ErrorLogger.Log("All Servers: " + setting, true);
              // Rebuilt on every call: primary first, then the comma-split entries in order.
              AvailableServers.Clear();
              AvailableServers.Add(SettingsProvider.GetInstance().GetSetting("DataCollection.Servers.PrimaryServer"));
              AvailableServers.AddRange(setting.Split(',').ToList());
              CurrentServer = string.IsNullOrEmpty(CurrentServer) ? SettingsProvider.GetInstance().GetSetting("DataCollection.Servers.PrimaryServer") : CurrentServer;
              ErrorLogger.Log("Current Servers List: " + string.Join(",", AvailableServers) + " are available serversList", false);
              // The current server is held decoded, so each entry is compared decoded.
              int index = AvailableServers.FindIndex(server => DecodeRawServerInfo(server) == CurrentServer);
              // Starting at the current index makes the loop skip the current entry. With [P, A,
              // B] and current A at 1 it picks B; with current B (the last entry) it restarts at 0
              // and picks P.
              if (index == -1 || index == AvailableServers.Count - 1)
                index = 0;
              ErrorLogger.Log("Selecting the server at index:" + AvailableServers.ElementAt(index) + " from serversList", false);
              for (int i = index; i < AvailableServers.Count; ++i)
              {
                // If every non-empty entry decodes to the current server, nothing changes and the
                // time is not updated.
                if (!CurrentServer.Equals(DecodeRawServerInfo(AvailableServers[i])) && !string.IsNullOrEmpty(AvailableServers[i]))
                {
                  CurrentServer = AvailableServers[i];
                  CurrentServer = DecodeRawServerInfo(CurrentServer);
                  LastServerChangedTime = DateTime.Now;
                  break;
                }
              }
              ErrorLogger.Log("Current Server: " + CurrentServer, false);
            }
            else
              ErrorLogger.Log("No server found in config to change servers.", false);
          }
          catch (Exception ex)
          {
            ErrorLogger.Log("Inside catch block.", false);
            ErrorLogger.Log("Error getting server:" + ex.Message, false);
            ErrorLogger.Log("Stack Trace:" + ex.StackTrace, false);
          }
        }
        private static string DecodeRawServerInfo(string rawServer)
        {
          string server = rawServer.Trim();
          try
          {
            string[] settingPieces = SettingsProvider.GetInstance().GetSetting("DataCollection.Servers.AllServers").Split('/');
            if (!server.StartsWith("http"))
              server = settingPieces[0] + "//" + server;
            // Tests rawServer rather than server, since the http prefix added above already
            // contains a colon.
            if (!rawServer.Contains(":"))
              server = server + ":" + settingPieces[3] + ":" + settingPieces[4];
          }
          catch (Exception ex)
          {
            // Fewer than five slash-separated pieces makes the indexing throw, so the primary
            // server is returned instead.
            server = SettingsProvider.GetInstance().GetSetting("DataCollection.Servers.PrimaryServer");
            ErrorLogger.Log("Exception in DecodeRawServerInfo.", false);
            ErrorLogger.Log("Error getting server:" + ex.Message, false);
            ErrorLogger.Log("Stack Trace:" + ex.StackTrace, false);
          }
          return server;
        }
    }
}
