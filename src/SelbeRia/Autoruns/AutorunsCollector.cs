/*
 * Runs one background pass of autoruns collection: it reads the device GUID, asks the API for
 * autoruns policies, and for each policy object runs Autoruns_Adapter.exe and uploads what it
 * produced. Collect only starts the thread, and ThreadCollection does all the work.
 * ThreadCollection ends by calling Scheduler.CollectionFinished for the Autoruns type from its
 * finally block, including after early returns and caught exceptions. Data passes to the adapter
 * through files in the install folder: a request JSON whose path is the sole argument, and an
 * output file the adapter writes and this code reads back, parses and posts. A failure within one
 * policy is logged, and the loop moves on to the next.
 */
using JsonExtensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.ServiceProcess;
using System.Threading;

namespace SelbeRia.Autoruns
{
    /// <summary>
    /// Holds no state besides the thread handle; the constructor only prints the chosen-adapter
    /// message to the console.
    /// </summary>
    public class AutorunsCollector
    {
        /// <summary>
        /// Refers to the thread from the latest Collect call and is not read again once that thread
        /// has started.
        /// </summary>
        Thread AutorunsCollectorThread;

        public AutorunsCollector()
        {
            System.Console.WriteLine("<ADAPTER>Autoruns Collection has been chosen.");
        }

        public void Collect()
        {
            // Collect returns as soon as the thread is started; completion is signalled through
            // Scheduler.CollectionFinished at the end of ThreadCollection, not by this method.
            AutorunsCollectorThread = new Thread(new ThreadStart(ThreadCollection));
            AutorunsCollectorThread.Name = "ThreadCollection";
            AutorunsCollectorThread.IsBackground = true; // lets the service stop without waiting for this thread.
            AutorunsCollectorThread.Start();
        }

        /// <summary>
        /// Can also be called directly on the caller's thread, where it blocks until the adapter
        /// for every policy has exited.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.AutorunsCollector, "In ThreadCollection", false);

            try
            {
                AVLog.Log(LogSource.AutorunsCollector, "Getting the GUID", true);
                var guid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.AutorunsCollector, "GUID = [" + guid + "]", false);

