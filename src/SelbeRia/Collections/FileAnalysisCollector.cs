/*
 * Runs file-hash check jobs that a gateway API hands out for this device, on a background thread.
 * Collect starts CollectionWorker, which requests the job list, and for each job asks ShouldUpdate
 * whether it is due. For each file in a due job it writes a JSON config and runs a PowerShell
 * checker script, waiting for it to exit before the next file. The detection file in the data
 * folder holds each job id's last_updated time; GetSettings reads it for ShouldUpdate and
 * UpdateSettings writes it after a job. The worker's finally block reports the collection finished
 * to the Scheduler.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;   
using System.Globalization;
using System.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using JsonExtensions;
using StringUtilities;


namespace SelbeRia.Collections
{
    /// <summary>
    /// Each Collect call starts a fresh worker thread, and all workers share the detection file
    /// path set in the constructor.
    /// </summary>
    public class FileAnalysisCollector
    {


        /// <summary>
        /// Holds only the most recently started worker; a second Collect call replaces this
        /// reference while an earlier worker may still run.
        /// </summary>
        Thread analyzeFileThread;
        /// <summary>
        /// JSON object keyed by job id, each value an object with a last_updated time, e.g.
        /// {"job7":{"last_updated":...}}.
        /// </summary>
        string detectionFile;
        bool simulationModeFileAnalyzerDebug=false;

        /// <summary>
        /// Constructor
        /// </summary>
        public FileAnalysisCollector()
        {
            detectionFile = Path.Combine(PathProvider.AppPaths.DataPath(), "filehashanalysis.json");
            // True only when the flag file exists and its trimmed, lower-cased text is exactly
            // "true"; the && stops the read when the file is absent.
            simulationModeFileAnalyzerDebug = File.Exists(Path.Combine(PathProvider.AppPaths.WorkingDirectory(), "simulationmodedebugfileorlinkanalyzer")) && File.ReadAllText(Path.Combine(PathProvider.AppPaths.WorkingDirectory(), "simulationmodedebugfileorlinkanalyzer")).Trim().ToLower()=="true";
            System.Console.WriteLine("Found FileHashAnalyzer Collector");
        }

        /// <summary>
        /// Collect
        /// </summary>
        public void Collect()
        {
            analyzeFileThread = new Thread(CollectionWorker);
            analyzeFileThread.Name = "DORDETO Service File hash Analysis";
            // As a background thread it does not keep the process alive once foreground threads
            // end.
            analyzeFileThread.IsBackground = true;
            analyzeFileThread.Start();

        }


        /// <summary>
        /// CollectionWorker
        /// </summary>
        private void CollectionWorker()
        {
            AVLog.Log(LogSource.FileAnalysisCollector, "Starting File Hash Analysis", false);
            try
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Connecting to API for File Hashes", true);
                string guid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.FileAnalysisCollector, "Device Guid " + guid, false);
                // Without a device GUID no request is sent; the finally block still reports the
                // collection finished.
                if(string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, "Device GUID is not specified", false);
                    return;
                }

                AVLog.Log(LogSource.FileAnalysisCollector, "Connecting to API for checking File hashes", true);
                string gatewayURL = SettingsProvider.GetInstance().GetSetting(Settings.KEY_GATEWAY_SERVICE_URL);
                // Request body for the gateway; the service_type value selects the file-hash job
                // list.
                JObject apiCallJson = new JObject();
                apiCallJson.Add("service_type", "checkfilehash");
                apiCallJson.Add("device_guid", guid);
                apiCallJson.Add("id", "dordeto_check_file_hash_");
                apiCallJson.Add("payload", "check_file_hash");
                
                JArray resultArray = null;
                APIClient apiClient = new APIClient(gatewayURL);
                ApiResult apiResult = apiClient.Call(apiCallJson);

                // A failed call or blank result leaves resultArray null, and a parse error is
                // swallowed with the same effect, so both end at the empty-result return below.
                if(apiResult.Success && !String.IsNullOrWhiteSpace(apiResult.Result))
                {
                    try
                    {
                        resultArray = JArray.Parse(apiResult.Result);
                    }
                    catch(Exception ex) { }
                }

                if (resultArray == null || resultArray.Count == 0)
                {
                    AVLog.Log(LogSource.FileAnalysisCollector, "No file Hashes received", false);
                    return;
                }

                AVLog.Log(LogSource.FileAnalysisCollector, string.Format("Checking [{0}] file hash objects", resultArray.Count), false);
                foreach (JToken token in resultArray)
                {
                    try
                    {
                        // Elements that are not JSON objects are passed over without a log line.
                        if (token is JObject tokenJSON)
                        {
                            if (tokenJSON != null)
                            {
                                JObject intervalPayload = JObjectExtensions.GetObjectProperty(tokenJSON, "payload");
                                // Runs for every object job before its payload is checked, so the
                                // job processed last sets the interval left behind. A job with no
                                // payload passes null.
                                Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.FileAnalysis, intervalPayload == null ? null : JObjectExtensions.GetStringProperty(intervalPayload, "interval"));

                                // The job id keys the detection file entry used by ShouldUpdate
                                // and UpdateSettings.
                                string id = JObjectExtensions.GetStringProperty(tokenJSON, "flect_id");
                                AVLog.Log(LogSource.FileAnalysisCollector, "Performing Check for File hash job - ["+id +"]", true);

                                JObject payload = JObjectExtensions.GetObjectProperty(tokenJSON, "payload");
                                if (payload == null)
                                {
                                    AVLog.Log(LogSource.FileAnalysisCollector, "No Payload specified for "+id, false);
                                    continue;
                                }

                                // A missing freq or execution_time reaches ShouldUpdate as null.
                                if (!ShouldUpdate(id, payload["freq"]?.ToString(), payload["execution_time"]?.ToString()))
                                {
                                    AVLog.Log(LogSource.FileAnalysisCollector, "Should Not update for "+id, false);
                                    continue;
                                }

                                // Starts empty so a missing or non-array "files" value makes the
                                // job skip at the count check below.
                                JArray filesArray = new JArray();
                                JToken jTokenFiles = payload["files"];
                                if (jTokenFiles != null)
                                {
                                    if (jTokenFiles.Type == JTokenType.Array)
                                    {
                                        filesArray = (JArray)payload["files"];
                                    }
                                }

                                // A skipped job never reaches UpdateSettings, so it stays due on
                                // the next pass.
                                if (filesArray == null || filesArray.Count == 0)
                                {
                                    AVLog.Log(LogSource.FileAnalysisCollector, "No files found in Payload for " + id, false);
                                    continue;
                                }


                                // The script and template paths are the same for every file in the
                                // job; only the per-file paths below vary.
                                string executablePath = Path.Combine(PathProvider.AppPaths.WorkingDirectory(), "CalbetroFileCheck.ps1");
                                string exeTemplatePath = Path.Combine(PathProvider.AppPaths.WorkingDirectory(), "filehashchecker.txtconfig.template");
                                // Cast<JObject> throws on a non-object element; that exception
                                // reaches the per-job catch, ending this job and skipping its
                                // UpdateSettings.
                                foreach (JObject tokenJSONFile in filesArray.Cast<JObject>())
                                {
                                    try
                                    {
                                        string templateJSONFileLocation = Path.Combine(PathProvider.AppPaths.WorkingDirectory(), "" + JObjectExtensions.GetStringProperty(tokenJSONFile, "flect_id") + ".json");
                                        string templateExeFileLocation = Path.Combine(PathProvider.AppPaths.WorkingDirectory(), "" + JObjectExtensions.GetStringProperty(tokenJSONFile, "flect_id") + ".txtconfig");
                                        string outputFileLocation = Path.Combine(PathProvider.AppPaths.WorkingDirectory(), "CalbetroFileCheck-" + JObjectExtensions.GetStringProperty(tokenJSONFile, "flect_id") + ".txt");

                                        // Rejects a file whose flect_id would place any of the
                                        // three files outside the working directory, e.g. an id of
                                        // "..\x" resolves "..\x.json" to the parent folder and
                                        // fails the check.
                                        if (!IsInsideFolder(PathProvider.AppPaths.WorkingDirectory(), templateJSONFileLocation)
                                            || !IsInsideFolder(PathProvider.AppPaths.WorkingDirectory(), templateExeFileLocation)
                                            || !IsInsideFolder(PathProvider.AppPaths.WorkingDirectory(), outputFileLocation))
                                        {
                                            AVLog.Log(LogSource.FileAnalysisCollector, "Invalid file id in Payload for " + id, false);
                                            continue;
                                        }


                                        AVLog.Log(LogSource.FileAnalysisCollector, "FileCheckerLocation " + executablePath, true);
                                        AVLog.Log(LogSource.FileAnalysisCollector, "FileConfig2Location " + exeTemplatePath, true);
                                        AVLog.Log(LogSource.FileAnalysisCollector, "Template Json Path " + templateJSONFileLocation, true);

                                        // The checker is a PowerShell script, so PowerShell runs it.
                                        ProcessStartInfo CalbetroFileHashChecker = new ProcessStartInfo("powershell.exe");

                                        // Removing old files first means an output file from an
                                        // earlier run cannot be logged as this run's result.
                                        if (File.Exists(templateJSONFileLocation))
                                        {
                                            File.Delete(templateJSONFileLocation);
                                        }

                                        if (File.Exists(templateExeFileLocation))
                                        {
                                            File.Delete(templateExeFileLocation);
                                        }

                                        if (File.Exists(outputFileLocation))
                                        {
                                            File.Delete(outputFileLocation);
                                        }


                                        AVLog.Log(LogSource.FileAnalysisCollector, "Template post apicall Json Path " + templateExeFileLocation, true);

                                        // Job-level fields plus this one file entry, embedded in
                                        // the config under the "simulationMode" key.
                                        JObject jObject = new JObject();
                                        jObject.Add("file_path", tokenJSON["file_path"]);
                                        jObject.Add("flect_id", (JObjectExtensions.GetStringProperty(tokenJSON, "flect_id")));
                                        jObject.Add("orchestrator_id", (JObjectExtensions.GetStringProperty(tokenJSON, "orchestrator_id")));
                                        jObject.Add("id", (JObjectExtensions.GetStringProperty(tokenJSON, "id")));
                                        jObject.Add("file", tokenJSONFile);


                                        // The config the script receives: outputPath is where its
                                        // result is read back below, inputPath names the shared
                                        // template and configPath the per-file .txtconfig path.
                                        JObject exeConfig = new JObject();
                                        exeConfig.Add("serviceType", "checkfilehash");
                                        exeConfig.Add("deviceGuid", guid);
                                        exeConfig.Add("machineName", Environment.MachineName);
                                        exeConfig.Add("inputPath", exeTemplatePath);
                                        exeConfig.Add("outputPath", outputFileLocation);
                                        exeConfig.Add("configPath", templateExeFileLocation);
                                        exeConfig.Add("gatewayServiceUrl", SettingsProvider.GetInstance().GetSetting(Settings.KEY_GATEWAY_SERVICE_URL));
                                        exeConfig.Add("simulationMode", jObject);
                                        exeConfig.Add("processDelayVariesInHours", SettingsProvider.GetInstance().GetSetting(Settings.KEY_FLECT_PROCESS_DELAY_VARIES_IN_HOURS));
                                        exeConfig.Add("agentType", "service");


                                        // Formatting.None writes the config as a single line of
                                        // JSON.
                                        File.WriteAllText(templateJSONFileLocation, exeConfig.ToString(Formatting.None));

                                        AVLog.Log(LogSource.FileAnalysisCollector, "Template post apicall Json Path", true);
                                        AVLog.Log(LogSource.FileAnalysisCollector, "Template post apicall output Json Path", true);


                                        // Paths are quoted so spaces survive; -ExecutionPolicy
                                        // Bypass applies to this PowerShell process only.
                                        CalbetroFileHashChecker.Arguments = "-ExecutionPolicy Bypass -File \"" + executablePath + "\" \"" + templateJSONFileLocation + "\"";
                                        // UseShellExecute must be false for CreateNoWindow to take
                                        // effect.
                                        CalbetroFileHashChecker.UseShellExecute = false;
                                        CalbetroFileHashChecker.CreateNoWindow = true;

                                        FileAccessHelper.ExternalTool.EnsureAccess(executablePath, templateJSONFileLocation);

                                        using Process FileHashCheckerProcess = Process.Start(CalbetroFileHashChecker);

                                        // Waits with no time limit, so files run one after another
                                        // and the job, and the whole collection, finishes only
                                        // after each script has exited.
                                        FileHashCheckerProcess.WaitForExit();
                                        AVLog.Log(LogSource.FileAnalysisCollector, "Called file hash service", true);



                                        // The output is only logged here; its content does not
                                        // change what this code does next.
                                        if (File.Exists(outputFileLocation))
                                        {
                                            string outputContent = File.ReadAllText(outputFileLocation);
                                            AVLog.Log(LogSource.FileAnalysisCollector, "Output: ", true);
                                            AVLog.Log(LogSource.FileAnalysisCollector, "-------------" + outputContent, true);
                                        }

                                        FileHashCheckerProcess.Dispose();


                                    }
                                    catch (Exception)
                                    {
                                        throw;
                                    }
                                }

                                // Reached only when every file of the job ran without an
                                // exception, so a failure leaves the old time and the job due
                                // again.
                                UpdateSettings(id);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.FileAnalysisCollector, "Exception in server check thread", false);
                        AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
                    }
                }
                if(resultArray != null)
                {
                    resultArray.Clear();
                    resultArray = null;
                }
                apiResult = null;
                apiCallJson = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Exception in Collection of SERVERCHECK Worker Thread ", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, e.StackTrace ?? "", false);
            }
            finally
            {
                // Reached after the job loop, a caught exception and the early returns for a
                // missing GUID or an empty result.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.FileAnalysis);

                AVLog.Log(LogSource.FileAnalysisCollector, "Completed File Hash Analysis", false);
            }
        }

        /// <summary>
        /// Should Update
        /// </summary>
        private bool ShouldUpdate(string id, string freq, String timeline)
        {
            // Stays false when anything before the first assignment throws, e.g. an unparseable
            // stored time, so such a job is not run.
            bool shouldUpdate = false;
            try
            {

                AVLog.Log(LogSource.FileAnalysisCollector, "Frequency of execution " + freq + " seconds", true);

                // Null when the job has no entry yet, the file is missing or reading it failed.
                string lastUpdatedTime = GetSettings(id);
                AVLog.Log(LogSource.FileAnalysisCollector, "Last Updated Time " + lastUpdatedTime, true);

                if (!TextHelper.IsBlank(lastUpdatedTime))
                {
                    DateTime updatedDate = DateTime.Parse(lastUpdatedTime);

                    // Comparisons are strict: last run at day 0 10:00 with "P1W" becomes due only
                    // once the current time passes day 7 10:00.
                    if ("P1M".Equals(freq))
                    {
                        shouldUpdate = DateTime.Now > updatedDate.AddDays(30);
                    }
                    else if ("P1W".Equals(freq))
                    {
                        shouldUpdate = DateTime.Now > updatedDate.AddDays(7);
                    }
                    else if("P1D".Equals(freq))
                    {
                        shouldUpdate = DateTime.Now > updatedDate.AddDays(1);
                    }
                    else
                    {
                        // Any other frequency, including one not in this list or none, makes the
                        // job due on every pass.
                        shouldUpdate = true;
                    }

                }
                else
                {
                    // No stored time means the job has never run here, so it is due.
                    shouldUpdate = true;
                }

                AVLog.Log(LogSource.FileAnalysisCollector, string.Format("Should Update: {0}", shouldUpdate), false);

                if (shouldUpdate)
                {
                    // The execution_time window is checked only after the frequency test passed,
                    // so it can only turn a due job into a not-due one.
                    if (!TextHelper.IsBlank(timeline))
                    {
                        try
                        {
                            // The two times are joined by the dash after the first one's "Z"; the
                            // times hold dashes of their own.
                            string[] dateTimeValues = System.Text.RegularExpressions.Regex.Split(timeline, "(?<=Z)-");
                            // The value is a start and end time in the yyyy-MM-ddTHH:mm:ssZ form
                            // joined by one dash; the split must give exactly two parts.
                            if (dateTimeValues.Length == 2)
                            {
                                DateTime startTime = DateTime.ParseExact(dateTimeValues[0], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                                DateTime endTime = DateTime.ParseExact(dateTimeValues[1], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

                                // Both ends are inclusive: the job is due at the exact start or
                                // end second.
                                shouldUpdate = (DateTime.Now >= startTime) && (DateTime.Now <= endTime);
                            }
                            else
                            {
                                // Any other part count is treated like a parse failure and caught
                                // below, making the job not due.
                                throw new Exception("Invalide Start and End Date");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any malformed window makes the job not due rather than letting it
                            // run outside the window.
                            shouldUpdate = false;
                            AVLog.Log(LogSource.FileAnalysisCollector, "File Hash is not in the specified executionTime interval " + timeline + "", false);
                            AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                            AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
                        }
                    }
                    AVLog.Log(LogSource.FileAnalysisCollector, string.Format("Should Update after freq and execution time:{0}", shouldUpdate), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Error Dtermining Should Update", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
            }
            return shouldUpdate;
        }


        /// <summary>
        /// Compares full paths ordinal and case-insensitively. The base gets a trailing separator
        /// so a base of C:\work does not match C:\work2\a.json. An empty base means the current
        /// directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullBase.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            // Path.GetFullPath has already resolved ".." segments, so the prefix test sees the
            // real location.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the job's last_updated as a UTC JSON time string, or null when the file, the key
        /// or the field is absent or reading fails (failures are logged).
        /// </summary>
        private string GetSettings(string key)
        {
            string lastUpdatedTime = null;

            try
            {
                if (File.Exists(detectionFile))
                {
                    string json = File.ReadAllText(detectionFile);
                    // If the file holds anything but a JSON object this is null, the indexer below
                    // throws, and the catch returns null.
                    JObject jObject = JsonConvert.DeserializeObject(json) as JObject;

                    JToken jToken = jObject[key];
                    if (jToken != null)
                    {
                        var lastUpdated = jToken["last_updated"];
                        // The cast works because Json.NET reads ISO date strings as date tokens by
                        // default; the value is turned to UTC before formatting.
                        lastUpdatedTime = lastUpdated != null ? DateTimeExt.ToJSONTime(((DateTime)lastUpdated).ToUniversalTime()) : lastUpdatedTime;
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Error getting settings", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
            }
            return lastUpdatedTime;
        }

        /// <summary>
        /// Records the current UTC time as the job's last_updated, creating the file or the job's
        /// entry if needed; errors are logged and the old value stays.
        /// </summary>
        private void UpdateSettings(string key)
        {
            try
            {
                string currentTime = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());
                if (!File.Exists(detectionFile))
                {
                    // Creates the data folder if missing; an existing folder is left as it is.
                    Directory.CreateDirectory(PathProvider.AppPaths.DataPath());

                    JObject entry = new JObject
                    {
                           { "last_updated", currentTime }
                    };

                    JObject jobs = new JObject
                    {
                           { key, entry }
                    };

                    File.WriteAllText(detectionFile, jobs.ToString());
                }
                else
                {
                    JObject jObject = JsonConvert.DeserializeObject(File.ReadAllText(detectionFile)) as JObject;
                    JToken jTokenJob = jObject[key];
                    // An existing entry without last_updated is left unchanged and the file is
                    // rewritten with the same content.
                    if (jTokenJob != null)
                    {
                        JToken jTokenLastUpdated = jTokenJob["last_updated"];
                        if (jTokenLastUpdated != null)
                        {
                            jTokenLastUpdated.Replace(currentTime);
                        }
                    }
                    else
                    {
                        JObject entry = new JObject
                        {
                           { "last_updated", currentTime }
                        };

                        jObject.Add(key, entry);
                    }

                    // The whole object is rewritten, keeping other jobs' entries.
                    File.WriteAllText(detectionFile, jObject.ToString());
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "Error updating settings", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "", false);
            }
        }

    }
}
