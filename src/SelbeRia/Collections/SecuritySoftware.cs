/*
 * Runs one security-software collection pass on a background thread. It sends the device's
 * identity to a cloud API and gets back an array of collection definitions. For each definition it
 * writes a JSON config file and runs an external executable that writes one result file per key.
 * It then uploads each parseable result file to an API whose URL comes from settings. The device
 * GUID, the four paths built from the base directory and the scheduler's interval and finished
 * state tie the steps together, and the scheduler is notified when the pass ends.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using StringTable = ResourceStrings.StringTable;
using AppPaths = PathProvider.AppPaths;
using ExternalTool = FileAccessHelper.ExternalTool;
using JObjectExtensions = JsonExtensions.JObjectExtensions;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Handles collection and reporting of Security Software data to the cloud.
    /// </summary>
    public class SecuritySoftware
    {
        /// <summary>
        /// Set by Collect; a second call replaces the reference with a new thread and leaves the
        /// earlier one running.
        /// </summary>
        private Thread collectionThread;

        /// <summary>
        /// Only writes a fixed table string to the console; no collection work starts until Collect
        /// is called.
        /// </summary>
        public SecuritySoftware()
        {
            Console.WriteLine(StringTable.Get(-1394863772 ^ -1394833258));
        }

        /// <summary>
        /// Collections thread starting method (async)
        /// </summary>
        public void Collect()
        {
            // Returns at once; all network, file and process work happens in ThreadCollection on
            // the new thread.
            collectionThread = new Thread(ThreadCollection);
            collectionThread.Name = StringTable.Get(-1766588093 ^ -1766548629);
            // A background thread does not keep the process alive, so an in-flight collection can
            // be cut off when the application exits.
            collectionThread.IsBackground = true;
            collectionThread.Start();
        }

        /// <summary>
        /// Entry method for the collections (thread)
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(197649806 ^ 197652238), false);

            try
            {
                AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(698663244 ^ 698679288), true);
                // Get DeviceGuid
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(1547040316 ^ 1547028772) + deviceGuid + StringTable.Get(unchecked(25530145 - -19195826) ^ 44720877), false);

                // A missing device GUID ends the run early. The finally block after the try
                // still calls CollectionFinished.
                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(~126007720 ^ -125994695), false);
                    return;
                }

                // Get cloud API URL
                string apiUrl = SettingsProvider.GetInstance().GetSetting(StringTable.Get(-937349921 << 1 ^ -1874700138));

                // Create API request
                JObject request = new JObject();
                // The request holds five entries: two fixed table pairs, the device GUID, the
                // machine name and one more fixed pair.
                request.Add(StringTable.Get(unchecked(-980877144 + -1572840893) ^ 1741249731), StringTable.Get(-(1611649333) ^ -1611632767));
                request.Add(StringTable.Get(-302193619 ^ -302219663), deviceGuid);
                request.Add(StringTable.Get(unchecked(-2003518932 - 1191901816) ^ 1099544338), Environment.MachineName);
                request.Add(StringTable.Get(1863060477 ^ 1863076489), StringTable.Get(605549859 ^ 605537845));
                request.Add(StringTable.Get(-549468707 ^ -549485479), StringTable.Get(unchecked(-1863444813 + -991082754) ^ 1440466885));

                JArray apiResponse = null;
                // The call is synchronous, so this thread blocks until the API responds.
                ApiResult apiResult = new APIClient(apiUrl).Call(request);

                // Parsing is attempted only for a successful, non-blank reply; a reply that is not
                // a JSON array throws, is swallowed, and leaves apiResponse null for the check
                // below.
                if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result))
                {
                    try
                    {
                        AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(1765346555 ^ 669233020 ^ 1322924317) + apiResult.Result, true);
                        apiResponse = JArray.Parse(apiResult.Result);
                    }
                    catch { }
                }

                // A null or empty array ends the pass here; the finally block still reports
                // completion to the scheduler.
                if (apiResponse == null || apiResponse.Count == 0)
                {
                    AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(-682535410 >> 3 ^ -85299893), false);
                    return;
                }

                AVLog.Log(LogSource.SecuritySoftware, string.Format(StringTable.Get(857096676 ^ 857080746), apiResponse.Count), true);

                // All four paths share the base directory: the executable, the config file it
                // reads, the folder holding per-key result files, and an output file whose path is
                // handed to the tool in the config.
                string executablePath = System.IO.Path.Combine(AppPaths.GetBaseDirectory(), StringTable.Get(-877637380 >> 5 ^ -27409789));

                string configPath = System.IO.Path.Combine(AppPaths.GetBaseDirectory(), StringTable.Get(1578177989 << 5 ^ -1037950398));

                string resultsPath = System.IO.Path.Combine(AppPaths.GetBaseDirectory(), StringTable.Get(585648051 ^ 585686251));

                string outputPath = System.IO.Path.Combine(AppPaths.GetBaseDirectory(), StringTable.Get(-114892380 >> 3 ^ -14399672));

                AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(-1483592675 ^ -1483581831) + executablePath, true);
                AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(unchecked(166904171 - 2144711979) ^ -1977790606) + configPath, true);
                AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(2119769123 ^ 2119796683) + resultsPath, true);

                // Each collection runs inside its own try, so one bad definition is logged and the
                // loop moves on to the next.
                foreach (JToken token in apiResponse)
                {
                    try
                    {
                        // Array entries that are not JSON objects are skipped without logging.
                        JObject collection = token as JObject;
                        if (collection != null)
                        {
                            // The interval is set before the parameters are checked, so it is
                            // applied even when this collection later throws; with no schedule
                            // object, null is passed.
                            JObject schedule = JObjectExtensions.GetObjectProperty(collection, StringTable.Get(-873996940 ^ -874012678));
                            string interval;
                            if (schedule == null)
                            {
                                interval = null;
                            }
                            else
                            {
                                interval = JObjectExtensions.GetStringProperty(schedule, StringTable.Get(1833036629 ^ 1833019891));
                            }
                            Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.SecuritySoftware, interval);

                            // The name is used only in log lines and exception messages.
                            string collectionName = JObjectExtensions.GetStringProperty(collection, StringTable.Get(-1394863772 ^ -1394838224));
                            AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(-127285118 ^ -127293508) + collectionName + StringTable.Get(564593881 << 1 ^ 1129187472), true);

                            List<string> keys = new List<string>();
                            JObject parameters = JObjectExtensions.GetObjectProperty(collection, StringTable.Get(unchecked(-619211659 + 719156425) ^ 99961776));

                            if (parameters != null)
                            {
                                JArray items = new JArray();
                                // items starts as an empty array and is replaced only when the
                                // property is a JSON array, so any other type yields zero keys and
                                // the exception at the end of this block.
                                if (parameters[StringTable.Get(-873996940 ^ -874036918)].Type == JTokenType.Array)
                                {
                                    items = (JArray)parameters[StringTable.Get(299597059 << 4 ^ 498551822)];
                                }

                                if (items != null)
                                {
                                    foreach (JToken item in items)
                                    {
                                        // Each item's property is turned into its string form and
                                        // becomes one key, which names a result file below.
                                        keys.Add(item[StringTable.Get(~525677712 ^ -525707469)].ToString());
                                    }
                                }

                                // With no keys the tool is not run and an exception is thrown for
                                // the per-collection catch to log.
                                if (keys.Count > 0)
                                {
                                    // Deleting the previous config and output files means the tool
                                    // starts with neither file from an earlier run present.
                                    if (System.IO.File.Exists(configPath))
                                    {
                                        System.IO.File.Delete(configPath);
                                    }
                                    if (System.IO.File.Exists(outputPath))
                                    {
                                        System.IO.File.Delete(outputPath);
                                    }

                                    foreach (string key in keys)
                                    {
                                        // A key is placed inside a file name, so a key holding
                                        // path segments could resolve elsewhere; the
                                        // IsInsideFolder check stops deletion of any file outside
                                        // the results folder.
                                        string oldResultPath = System.IO.Path.Combine(resultsPath, StringTable.Get(-966237364 ^ -966197298) + key + StringTable.Get(-214175669 ^ -214204101));
                                        if (IsInsideFolder(resultsPath, oldResultPath) && System.IO.File.Exists(oldResultPath))
                                        {
                                            System.IO.File.Delete(oldResultPath);
                                        }
                                    }

                                    // The config holds six entries, among them the whole
                                    // collection object as compact JSON text, the results folder,
                                    // the device GUID and the output path.
                                    JObject config = new JObject();
                                    config.Add(StringTable.Get(-873996940 ^ -874012738), StringTable.Get(299597059 << 4 ^ 498551946));
                                    config.Add(StringTable.Get(-518183121 << 6 ^ 1195987590), collection.ToString(Formatting.None));
                                    config.Add(StringTable.Get(unchecked(-2089323747 + -1333917595) ^ 871753354), resultsPath);
                                    config.Add(StringTable.Get(unchecked(738858895 - -1464583536) ^ -2091526685), deviceGuid);
                                    config.Add(StringTable.Get(-(-1649311481) ^ 1649294847), StringTable.Get(-328831956 - 1138507752 ^ -1467347092));
                                    config.Add(StringTable.Get(857096676 ^ 857080570), outputPath);
                                    // WriteAllText creates or overwrites the config file, which
                                    // the tool is pointed to through its arguments.
                                    System.IO.File.WriteAllText(configPath, config.ToString(Formatting.None));

                                    AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(333408360 ^ 333444416), true);
                                    AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(891102534 ^ 891117902), true);

                                    ProcessStartInfo startInfo = new ProcessStartInfo(executablePath);

                                    // The config path is placed between two fixed table strings to
                                    // form the whole argument string.
                                    startInfo.Arguments = StringTable.Get(unchecked(267439997 - 944147355) ^ -676707648) + configPath + StringTable.Get(525824809 ^ 525824523);
                                    // Without the shell the executable path is started directly,
                                    // and CreateNoWindow keeps the tool from opening a console
                                    // window.
                                    startInfo.UseShellExecute = false;
                                    startInfo.CreateNoWindow = true;

                                    // Called with both paths right before the tool starts, after
                                    // the config file has been written.
                                    ExternalTool.Prepare(executablePath, configPath);
                                    Process process = Process.Start(startInfo);
                                    // There is no timeout: if the tool never exits, this thread
                                    // and the scheduler's finished notice wait with it.
                                    process.WaitForExit();

                                    AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(unchecked(-1863444813 + -991082754) ^ 1440421651), true);

                                    // Parse results
                                    foreach (string key in keys)
                                    {
                                        // Result paths are rebuilt for every key after the tool
                                        // exits; a key with no result file, or whose path falls
                                        // outside the results folder, is skipped silently.
                                        var resultPath = System.IO.Path.Combine(resultsPath, StringTable.Get(-415916826 ^ -415956892) + key + StringTable.Get(-147604288 ^ -147599952));
                                        if (IsInsideFolder(resultsPath, resultPath) && System.IO.File.Exists(resultPath))
                                        {
                                            string fileContents = System.IO.File.ReadAllText(resultPath);

                                            JObject resultParsed = null;

                                            try
                                            {
                                                // Unparseable JSON leaves resultParsed null, and
                                                // that file is logged and not uploaded.
                                                resultParsed = JObject.Parse(fileContents);
                                            }
                                            catch (Exception) { }

                                            AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(1833036629 ^ 1833006801) + resultPath + StringTable.Get(1799116475 ^ 1799116697), true);

                                            // If result could not be parsed, do not send
                                            if (resultParsed != null)
                                            {
                                                // Replace hostname with Windows hostname
                                                resultParsed[StringTable.Get(2146309869 ^ 2146325419)] = Environment.MachineName;

                                                JObject apiArguments = new JObject();
                                                apiArguments.Add(StringTable.Get(~126007720 ^ -126009217), StringTable.Get(-214175669 ^ -214209101));
                                                apiArguments.Add(StringTable.Get(1646626859 ^ 1646644655), resultParsed);
                                                // The upload URL is read from settings under its own
                                                // key on each upload, separately from the URL used
                                                // for the first request.
                                                ApiResult uploadResult = new APIClient(SettingsProvider.GetInstance().GetSetting(StringTable.Get(unchecked(-1167042535 - -617329126) ^ -549713705))).Call(apiArguments);

                                                // A failed upload logs Result, or Raw when Result is
                                                // null, and is not retried; the loop goes on with
                                                // the next key.
                                                if (!uploadResult.Success)
                                                {
                                                    AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(unchecked(-619211659 + 719156425) ^ 99962024), false);
                                                    AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(605549859 ^ 605532405) + (uploadResult.Result ?? uploadResult.Raw), false);
                                                }
                                                else
                                                {
                                                    AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(unchecked(-2089323747 + -1333917595) ^ 871710322) + key + StringTable.Get(197649806 ^ 197652912), false);
                                                }

                                                uploadResult = null;
                                                apiArguments = null;
                                            }
                                            else
                                            {
                                                AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(unchecked(375831191 - -1332965345) ^ 1708813392), false);
                                            }

                                            resultParsed = null;
                                        }
                                    }

                                    // The process object is disposed only after every key's result
                                    // has been handled.
                                    process.Dispose();
                                    process = null;
                                    config = null;
                                }
                                else
                                {
                                    // Thrown when the parameters held no keys, and caught by the
                                    // per-collection handler below.
                                    throw new Exception(StringTable.Get(-112989909 ^ -113019111) + collectionName + StringTable.Get(-1922769902 ^ -198607602 ^ 2035130430));
                                }

                                // items may be the same array object found in parameters, so
                                // clearing it also empties that array inside the collection
                                // object.
                                items.Clear();
                                items = null;
                            }
                            else
                            {
                                // A collection with no parameters object is reported through the
                                // same per-collection handler.
                                throw new Exception(StringTable.Get(611123303 << 3 ^ 594058656) + collectionName + StringTable.Get(unchecked(-(-58739584)) ^ 58739362));
                            }

                            parameters = null;
                            keys.Clear();
                            keys = null;
                            collection = null;
                        }
                    }
                    catch (Exception e)
                    {
                        // Logging the message and stack trace here keeps one collection's failure
                        // from stopping the rest.
                        AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(156875618 << 5 ^ 725087062), false);
                        AVLog.Log(LogSource.SecuritySoftware, e.Message ?? "", false);
                        AVLog.Log(LogSource.SecuritySoftware, e.StackTrace ?? "", false);
                    }
                }

                if (apiResponse != null)
                {
                    apiResponse.Clear();
                    apiResponse = null;
                }

                apiResult = null;
                request = null;
            }
            catch (Exception e)
            {
                // Reached for failures outside the per-collection loop, such as settings, API
                // client or path errors.
                AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(unchecked(-328831956 - 1138507752) ^ -1467305170), false);
                AVLog.Log(LogSource.SecuritySoftware, e.Message ?? "", false);
                AVLog.Log(LogSource.SecuritySoftware, e.StackTrace ?? "", false);
            }
            finally
            {
                // The scheduler is told the collection finished on every path: after an early
                // return, an exception, or success. An early return inside the try skips only the
                // cleanup statements.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.SecuritySoftware);

                // Logged after the scheduler call, so it appears on every exit path.
                AVLog.Log(LogSource.SecuritySoftware, StringTable.Get(1863060477 ^ 1863057501), true);
            }
        }

        /// <summary>
        /// Returns true only when path resolves to a location strictly below folder. Trailing
        /// separators are trimmed from the folder and exactly one is added back, so for folder
        /// C:\res a path C:\results2\a.json does not match the prefix C:\res\ and returns false,
        /// and the folder itself returns false. Comparison ignores case. Example: folder
        /// C:\app\results with a file name starting ..\x resolves to C:\app\x and returns false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
