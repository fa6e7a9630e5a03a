/*
 * Collects Windows event-log data by asking the server API which event-log configurations are
 * enabled for this device, then running an external logger program once per configuration. Collect
 * starts ThreadCollection on a background thread, and ThreadCollection always reports back to the
 * Scheduler when it ends, whether it succeeded, returned early or failed. For each configuration,
 * a JSON config file is written, the logger is started with that file's path and awaited, and its
 * flags file is logged. Other helpers turn event records into JSON for upload, keep per-channel
 * last-processed times in a shared JSON file, and build filter strings from JSON queries.
 */
using SelbeRia;
using SelbeRia.Collections;
using JsonExtensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Xml.Linq;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Holds per-instance state set once in the constructor; the time helpers share
    /// evtLastUpdatedFile and newlyCreatedTimeOffset.
    /// </summary>
    public class EventLogCollector
    {
        private System.Threading.Thread collectingThread;
        private static EventLogCollector _instance;
        /// <summary>
        /// JSON file shaped as { "&lt;channel&gt;": { "LastProcessedTime": &lt;time&gt; } }, read
        /// by GetEvtLastUpdatedTimeString and rewritten by RecordEvtLastUpdatedTime.
        /// </summary>
        private string evtLastUpdatedFile;
        /// <summary>
        /// When true, ReportEvtData also writes each upload request to a file under EventLogData.
        /// </summary>
        private bool isInDebugMode;
        /// <summary>
        /// Milliseconds from the Unix epoch to one second before this instance was built, rounded
        /// to a whole number; it is the default look-back used by GetEvtLastUpdatedTimeString.
        /// </summary>
        private long newlyCreatedTimeOffset;

        public EventLogCollector()
        {
            // The one-second step back is taken before converting to UTC, so the stored offset
            // trails construction time by a second.
            DateTime dateTime = DateTime.Now.AddSeconds(-1.0).ToUniversalTime();
            evtLastUpdatedFile = Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDataDir(), "ap_eventlogtime.txt");
            string path = Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDir(), "debug");
            // Debug mode is on only if a file named "debug" exists in the program directory and
            // its content, trimmed and lowercased, is "true"; " TRUE\r\n" qualifies, while "yes"
            // or an empty file does not.
            isInDebugMode = File.Exists(path) && File.ReadAllText(path).Trim().ToLower() == "true";
            // Casting the UTC DateTime to DateTimeOffset keeps a zero offset, so the difference
            // with the epoch is taken in UTC.
            TimeSpan timeSpan = (DateTimeOffset)dateTime - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
            newlyCreatedTimeOffset = (long)Math.Round(timeSpan.TotalMilliseconds);
            Console.WriteLine("EventLogCollector Initialized");
        }

        /// <summary>
        /// Returns at once; the work runs on a background thread, which does not keep the process
        /// alive on shutdown.
        /// </summary>
        public void Collect()
        {
            collectingThread = new System.Threading.Thread(ThreadCollection);
            collectingThread.Name = "EventLogCollector";
            collectingThread.IsBackground = true;
            collectingThread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.EventLogCollector, "Staring... ", false);
            try
            {
                AVLog.Log(LogSource.EventLogCollector, "Getting device guid... ", true);
                // Every request to the server is keyed by this GUID, so nothing can be collected
                // without it.
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.EventLogCollector, "Got device guid: [" + deviceGuid + "]", false);
                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.EventLogCollector, "device guid is empty, skipping collection", false);
                    // Returning here still runs the finally block, so the Scheduler is told the
                    // collection finished.
                    return;
                }
                // Null, meaning any failure in the request, and an empty list are handled the same
                // way.
                JArray enabledConfigEvtList = GetEnabledConfigEvtList(deviceGuid);
                if (enabledConfigEvtList == null || enabledConfigEvtList.Count == 0)
                {
                    AVLog.Log(LogSource.EventLogCollector, "no configured event log", false);
                    return;
                }
                AVLog.Log(LogSource.EventLogCollector, string.Format("Got {0} records, continue", enabledConfigEvtList.Count), false);
                // The temporary folder under the program-data directory is removed with everything
                // in it before any configuration is processed.
                string path = Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDataDir(), "EventLogTemp\\");
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                foreach (JToken item in enabledConfigEvtList)
                {
                    try
                    {
                        // Items that are not JSON objects are skipped without a log entry.
                        JObject channelConfig = item as JObject;
                        if (channelConfig != null)
                        {
                            string id = JObjectExtensions.GetStringProperty(channelConfig, "id");
                            AVLog.Log(LogSource.EventLogCollector, "id is " + id + "\"", true);
                            JObject eventLogConfig = JObjectExtensions.GetObjectProperty(channelConfig, "EventLog");
                            // A configuration is run only if its "EventLog" object has a "Channel"
                            // property that is a JSON array.
                            if (eventLogConfig != null && eventLogConfig["Channel"] != null && eventLogConfig["Channel"].Type == JTokenType.Array)
                            {
                                // All four paths sit in the program directory and are the same for
                                // every configuration, so the runs below must stay one after
                                // another.
                                string loggerPath = Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDir(), "DORDETOEventLogger.exe");
                                string configPath = Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDir(), "EventLogTemp\\eventlog.json");
                                string logPath = Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDir(), "EventLogTemp\\eventlog.log");
                                string flagsPath = Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDir(), "EventLogTemp\\output.txt");
                                AVLog.Log(LogSource.EventLogCollector, "loggerPath: " + loggerPath, true);
                                AVLog.Log(LogSource.EventLogCollector, "configPath: " + configPath, true);
                                ProcessStartInfo processStartInfo = new ProcessStartInfo(loggerPath);
                                // Removing the previous run's config, log and flags files means
                                // the flags check after the run can only see output from this run.
                                if (File.Exists(configPath))
                                {
                                    File.Delete(configPath);
                                }
                                if (File.Exists(logPath))
                                {
                                    File.Delete(logPath);
                                }
                                if (File.Exists(flagsPath))
                                {
                                    File.Delete(flagsPath);
                                }
                                AVLog.Log(LogSource.EventLogCollector, "logPath: " + logPath, true);
                                // The logger reads its settings from this object: a fixed locale,
                                // where to write its log and flags, the device GUID, debug on, and
                                // the server's EventLog object passed through unchanged under
                                // "OutputJSON".
                                JObject config = new JObject();
                                config.Add("Locale", "zh-CN");
                                config.Add("OutputPath", logPath);
                                config.Add("AgentGUID", deviceGuid);
                                config.Add("Flags", flagsPath);
                                config.Add("Debug", true);
                                config.Add("OutputJSON", eventLogConfig);
                                File.WriteAllText(configPath, config.ToString(Formatting.None));
                                AVLog.Log(LogSource.EventLogCollector, "Config file created, starting program...", true);
                                AVLog.Log(LogSource.EventLogCollector, "#################### DORDETOEventLogger Start ####################", true);
                                // The path is quoted so a directory containing spaces still
                                // arrives as one argument.
                                processStartInfo.Arguments = "\"" + configPath + "\"";
                                // UseShellExecute must be false for CreateNoWindow to take effect,
                                // so the logger runs without a console window.
                                processStartInfo.UseShellExecute = false;
                                processStartInfo.CreateNoWindow = true;
                                FileAccessHelper.ExternalTool.SetDirectorySecurity(loggerPath, configPath);
                                Process process = Process.Start(processStartInfo);
                                // Blocks this background thread until the logger exits; its exit
                                // code is not read.
                                process.WaitForExit();
                                process.Dispose();
                                AVLog.Log(LogSource.EventLogCollector, "#################### DORDETOEventLogger End ####################", false);
                                // Only the flags file's text is logged; its absence is not treated
                                // as an error.
                                if (File.Exists(flagsPath))
                                {
                                    string flags = File.ReadAllText(flagsPath);
                                    AVLog.Log(LogSource.EventLogCollector, "Event log processing done, flags is : ", true);
                                    AVLog.Log(LogSource.EventLogCollector, "    " + flags, true);
                                }
                            }
                            else
                            {
                                // This exception is not an EventLogNotFoundException, so it skips
                                // the per-item catch and reaches the outer catch, which ends the
                                // loop for all remaining configurations.
                                throw new Exception("No channel config for event log, id: " + id + "\"");
                            }
                        }
                    }
                    catch (EventLogNotFoundException ex)
                    {
                        AVLog.Log(LogSource.EventLogCollector, "Caught EventLogNotFoundException, skipping...", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
                    }
                }
                if (enabledConfigEvtList != null)
                {
                    // Clearing the array releases the configuration tokens once every item has
                    // been processed.
                    enabledConfigEvtList.Clear();
                    enabledConfigEvtList = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Caught exception while collecting", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }
            finally
            {
                // Runs on every exit path, including the early returns and the caught exceptions,
                // so the Scheduler always learns that the EventLog collection ended.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.EventLog);
                AVLog.Log(LogSource.EventLogCollector, "Event log collection complete", false);
            }
        }

        /// <summary>
        /// Returns the parsed array of enabled configurations, or null when the API call fails,
        /// returns blank text, returns text that is not a JSON array, or throws.
        /// </summary>
        private JArray GetEnabledConfigEvtList(string device_guid)
        {
            JArray result = null;
            try
            {
                AVLog.Log(LogSource.EventLogCollector, "Requesting for server configs...", true);
                // The API base address comes from the "APIURL" setting, which is read on each
                // call.
                APIClient apiClient = new APIClient(SettingsProvider.GetInstance().GetSetting("APIURL"));
                JObject request = new JObject
                {
                    { "apimethod", "AUTH_GetClientEvtList" },
                    { "bundleid", device_guid },
                    { "devname", Environment.MachineName },
                    { "enabledOnly", "1" },
                    { "ostype", "Windows" }
                };
                ApiResult apiResult = apiClient.Call(request);
                if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result))
                {
                    try
                    {
                        // Parse errors are swallowed, leaving result null, so a malformed reply
                        // looks the same to the caller as no configuration.
                        result = JArray.Parse(apiResult.Result);
                    }
                    catch
                    {
                    }
                }
                AVLog.Log(LogSource.EventLogCollector, "Requesting complete", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Caught exception while requesting for server configs", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }
            return result;
        }

        /// <summary>
        /// Uploads the records and returns 1 if the API reports success, or -1 if the call fails or
        /// any step throws; the caller's list is emptied as a side effect.
        /// </summary>
        private int ReportEvtData(List<EventRecord> evtRecordList, JObject tasks, string itemId)
        {
            int result;
            try
            {
                JArray eventList = new JArray();
                foreach (EventRecord evtRecord in evtRecordList)
                {
                    // Null entries are skipped, so the uploaded array can be shorter than the
                    // list.
                    if (evtRecord != null)
                    {
                        // Each record is turned into XML, parsed, then converted to JSON with
                        // SerializeXNode; only the value under the root "Event" key is kept, so
                        // one record becomes one JSON object in the array.
                        XDocument item = XDocument.Parse(evtRecord.ToXml());
                        eventList.Add(((JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeXNode(item)))["Event"]);
                    }
                }
                JObject request = new JObject
                {
                    { "apimethod", "AUTH_UploadEvtData" },
                    { "EventLogList", eventList },
                    { "EvtConf", tasks },
                    { "ostype", "Windows" }
                };
                if (isInDebugMode)
                {
                    try
                    {
                        // The folder is deleted and recreated on every call, so it holds at most
                        // the dump from the latest upload.
                        if (Directory.Exists(Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDataDir(), "EventLogData")))
                        {
                            Directory.Delete(Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDataDir(), "EventLogData"), true);
                        }
                        Directory.CreateDirectory(Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDataDir(), "EventLogData"));
                        string contents = JsonConvert.SerializeObject(request, Formatting.None, new JsonSerializerSettings
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        });
                        // File names combine the item id and local time, for example item "7"
                        // uploaded at 14:05:09 gives "7_<MM-dd-yyyy>_14-05-09.txt".
                        File.WriteAllText(Path.Combine(PathProvider.AppPaths.GetDORDETOProgramDataDir(), "EventLogData", itemId + "_" + DateTime.Now.ToString("MM-dd-yyyy_HH-mm-ss") + ".txt"), contents);
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.EventLogCollector, "Caught exception while saving debug data", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
                    }
                }
                ApiResult apiResult = new APIClient(SettingsProvider.GetInstance().GetSetting("APIURL")).Call(request);
                if (!apiResult.Success)
                {
                    result = -1;
                    AVLog.Log(LogSource.EventLogCollector, "Calling API unsuccessfully", false);
                    AVLog.Log(LogSource.EventLogCollector, "Response: " + (apiResult.Result ?? apiResult.Raw), false);
                }
                else
                {
                    result = 1;
                    // The logged value is the list count minus one, so five records log 4 and an
                    // empty list logs -1.
                    AVLog.Log(LogSource.EventLogCollector, string.Format("Uploading complete, LastRecordID is {0}", evtRecordList.Count - 1), false);
                }
                eventList.Clear();
                // This clears the list object the caller passed in; setting the parameter to null
                // affects only this method's local reference.
                evtRecordList.Clear();
                evtRecordList = null;
            }
            catch (Exception ex)
            {
                result = -1;
                AVLog.Log(LogSource.EventLogCollector, "Caught exception while reporting evt data", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }
            return result;
        }

        /// <summary>
        /// Returns a filter string of the form "LastWriteTime;timediff(&lt;JSON time&gt;)" for the
        /// given channel.
        /// </summary>
        private string GetEvtLastUpdatedTimeString(string channel)
        {
            string prefix = "LastWriteTime;timediff(";
            DateTime now = DateTime.Now;
            // The default time is the current local time moved back by newlyCreatedTimeOffset
            // milliseconds, then converted to UTC below.
            now = now.AddMilliseconds(-1 * newlyCreatedTimeOffset);
            string filter = prefix + DateTimeExt.ToJSONTime(now.ToUniversalTime()) + ")";
            try
            {
                if (File.Exists(evtLastUpdatedFile))
                {
                    // If the file does not hold a JSON object, the indexer is applied to null and
                    // throws; the catch below then leaves the default filter in place.
                    JToken channelEntry = (JsonConvert.DeserializeObject(File.ReadAllText(evtLastUpdatedFile)) as JObject)[channel];
                    if (channelEntry != null)
                    {
                        JToken lastProcessedTime = channelEntry["LastProcessedTime"];
                        if (lastProcessedTime != null)
                        {
                            // A stored LastProcessedTime for the channel replaces the default; the
                            // cast throws if the value cannot be read as a DateTime, which also
                            // falls back to the default.
                            now = (DateTime)lastProcessedTime;
                            filter = "LastWriteTime;timediff(" + DateTimeExt.ToJSONTime(now.ToUniversalTime()) + ")";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Caught exception while getting newest time", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }
            return filter;
        }

        /// <summary>
        /// Stores the current UTC time as the channel's LastProcessedTime, creating the file or the
        /// channel entry if it is missing.
        /// </summary>
        private void RecordEvtLastUpdatedTime(string channel)
        {
            try
            {
                string now = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());
                if (!File.Exists(evtLastUpdatedFile))
                {
                    // Makes sure the program-data directory exists before the first write of the
                    // file.
                    Directory.CreateDirectory(PathProvider.AppPaths.GetDORDETOProgramDataDir());
                    JObject entry = new JObject
                    {
                        { "LastProcessedTime", now }
                    };
                    JObject newTimes = new JObject
                    {
                        { channel, entry }
                    };
                    // JObject.ToString() writes indented JSON; the file holds only this channel
                    // until other channels are added.
                    File.WriteAllText(evtLastUpdatedFile, newTimes.ToString());
                    return;
                }
                JObject times = JsonConvert.DeserializeObject(File.ReadAllText(evtLastUpdatedFile)) as JObject;
                JToken channelEntry = times[channel];
                if (channelEntry != null)
                {
                    // If the channel entry exists but lacks LastProcessedTime, nothing changes,
                    // yet the file is still rewritten as it was read.
                    JToken lastProcessedTime = channelEntry["LastProcessedTime"];
                    if (lastProcessedTime != null)
                    {
                        // Replace changes the token inside the parsed tree, so writing out times
                        // afterwards saves the new value.
                        lastProcessedTime.Replace(now);
                    }
                }
                else
                {
                    JObject entry = new JObject
                    {
                        { "LastProcessedTime", now }
                    };
                    times.Add(channel, entry);
                }
                File.WriteAllText(evtLastUpdatedFile, times.ToString());
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.EventLogCollector, "Caught exception while recording last read time", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Joins every key except "EventLog" into a "key='value'" filter with " and "; if an
        /// exception occurs, the partly built string is returned.
        /// </summary>
        private string BuildJsonQueryString(JObject jsonQuery, string suffix = "")
        {
            string query = "";
            int termNumber = 1;
            try
            {
                // Keys are visited in the JObject's property order, which sets the order of terms
                // in the result.
                foreach (KeyValuePair<string, JToken> item in jsonQuery)
                {
                    if (item.Key != "EventLog")
                    {
                        // termNumber counts the keys already written, so the separator goes only
                        // between terms.
                        if (termNumber != 1)
                        {
                            query += " and ";
                        }
                        // For a nested object no "key=" prefix is written, so its terms are put in
                        // place directly.
                        if (item.Value.Type.ToString() != "Object")
                        {
                            query = query + item.Key + "=";
                            if (item.Key == "xmlns")
                            {
                                query += ((suffix != null) ? ("'" + suffix + "'") : "");
                            }
                        }
                        if (item.Value is JObject)
                        {
                            // The recursive call does not pass suffix along, so nested levels use
                            // the default empty suffix.
                            query += BuildJsonQueryString(item.Value as JObject);
                        }
                        else if (item.Value.Type.ToString() == "Array")
                        {
                            query += "(";
                            // Elements come from splitting the compact JSON text on commas, so
                            // string elements keep their double quotes: ["a","b"] gives "a" and
                            // "b" with quotes.
                            string[] elements = item.Value.ToString(Formatting.None).Replace("[", "").Replace("]", "")
                                .Split(',');
                            for (int i = 0; i < elements.Length; i++)
                            {
                                query = query + item.Key + "=" + elements[i];
                                if (i < elements.Length - 1)
                                {
                                    query += " or ";
                                }
                            }
                            query += ")";
                        }
                        else
                        {
                            // For a scalar value, {"Level":"2"} is traced as "Level=" then "'2"
                            // then the closing quote below, giving "Level='2'".
                            query = query + "'" + item.Value.ToString();
                        }
                        // A nested object's terms are closed already.
                        if (item.Value.Type.ToString() != "Array" && !(item.Value is JObject))
                        {
                            query += "'";
                        }
                        // Counts only keys that were written, so a skipped "EventLog" key never
                        // causes a leading " and ".
                        termNumber++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the caller cannot tell a partial query from a complete
                // one.
                AVLog.Log(LogSource.EventLogCollector, "Caught exception while building query string", false);
                AVLog.Log(LogSource.EventLogCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, ex.StackTrace ?? "", false);
            }
            return query;
        }
    }
}
