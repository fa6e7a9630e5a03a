/*
 * Gathers six kinds of device inventory. For each kind it asks the server for policy rules, runs
 * an external executable once per rule, and posts that executable's JSON output back as
 * "Device_Profile" data. Collect starts ThreadCollection on a background thread. That thread walks
 * the category list built by the constructor in order, one category and one rule at a time. Each
 * category owns three files in the working folder; they are deleted, rewritten and read within a
 * single rule's pass. Whichever way the run ends, it reports to the Scheduler that the Inventory
 * collection has finished.
 */
using SelbeRia;
using FileAccessHelper;
using JsonExtensions;
using Newtonsoft.Json.Linq;
using PathProvider;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;


namespace SelbeRia.Autoruns
{
    /// <summary>
    /// Collects Endpoint Profile data ("Device_Profile" at server side)
    /// </summary>
    public class InventoryCollector
    {
        /// <summary>
        /// One inventory category. Type is logged and written into the executable's request as
        /// "type". The three paths are the request file, the output file and the debug log.
        /// PolicyModule and PolicyEvent are sent to the server to select this category's rules.
        /// </summary>
        public class Inventory
        {
            public string Type { get; set; }
            public string SettingsPath { get; set; }
            public string ResultsPath { get; set; }
            public string LogsPath { get; set; }
            public string PolicyEvent { get; set; }
            public string PolicyModule { get; set; }

        }

        /// <summary>
        /// Filled once by the constructor and only read afterwards. List order is processing order:
        /// Software, Hardware, Services, Port, Processes, Network.
        /// </summary>
        private List<Inventory> m_Inventories;
        /// <summary>
        /// Holds the thread most recently started by Collect; each call replaces the reference.
        /// </summary>
        private Thread thdInventory;
 

        /// <summary>
        /// Each path is combined from AppPaths.GetWorkingFolder() when the object is constructed. A
        /// later change of working folder therefore does not move these files. Every category
        /// shares the module "LIVE INVENTORY" and differs only in its event, type and file prefix.
        /// </summary>
        public InventoryCollector()
        {

            m_Inventories = new List<InventoryCollector.Inventory>();
            m_Inventories.Add(new Inventory
            {
                Type = "Software",
                SettingsPath = Path.Combine(AppPaths.GetWorkingFolder(), "SoftwarePath.json"),
                ResultsPath = Path.Combine(AppPaths.GetWorkingFolder(), "SoftwarePath.xml"),
                LogsPath = Path.Combine(AppPaths.GetWorkingFolder(), "SoftwarePath.log"),
                PolicyModule = "LIVE INVENTORY",
                PolicyEvent = "SOFTWARE",
            });

            m_Inventories.Add(new Inventory
            {
                Type = "Hardware",
                SettingsPath = Path.Combine(AppPaths.GetWorkingFolder(), "HardwarePath.json"),
                ResultsPath = Path.Combine(AppPaths.GetWorkingFolder(), "HardwarePath.xml"),
                LogsPath = Path.Combine(AppPaths.GetWorkingFolder(), "HardwarePath.log"),
                PolicyModule = "LIVE INVENTORY",
                PolicyEvent = "HARDWARE",
            });

            m_Inventories.Add(new Inventory
            {
                Type = "Services",
                SettingsPath = Path.Combine(AppPaths.GetWorkingFolder(), "ServicesPath.json"),
                ResultsPath = Path.Combine(AppPaths.GetWorkingFolder(), "ServicesPath.xml"),
                LogsPath = Path.Combine(AppPaths.GetWorkingFolder(), "ServicesPath.log"),
                PolicyModule = "LIVE INVENTORY",
                PolicyEvent = "SERVICES",
            });

            m_Inventories.Add(new Inventory
            {
                Type = "Port",
                SettingsPath = Path.Combine(AppPaths.GetWorkingFolder(), "PortPath.json"),
                ResultsPath = Path.Combine(AppPaths.GetWorkingFolder(), "PortPath.xml"),
                LogsPath = Path.Combine(AppPaths.GetWorkingFolder(), "PortPath.log"),
                PolicyModule = "LIVE INVENTORY",
                PolicyEvent = "PORT",
            });

            m_Inventories.Add(new Inventory
            {
                Type = "Processes",
                SettingsPath = Path.Combine(AppPaths.GetWorkingFolder(), "ProcessesPath.json"),
                ResultsPath = Path.Combine(AppPaths.GetWorkingFolder(), "ProcessesPath.xml"),
                LogsPath = Path.Combine(AppPaths.GetWorkingFolder(), "ProcessesPath.log"),
                PolicyModule = "LIVE INVENTORY",
                PolicyEvent = "PROCESSES",
            });

            m_Inventories.Add(new Inventory
            {
                Type = "Network",
                SettingsPath = Path.Combine(AppPaths.GetWorkingFolder(), "NetworkPath.json"),
                ResultsPath = Path.Combine(AppPaths.GetWorkingFolder(), "NetworkPath.xml"),
                LogsPath = Path.Combine(AppPaths.GetWorkingFolder(), "NetworkPath.log"),
                PolicyModule = "LIVE INVENTORY",
                PolicyEvent = "NETWORK",
            });

            Console.WriteLine(String.Format("{0} Constructed", this.GetType().Name));
        }
        /// <summary>
        /// Returns at once. Because the thread is a background thread, it does not keep the process
        /// alive on shutdown.
        /// </summary>
        public void Collect()
        {
            thdInventory = new Thread(ThreadCollection);
            thdInventory.Name = "Inventory Thread";
            thdInventory.IsBackground = true;
            thdInventory.Start();
        }