                // An early return here still reaches the finally block, so the scheduler is told
                // this run finished.
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.AutorunsCollector, "No guid... exiting collector", false);
                    return;
                }

                AVLog.Log(LogSource.AutorunsCollector, "Getting the policy...", true);
                var cdomain = SettingsProvider.GetInstance().GetSetting("cdomain");
                var json = new JObject();
                json.Add("Op", "getAutorunsPolicy");
                json.Add("GUID", guid);
                json.Add("TPE_MODE", "TPE_LIVE");
                json.Add("DORDETO_NS", "DORDETO");

                JArray policies = null;
                // The policy request carries the GUID and fixed mode and namespace values; only a
                // successful call with a non-blank body is parsed.
                var result = new APIClient(cdomain).Call(json);
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    // A body that is not a JSON array leaves policies null, and the check below
                    // then ends the run.
                    try { policies = JArray.Parse(result.Result); } catch { }
                }

                // Both an unparseable body and an empty array end the run here, before any adapter
                // is launched.
                if (policies == null || policies.Count == 0)
                {
                    AVLog.Log(LogSource.AutorunsCollector, "No Autoruns get policy... exiting collector", false);
                    return;
                }
                AVLog.Log(LogSource.AutorunsCollector, $"Got {policies.Count} policy/policies", false);

                foreach (var policyToken in policies)
                {
                    try
                    {
                        var policy = policyToken as JObject;
                        // Array entries that are not objects, such as strings or numbers, are
                        // skipped without logging.
                        if (policy == null) continue;

                        var polSettings = JObjectExtensions.GetObjectProperty(policy, "SETTINGS");
                        // Passes null when the policy has no SETTINGS object; this runs once per
                        // policy before the adapter starts, so it happens even if the launch later
                        // fails.
                        Scheduler.Instance.SetCollectionInterval(
                            Scheduler.CollectionType.Autoruns, polSettings == null
                            ? null
                            : JObjectExtensions.GetStringProperty(polSettings, "COLLECTION_INTERVAL")
                        );

                        // ------------------------------
                        // 1) Launch Autoruns_Adapter.exe
                        // ------------------------------
                        var autorunsBinary = Path.Combine(
                            PathProvider.AppPaths.GetInstallFolder(),
                            "Autoruns_Adapter.exe"
                        );

                        // We define a single JSON file for the request
                        var requestJsonPath = Path.Combine(
                            PathProvider.AppPaths.GetInstallFolder(),
                            "autoruns_request.json"
                        );

                        // The adapter writes the collected data to this file
                        var autorunsOutputPath = Path.Combine(
                            PathProvider.AppPaths.GetInstallFolder(),
                            "autoruns_output.txt"
                        );

                        // All policies share these four paths; because each adapter run is awaited
                        // before the next policy begins, two runs never use the files at the same
                        // time.
                        var autorunsLogPath = Path.Combine(
                            PathProvider.AppPaths.GetInstallFolder(),
                            "autoruns_log.txt"
                        );

                        AVLog.Log(LogSource.AutorunsCollector, "Using autorunsBinary = " + autorunsBinary, true);
                        AVLog.Log(LogSource.AutorunsCollector, "Using requestJsonPath = " + requestJsonPath, true);

                        // Prepare the Process
                        var psi = new ProcessStartInfo(autorunsBinary);

                        // Removing leftovers first means an output file from an earlier run cannot
                        // be read and uploaded if the adapter fails to write a new one.
                        if (File.Exists(requestJsonPath)) { File.Delete(requestJsonPath); }
                        if (File.Exists(autorunsOutputPath)) { File.Delete(autorunsOutputPath); }
                        if (File.Exists(autorunsLogPath)) { File.Delete(autorunsLogPath); }

                        AVLog.Log(LogSource.AutorunsCollector, "Using autorunsOutputPath = " + autorunsOutputPath, true);

                        // Build request JSON
                        var requestJson = new JObject
                        {
                            ["DORDETO_NS"] = "DORDETO",
                            ["install_folder"] = Path.Combine(PathProvider.AppPaths.GetInstallFolder(), "Autoruns"),
                            ["cdomain"] = SettingsProvider.GetInstance().GetSetting("cdomain") ?? "https://cloud.example",
                            ["ApiVersion"] = "103",
                            ["output_path"] = autorunsOutputPath,
                            ["GUID"] = guid,
                            ["ReportedDate"] = "yyyy-MM-dd HH:mm:ss",
                            ["log_path"] = autorunsLogPath
                        };

                        // Written compact before the process starts, because the adapter receives
                        // only this file's path.
                        File.WriteAllText(requestJsonPath, requestJson.ToString(Formatting.None));
                        AVLog.Log(LogSource.AutorunsCollector, "Request JSON written", true);
                        AVLog.Log(LogSource.AutorunsCollector, "Writing request JSON...", true);

                        // Start the exe and wait (with logging)
                        psi.Arguments = $"\"{requestJsonPath}\"";
                        // Starting the exe directly lets CreateNoWindow take effect; the quoted
                        // argument keeps an install folder path with spaces as one argument.
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        // no RedirectStandardOutput or RedirectStandardError here

                        // these are your JSON and collector paths
                        FileAccessHelper.ExternalTool.LogCommandLine(autorunsBinary, requestJsonPath);

                        // A missing or unlaunchable binary throws here, which the per-policy catch
                        // logs before moving to the next policy.
                        var proc = Process.Start(psi);
                        // Waits without a timeout, and the exit code is not inspected, so success
                        // is judged solely by the output file below.
                        proc.WaitForExit();

                        AVLog.Log(LogSource.AutorunsCollector, "Exiting", true);

                        // At this point, the collected JSON is in autorunsOutputPath
                        // ------------------------------
                        // 2) Send the gathered data to the CS API
                        // ------------------------------
                        if (File.Exists(autorunsOutputPath))
                        {
                            // Reached only when the adapter left an output file; without one, the
                            // upload is skipped without a log entry.
                            string outputRaw = File.ReadAllText(autorunsOutputPath);

                            JObject autorunsOutput = null;
                            // The output must be a single JSON object; any parse error is
                            // swallowed and leaves autorunsOutput null, so nothing is sent for
                            // this policy.
                            try
                            {
                                autorunsOutput = JObject.Parse(outputRaw);
                            }
                            catch(Exception)
                            {

                            }

                            AVLog.Log(LogSource.AutorunsCollector, "Read standard output", false);

                            if (autorunsOutput != null)
                            {
                                var sendJson = new JObject
                                {
                                    ["Op"] = "receiveAutorunsData",
                                    ["Data"] = autorunsOutput
                                };

                                // The parsed output is embedded as the Data property; unlike the
                                // policy request, this message has no top-level GUID field.
                                var sendResult = new APIClient(SettingsProvider.GetInstance().GetSetting("cdomain")).Call(sendJson);
                                if (!sendResult.Success)
                                {
                                    AVLog.Log(LogSource.AutorunsCollector, "send_api_return is a fail", false);
                                    // Falls back from Result to Raw when Result is null, so the
                                    // log shows whatever the client captured.
                                    AVLog.Log(LogSource.AutorunsCollector, "Calling... " + (sendResult.Result ?? sendResult.Raw), false);
                                }
                                else
                                {
                                    AVLog.Log(LogSource.AutorunsCollector, "send_api_return is a success", false);
                                }
                                sendJson = null;
                                sendResult = null;
                            }
                            if (autorunsOutput != null)
                            {
                                autorunsOutput = null;
                            }
                        }

                        // Disposing releases the process handle once the output has been handled;
                        // the null assignments that follow only drop references.
                        proc.Dispose();
                        proc = null;
                        requestJson = null;
                        policy = null;
                    }
                    catch (System.Exception e)
                    {
                        // Contains an exception from one policy so the remaining policies are
                        // still processed.
                        AVLog.Log(LogSource.AutorunsCollector, "EXCEPTION for a given policy", false);
                        AVLog.Log(LogSource.AutorunsCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.AutorunsCollector, e.StackTrace ?? "", false);
                    }
                }

                // Always true here, since a null list returned earlier; clearing only drops the
                // parsed tokens.
                if(policies != null)
                {
                    policies.Clear();
                    policies = null;
                }
                result = null;
                json = null;
                // ------------------------------------------------
                // End final Loop & block for each policy record
                // ------------------------------------------------
            }
            catch (System.Exception e)
            {
                // Catches failures outside the per-policy loop, such as in the GUID lookup, the
                // policy API call or the scheduler calls.
                AVLog.Log(LogSource.AutorunsCollector, "EXCEPTION inside ThreadCollection", false);
                AVLog.Log(LogSource.AutorunsCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.AutorunsCollector, e.StackTrace ?? "", false);
            }
            finally
            {
                // Let the scheduler know we're done with this iteration, also after an early return
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Autoruns);
                // Logged after CollectionFinished, so this message marks that the scheduler has
                // already been notified.
                AVLog.Log(LogSource.AutorunsCollector, "ThreadCollection finished", false);
            }
        }
    }
}