        /// <summary>
        /// Public, so it can also be run synchronously on the caller's thread. The outer try covers
        /// the whole run, while the inner try covers each rule separately.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.InventoryCollector, "Started", false);

            try
            {
                SettingsProvider Set = SettingsProvider.GetInstance();
                AVLog.Log(LogSource.InventoryCollector, "Reading DeviceGuid", true);
                string DeviceId = Set.GetDeviceGuid();
                AVLog.Log(LogSource.InventoryCollector, "DeviceGuid: " + DeviceId + "------------------------------------------", false);
                // A null or empty device id stops the run before any category is processed.
                if (String.IsNullOrEmpty(DeviceId))
                {
                    AVLog.Log(LogSource.InventoryCollector, "Error: DeviceId is null", false);
                    return;
                }

                // The executable path is fixed for the whole run. Its existence is not checked
                // here, so a missing file only surfaces when Process.Start throws inside a rule.
                string ExePath = Path.Combine(AppPaths.GetWorkingFolder(), "MSCAgent.exe");
                AVLog.Log(LogSource.InventoryCollector, "Search for MSCAgent.exe: " + ExePath, true);

                foreach (Inventory Inventory in m_Inventories)
                {
                    AVLog.Log(LogSource.InventoryCollector, "Processing " + Inventory.Type, true);
                    AVLog.Log(LogSource.InventoryCollector, "Getting Native Policy", true);
                    // Read again for every category, so a server setting changed mid-run applies
                    // from the next category on.
                    string Server = Set.GetSetting("Server");
                    JObject Data = new JObject();
                    // The policy request names the device and this category's module and event.
                    // "reason" is sent as the string "5".
                    Data.Add("reason", "5");
                    Data.Add("deviceIdentifier", DeviceId);
                    Data.Add("policyModule", Inventory.PolicyModule);
                    Data.Add("policyEvent", Inventory.PolicyEvent);
                    JArray ResultResponse = null;
                    var Results = new APIClient(Server).Call(Data);
                    // A failed call, a blank body or an unparsable body all leave ResultResponse
                    // null. The empty catch hides JSON errors, so they surface only as the
                    // connection message below.
                    if (Results.Success && !string.IsNullOrWhiteSpace(Results.Result))
                    {
                        try
                        {
                            ResultResponse = JArray.Parse(Results.Result);

                        }
                        catch
                        {

                        }
                    }
                    // A null or empty rule array skips only this category; the outer loop moves on
                    // to the next one.
                    if (ResultResponse == null || (ResultResponse?.Count == 0))
                    {
                        AVLog.Log(LogSource.InventoryCollector, "Error connectiong with server for " + Inventory.Type + " Policy", false);
                        continue;
                    }

                    AVLog.Log(LogSource.InventoryCollector, String.Format("Json recived from server: {0} Rule", ResultResponse?.Count), false);

                    // One external run per rule. For example, if Software returns two rule
                    // objects, the executable runs twice over the same three files and two posts
                    // are made. The second rule's period is also the one left in the Scheduler.
                    foreach (JToken Result in ResultResponse)
                    {
                        try
                        {
                            JObject Rule = Result as JObject;
                            // Array elements that are not JSON objects are skipped without a log
                            // entry.
                            if (Rule != null)
                            {
                                JObject PolicySettings = JObjectExtensions.GetObjectProperty(Rule, "policy");
                                string Period = PolicySettings == null ? null : JObjectExtensions.GetStringProperty(PolicySettings, "period");
                                // Every inventory type sets the same Inventory interval, so the
                                // last rule processed for the last type decides it. Period is null
                                // when the rule has no "policy" object or no "period".
                                Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.Inventory, Period);

                                // Clearing the previous files matters because the File.Exists
                                // check after the run decides whether anything is sent. Without
                                // it, a run that writes no output would resend an earlier result.
                                if (File.Exists(Inventory.SettingsPath)) { File.Delete(Inventory.SettingsPath); }
                                if (File.Exists(Inventory.ResultsPath)) { File.Delete(Inventory.ResultsPath); }
                                if (File.Exists(Inventory.LogsPath)) { File.Delete(Inventory.LogsPath); }
                                
                                JObject request = new JObject();
                                // The request file tells the executable what to collect, where to
                                // write output and where to log. The "server" key carries the
                                // device id, not the server address.
                                request.Add("type", Inventory.Type);
                                request.Add("output", Inventory.ResultsPath);
                                request.Add("server", DeviceId);
                                request.Add("timeout", "600");
                                request.Add("debug", Inventory.LogsPath);

                                AVLog.Log(LogSource.InventoryCollector, "saving Inventory Settings to: " + Inventory.SettingsPath, true);
                                AVLog.Log(LogSource.InventoryCollector, "saving Inventory results to: " + Inventory.ResultsPath, true);
                                File.WriteAllText(Inventory.SettingsPath, request.ToString(Newtonsoft.Json.Formatting.None));
                                request = null;

                                AVLog.Log(LogSource.InventoryCollector, "Starting MSCAgent:---------------------", true);
                                AVLog.Log(LogSource.InventoryCollector, "Sending request", true);

                                ProcessStartInfo processStartInfo = new ProcessStartInfo(ExePath);
                                // The settings path is quoted so that a working folder containing
                                // spaces still arrives as one argument.
                                processStartInfo.Arguments = " -csr \"" + Inventory.SettingsPath + "\"";
                                processStartInfo.UseShellExecute = false;
                                processStartInfo.CreateNoWindow = true;

                                // Called with the same executable and settings paths just before
                                // the process starts.
                                ExternalTool.PrepareRun(ExePath, Inventory.SettingsPath);
                                Process MSCProcess = Process.Start(processStartInfo);
                                // Blocks this thread with no time limit until the executable
                                // exits. The exit code is not read; the only sign of success is a
                                // parsable output file.
                                MSCProcess.WaitForExit();
                                MSCProcess.Dispose();

                                AVLog.Log(LogSource.InventoryCollector, "Proccess Finished for Type: " + Inventory.Type + "-------------------------------------------", true);

                                // Send File

                                if (File.Exists(Inventory.ResultsPath))
                                {
                                    // The output is parsed as a single JSON object whatever its
                                    // extension. A parse failure leaves data null and is reported
                                    // as "Failed to parse data".
                                    string str = File.ReadAllText(Inventory.ResultsPath);
                                    JObject data = null;
                                    try
                                    {
                                        data = JObject.Parse(str);
                                    }
                                    catch (Exception)
                                    {

                                    }

                                    AVLog.Log(LogSource.InventoryCollector, "Parsing data", true);

                                    if (data != null)
                                    {
                                        // Adds the device's IP address to the collected object,
                                        // replacing any "ip_address" key the executable wrote.
                                        data["ip_address"] = DeviceInfo.GetInstance().GetIPAddress();

                                        // Envelope for the upload: a fixed "Device_Profile" type
                                        // with the collected object as "data".
                                        JObject PostData = new JObject();
                                        PostData.Add("type", "Device_Profile");
                                        PostData.Add("data", data);
                                        var AResult = new APIClient(SettingsProvider.GetInstance().GetSetting("Server")).Call(PostData);
                                        if (!AResult.Success)
                                        {
                                            AVLog.Log(LogSource.InventoryCollector, "Error connecting with server to send data", false);
                                            // Prefers the parsed Result text and falls back to the
                                            // Raw response when Result is null.
                                            AVLog.Log(LogSource.InventoryCollector, "Message: " + (AResult.Result ?? AResult.Raw), false);
                                        }
                                        else
                                        {
                                            AVLog.Log(LogSource.InventoryCollector, "Successfully sent data for: " + Inventory.Type + " inventory", false);
                                        }
                                        PostData = null;
                                        AResult = null;
                                    }
                                    else
                                    {
                                        AVLog.Log(LogSource.InventoryCollector, "Failed to parse data", false);
                                    }
                                    if (data != null) { data = null; }
                                   
                                }
                                MSCProcess.Dispose();
                                MSCProcess = null;

                                request = null;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception within one rule lands here, such as file access or
                            // process start failing. It is logged, and the loop continues with the
                            // next rule and then the remaining categories.
                            AVLog.Log(LogSource.InventoryCollector, "Error during parsing and collection Policy", false);
                            AVLog.Log(LogSource.InventoryCollector, ex.Message ?? "", false);
                            AVLog.Log(LogSource.InventoryCollector, ex.StackTrace ?? "", false);
                        }
                    }
                    // Clears the rule array before the next category builds its own request.
                    ResultResponse?.Clear();
                    ResultResponse = null;
                    Results = null;
                    Data = null;
                }
            }
            catch (Exception ex)
            {
                // Reached by failures outside the per-rule block, such as the settings or policy
                // calls throwing. Any remaining categories are not processed.
                AVLog.Log(LogSource.InventoryCollector, "Unknown Error", false);
                AVLog.Log(LogSource.InventoryCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.InventoryCollector, ex.StackTrace ?? "", false);

            }
            finally
            {
                // This runs after a normal finish, after a caught error and after the DeviceId
                // return above.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Inventory);
                // Logged after the Scheduler has been told the collection finished.
                AVLog.Log(LogSource.InventoryCollector, "Finished", false);
            }


        }

    }
}
