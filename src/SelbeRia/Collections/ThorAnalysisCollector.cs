/*
 * Polls the server for remote Thor invocations assigned to this device and runs each one that is
 * due. For a due invocation it makes sure the matching Thor package version is installed locally,
 * writes the invocation's key file and runs ThorLauncher.exe with a JSON arguments file. Collect
 * starts ThreadCollection on a background thread. The loop asks CanInvoke, which reads
 * per-invocation run times through GetLasttime, and after the launcher exits UpdateLastReference
 * stores the new time in the same JSON file. Version lookup and package download try the server
 * first and fall back to the PROD_DIR location, and an invocation that fails any step is skipped
 * without recording a run time, so it stays due.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO.Compression;
using static SelbeRia.SettingsProvider;
using JsonExtensions;
using StringUtilities;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Each instance keeps its own state file path, and ThreadCollection handles all invocations
    /// one after another on a single thread, because they share the same arguments, output and
    /// error files in the working directory.
    /// </summary>
    public class ThorAnalysisCollector
    {
        /// <summary>
        /// Reassigned on every Collect call; the previous thread is neither joined nor stopped.
        /// </summary>
        private Thread collectionThread;
        /// <summary>
        /// Path of the state file holding entries shaped as { invocationId: { "LASTTIME": time } },
        /// read by GetLasttime and rewritten by UpdateLastReference.
        /// </summary>
        private string JSON_PATH;
        private bool enforceTimeCheck;

        public ThorAnalysisCollector()
        {
			string baseDir = PathProvider.AppPaths.GetBaseDirectory();
			// The state file sits under the base directory, while the launcher and its arguments,
			// output and error files live under the working directory, and the two directories can
			// differ.
			JSON_PATH = Path.Combine(baseDir, "Logs/thor-runtime", "lastrunstate.json");
            var f = Path.Combine(PathProvider.AppPaths.GetWorkingDirectory(), "Logs");
            // True only when a file (a directory fails File.Exists) named Logs exists directly in
            // the working directory and its trimmed, lower-cased text equals the same access token
            // literal that is later written into the launcher arguments.
            enforceTimeCheck = File.Exists(f) && (File.ReadAllText(f)).Trim().ToLower() == "thor_access_token_placeholder";
            Console.WriteLine(String.Empty);
        }
        /// <summary>
        /// Returns at once; all work runs on a background thread, which does not keep the process
        /// alive if the host exits mid-collection.
        /// </summary>
        public void Collect()
        {
            collectionThread = new Thread(new ThreadStart(ThreadCollection))
            {
                Name = "ThorAnalysisCollector",
                IsBackground = true
            };
            collectionThread.Start();
        }
        /// <summary>
        /// Public, so it can also be called synchronously. Every exit path, including the early
        /// returns for a missing device GUID or an empty invocation list, reaches the finally block
        /// that tells the Scheduler the Thor collection has finished.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.ThorAnalysisCollector, " FINE ", false);
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "************************Calling ThorAnalysisCollector************", true);
                string deviceGuid = SettingsProvider.GetInstance().GetDeviceGuid();
                AVLog.Log(LogSource.ThorAnalysisCollector, " *DeviceGUID :[" + deviceGuid + "] FINE ", false);
                // Without a device GUID the request cannot identify the device, so the thread
                // stops before any network call.
                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "Device does not have valid guid :( Exiting!!", false);
                    return;
                }

                AVLog.Log(LogSource.ThorAnalysisCollector, "Calling GetRemoteThorInvocationList", true);
                // DEV_URL serves as the API endpoint and, cut down to scheme and authority, as the
                // host for version lookups and package downloads.
                string baseUrl = SettingsProvider.GetInstance().GetSetting(SettingsProvider.DEV_URL);

                JObject jsonObject = new JObject();
                jsonObject.Add("opcode", "GetRemoteThorInvocationList");
                jsonObject.Add("SysIdGuid", deviceGuid);

				JArray invocations = null;

				// A failed call, a blank result or a body that is not a JSON array all leave
				// invocations null, which ends the run as "No Records found".
				ApiResult result = new APIClient(baseUrl).Call(jsonObject);

				if (result.Success && !string.IsNullOrWhiteSpace(result.Result)) {
					try {
						invocations = JArray.Parse(result.Result);
					} catch { }
				}

				if (invocations == null || invocations.Count == 0)
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "No Records found", false);
					return;
				}
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, string.Format("Records found = {0}", invocations.Count), false);
                    // Each item runs inside its own try, so an exception in one invocation is
                    // logged and the loop continues with the next.
                    foreach (var item in invocations)
                    {
                        try
                        {
                            // Array entries that are not JSON objects are skipped without a log
                            // line.
                            JObject inv = item as JObject;

							if (inv != null)
							{
							// Only invocations whose Service is exactly "Thor" and whose Command
							// is exactly "invoke" or "collect" are handled; the comparisons are
							// case-sensitive, and a missing field fails the test.
							if ((inv["Service"]?.ToString().Equals("Thor") == true) && (new string[] { "invoke", "collect" }).Any(x => x.Equals(inv["Command"]?.ToString())))
                            {
								JObject cycleParams = JObjectExtensions.GetObjectProperty(inv, CmdLineCollector.PARAMS);
								// The scheduler interval is set from the CYCLE parameter for every
								// matching invocation, before the due check, so the last matching
								// entry in the array decides the final value; null is passed when
								// there is no params object.
								Scheduler.Instance.SetCollectionInterval(Scheduler.CollectionType.Thor, cycleParams == null ? null : JObjectExtensions.GetStringProperty(cycleParams, "CYCLE"));
								string invId = JObjectExtensions.GetStringProperty(inv, "InvocationId");
								AVLog.Log(LogSource.ThorAnalysisCollector, " InvocationId : " + invId + " FINE ", true);

                                JObject invocationParams = JObjectExtensions.GetObjectProperty(inv, CmdLineCollector.PARAMS);

								if (invocationParams == null)
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Invocation for [" + invId + "] left blank.", false);
                                    continue;
                                }

                                // CanInvoke combines the locally stored last run time with
                                // INTERVAL and the optional LAST_INVOCATION window. A false result
                                // skips the invocation without touching the state file.
                                if (!CanInvoke(invId, invocationParams["INTERVAL"]?.ToString(), invocationParams["LAST_INVOCATION"]?.ToString()))
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Invocation for [" + invId + "] is skipped to save CPU.", false);
                                    continue;
                                }

                                jsonObject = new JObject();
                                jsonObject.Add("opcode", "GetThorCommandLine");
                                jsonObject.Add("InvocationId", JObjectExtensions.GetStringProperty(inv, "InvocationId"));

								JObject commandLine = new JObject();

                                // commandLine starts as an empty object, so a failed call or an
                                // unparseable body reaches the KEY_FILE/KEY_DATA check below and
                                // is skipped instead of throwing.
                                ApiResult commandResult = new APIClient(baseUrl).Call(jsonObject);

                                if (commandResult.Success && !string.IsNullOrWhiteSpace(commandResult.Result))
                                {
                                    try {
										commandLine = JObject.Parse(commandResult.Result);
                                    }catch { }
                                } 

                                // Both key fields must be present, because the key file is written
                                // into the install folder before the launcher runs.
                                if (commandLine == null || JObjectExtensions.GetStringProperty(commandLine, "KEY_FILE") == null || JObjectExtensions.GetStringProperty(commandLine, "KEY_DATA") == null)
                                {
									AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Invocation for [" + invId + "] left blank.", false);
                                    continue;
                                }

                                // The mode comes from the command-line response, not from the
                                // invocation's Command. Any value other than "invoke", including a
                                // missing one, selects the thor-collect folder, package and
                                // executable names.
                                string thorMode = commandLine["Result"]?["Mode"]?.ToString();
								string baseFilePath = SettingsProvider.GetInstance().GetSetting(PROD_DIR);
								string thorLogPath = thorMode == "invoke" ? "thor-runtime" : "thor-collect";
								string thorPackage = thorMode == "invoke" ? "ThorRuntime" : "Thor";
								string thorExe = thorMode == "invoke" ? "thor-runtime.exe" : "thor-collect.exe";

								// The server's version takes priority; the local version.txt under
								// PROD_DIR is read only when the server gives none and PROD_DIR is
								// set.
								string thorVersion = GetThorVersion(baseUrl, thorLogPath);
								if (TextHelper.IsBlank(thorVersion) && !TextHelper.IsBlank(baseFilePath))
								{
									thorVersion = GetLocalThorVersion(baseFilePath, thorPackage);
								}

                                // Without a version neither the install folder nor the download
                                // URL can be formed, so the invocation is skipped.
                                if (TextHelper.IsBlank(thorVersion))
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Invocation is skipped.", false);
                                    continue;
                                }

								string tempdir = Path.Combine(PathProvider.AppPaths.GetBaseDirectory(), "Thor");
                                // The version string becomes a folder name, so it is checked to
                                // resolve inside packages\<package>. For example, version "2.0"
                                // gives ...\packages\Thor\2.0 and passes, while "..\x" resolves to
                                // ...\packages\x and is rejected.
                                string installDir = Path.Combine(tempdir, "packages", thorPackage, thorVersion);
                                if (!IsInsideDirectory(Path.Combine(tempdir, "packages", thorPackage), installDir))
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Thor version [" + thorVersion + "] is not a valid folder name. Invocation is skipped.", false);
                                    continue;
                                }
                                try
                                {
                                    // Removes Thor\<package> beside the packages folder on every
                                    // run; a missing folder or any delete error is ignored.
                                    DirectoryInfo dirVersionInfo = new DirectoryInfo(Path.Combine(tempdir, thorPackage));
                                    dirVersionInfo.Delete(true);
                                } catch { }

                                // When the installed version already matches, download and
                                // extraction are skipped and the existing files are reused.
                                if (!CheckThorVersionInfo(installDir, thorExe, thorVersion))
                                {
                                    if (Directory.Exists(installDir))
                                    {
                                        // Subfolders are removed one at a time, each in its own
                                        // try, and then the folder itself, so a locked file in one
                                        // place does not stop removal elsewhere.
                                        foreach (string subdir in Directory.GetDirectories(installDir))
                                        {
                                            try
                                            {
                                                Directory.Delete(subdir, true);
                                            }
                                            catch { }
                                        }

                                        try
                                        {
                                            Directory.Delete(installDir, true);
                                        }
                                        catch { }
                                    }

                                    // Both download paths write to the same ThorPackage.zip in
                                    // ThorZips, replacing any earlier copy.
                                    string zipDir = Directory.CreateDirectory(Path.Combine(PathProvider.AppPaths.GetBaseDirectory(), "ThorZips")).FullName;
                                    string zipFile = DownloadThorPackage(baseUrl, zipDir, thorLogPath, thorVersion);
                                    if (TextHelper.IsBlank(zipFile))
                                    {
                                        zipFile = DownloadLocalThorPackage(baseFilePath, zipDir, thorPackage, thorVersion);
                                    }

                                    // Neither source produced a file, so there is nothing to
                                    // install and the invocation is skipped.
                                    if (TextHelper.IsBlank(zipFile))
                                    {
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "thor download url is empty", false);
                                        continue;
                                    }

                                    try
                                    {
										DirectoryInfo dirInfo = new DirectoryInfo(installDir);
										dirInfo.Create();
										// ExtractToDirectory throws when an entry would overwrite
										// an existing file, so it depends on the deletion above;
										// leftovers send the invocation into the catch, which
										// skips it.
										ZipFile.ExtractToDirectory(zipFile, installDir);
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "Thor was extracted to " + installDir + ".", false);
                                    }
                                    catch (Exception ex)
                                    {
                                        // No version file is written for a package that did not
                                        // extract, so the next run installs it again.
                                        AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while trying to extract " + zipFile, false);
                                        AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                                        AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                                        continue;
                                    }

                                    // The zip is removed only after a successful extraction. After
                                    // a failed extraction it stays behind until the next download
                                    // overwrites it.
                                    try
                                    {
										File.Delete(zipFile);
                                    } catch { }

                                    WriteThorVersionFile(installDir, thorLogPath, thorVersion);
                                }

                                // Deletes *.xml files at the top level of the install folder
                                // before every run, including runs that reuse an existing install;
                                // GetFiles does not look into subfolders. A failure here is logged
                                // and the run continues.
                                try
                                {
									DirectoryInfo dirInfo = new DirectoryInfo(installDir);
									foreach (FileInfo f in dirInfo.GetFiles("*.xml").ToList())
									{
										f.Delete();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while trying to remove hidden attribute", false);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message?? "", false);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace?? "", false);
                                }

								//decode base64 encoded key file 
								try
								{
									// FromBase64String throws on malformed KEY_DATA, which lands
									// in the catch and skips the invocation.
									byte[] bytes = Convert.FromBase64String(JObjectExtensions.GetStringProperty(commandLine, "KEY_DATA"));
									// Path.Combine returns KEY_FILE unchanged when it is rooted,
									// and a relative name may contain "..", so the resolved path
									// is checked against installDir before any bytes are written.
									string keyPath = Path.Combine(installDir, JObjectExtensions.GetStringProperty(commandLine, "KEY_FILE"));
									if (!IsInsideDirectory(installDir, keyPath))
									{
										throw new IOException("Key file name does not resolve to a location inside " + installDir);
									}
									File.WriteAllBytes(keyPath, bytes);

								}
								catch (Exception ex1)
								{
									AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while trying to create the .gz file in the location  - " + installDir, false);
									AVLog.Log(LogSource.ThorAnalysisCollector, ex1.Message ?? "", false);
									AVLog.Log(LogSource.ThorAnalysisCollector, ex1.StackTrace ?? "", false);
									continue;
								}

								// These four paths are shared by every invocation, which is why
								// invocations must run one after another.
								string thorLauncher = Path.Combine(PathProvider.AppPaths.GetWorkingDirectory(), "ThorLauncher.exe");
								string thorArgsPath = Path.Combine(PathProvider.AppPaths.GetWorkingDirectory(), "ThorArgs.json");
                                string stdoutFile = Path.Combine(PathProvider.AppPaths.GetWorkingDirectory(), "ThorOut.txt");
                                string stderrFile = Path.Combine(PathProvider.AppPaths.GetWorkingDirectory(), "ThorErr.txt");

                                AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Executable Path : " + thorLauncher, true);
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Thor Args File Path : " + thorArgsPath, true);

                                ProcessStartInfo startInfo = new ProcessStartInfo(thorLauncher);

                                // The old arguments, output and error files are deleted first, so
                                // the stderr check after the run reflects only this run.
                                if (File.Exists(thorArgsPath))
                                {
                                    File.Delete(thorArgsPath);
                                }
                                if (File.Exists(stdoutFile))
                                {
                                    File.Delete(stdoutFile);
                                }
                                if (File.Exists(stderrFile))
                                {
                                    File.Delete(stderrFile);
                                }

                                AVLog.Log(LogSource.ThorAnalysisCollector, "Json Path: " + stdoutFile, true);

								// thorArgs carries the invocation's own fields and is nested under
								// "data" in the arguments file that the launcher reads.
								JObject thorArgs = new JObject();

								thorArgs.Add("Params", inv["Params"]);
								thorArgs.Add("Name", JObjectExtensions.GetStringProperty(inv, "Name"));
								thorArgs.Add("InvocationId", JObjectExtensions.GetStringProperty(inv, "InvocationId"));
								thorArgs.Add("Command", JObjectExtensions.GetStringProperty(inv, "Command"));
								thorArgs.Add("Service", JObjectExtensions.GetStringProperty(inv, "Service"));
								thorArgs.Add("agentConfig", JObjectExtensions.GetObjectProperty(inv, CmdLineCollector.PARAMS));

								JObject args = new JObject();
								args.Add("correlationId", "agent");
								args.Add("machineIP", DeviceInfo.GetInstance().GetIPAddress());
								// Points the launcher at thor-runtime.exe or thor-collect.exe
								// inside the versioned install folder chosen above.
								args.Add("inputFile", Path.Combine(installDir, thorExe));
								args.Add("msgFile", stderrFile);
								args.Add("outFile", stdoutFile);
								args.Add("agentVersion", SettingsProvider.GetInstance().GetSetting(SettingsProvider.CUR_VER));
								args.Add("data", thorArgs);
								args.Add("accessToken", "thor_access_token_placeholder");

								// Written as a single unindented line.
								File.WriteAllText(thorArgsPath, args.ToString(Newtonsoft.Json.Formatting.None));

								AVLog.Log(LogSource.ThorAnalysisCollector, "Json Template to pass args:" +':' + "Reading Thor Script file and Json template", true);

                                AVLog.Log(LogSource.ThorAnalysisCollector, "Updating Template File to convert into input json file", true);

                                // The launcher receives only the path of the arguments file,
                                // quoted so that spaces in the working directory survive, plus a
                                // fixed debug level.
                                startInfo.Arguments = "-INPUT \"" + thorArgsPath + "\" -debugLevel 5";
                                startInfo.UseShellExecute = false;
                                startInfo.CreateNoWindow = true;

                                // Called only after the arguments file exists, since both paths
                                // are passed to it.
                                FileAccessHelper.ExternalTool.ChmodFile(thorLauncher, thorArgsPath);

                                Process thorProcess = Process.Start(startInfo);
                                // Waits with no timeout, so this thread, and with it the
                                // Scheduler's finished notification, blocks until the launcher
                                // exits.
                                thorProcess.WaitForExit();

                                AVLog.Log(LogSource.ThorAnalysisCollector, "Checking Thor Exception file", true);
                                // Any stderr file left by the launcher is treated as an error
                                // report and its whole text is logged; the run is still recorded
                                // as done below.
                                if (File.Exists(stderrFile))
                                {
                                    string thorException = File.ReadAllText(stderrFile);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "There is an error While running THOR: " + ":", true);
                                    AVLog.Log(LogSource.ThorAnalysisCollector, "Exception Thor-> " + thorException, true);
                                }
								thorProcess.Dispose();

								args = null;
								thorArgs = null;
								inv = null;

								// Reached only after the launcher has exited. Every earlier
								// continue leaves the stored time untouched, so skipped
								// invocations stay due.
								UpdateLastReference(invId);
                            }
							}
                        }
                        catch (Exception ex)
                        {
                            AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while Processing Collection : ", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                        }
                    }
                }

				if (invocations != null) {
					invocations.Clear();
					invocations = null;
				}
				result = null;
				jsonObject = null;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception Occoured : ", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace?? "", false);
            }
            finally
            {
                // Runs on every path, including early returns and unexpected exceptions, so the
                // Scheduler always learns that this collection ended.
                Scheduler.Instance.CollectionFinished(Scheduler.CollectionType.Thor);
                AVLog.Log(LogSource.ThorAnalysisCollector, "**********Ending ThorAnalysisCollector***********", false);
            }
        }

        /// <summary>
        /// Returns true when path resolves strictly below baseDir, ignoring case. A separator is
        /// appended to the root so that a sibling such as ...\Thor2 does not match ...\Thor.
        /// baseDir itself does not count as inside, because its full path lacks the trailing
        /// separator.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides in two phases whether an invocation is due. First the interval: with no interval
        /// or no stored time it is due, and Daily, Weekly and Hourly need more than 1 day, 7 days
        /// or 1 hour since the stored time; any other interval value is due at once. For example, a
        /// stored 08:00 with Hourly gives false at 08:59 and true at 09:01. Second, if it is due
        /// and LAST_INVOCATION is set, now must also fall inside that window. An exception in the
        /// first phase leaves the result false.
        /// </summary>
        private bool CanInvoke(string id, string intervalString, string lastInvocation)
        {
            bool ret = false;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Invocation Start. InvId[" + intervalString + ']', false);
                string lastTime = GetLasttime(id);
                AVLog.Log(LogSource.ThorAnalysisCollector, "GetLasttime: [" + lastTime + ']', false);
                if (!TextHelper.IsBlank(intervalString) && !TextHelper.IsBlank(lastTime))
                {

                    // DateTime.Parse uses the current culture and throws on an unreadable stored
                    // time, which lands in the outer catch and returns false.
                    DateTime dt = DateTime.Parse(lastTime);
                    if (intervalString.Equals("Daily"))
                    {
                        ret = DateTime.Now > dt.AddDays(1);
                    }
                    else if (intervalString.Equals("Weekly"))
                    {
                        ret = DateTime.Now > dt.AddDays(7);
                    }
                    else if (intervalString.Equals("Hourly"))
                    {
                        ret = DateTime.Now > dt.AddHours(1);
                    }
                    else
                    {
                        ret = true;
                    }
                }
                else
                {
                    ret = true;
                }

                AVLog.Log(LogSource.ThorAnalysisCollector, string.Format("Time to invoke: [{0}] irrespective of enforcement.", ret), false);
                if (ret)
                {
                    if (!TextHelper.IsBlank(lastInvocation))
                    {
                        try
                        {
                            // The window is two yyyyMMddHHmmss stamps joined by a single hyphen,
                            // parsed with the invariant culture, with both ends inclusive.
                            // Anything that does not split into exactly two parts, or fails to
                            // parse, makes the result false.
                            string[] strings = lastInvocation.Split('-');
                            if (strings.Length == 2)
                            {
                                DateTime start = DateTime.ParseExact(strings[0], "yyyyMMddHHmmss",
                                                                       System.Globalization.CultureInfo.InvariantCulture);

                                DateTime end = DateTime.ParseExact(strings[1], "yyyyMMddHHmmss",
                                                                       System.Globalization.CultureInfo.InvariantCulture);
                                // The parsed stamps are compared with DateTime.Now, so they are
                                // taken as local times.
                                ret = DateTime.Now >= start && DateTime.Now <= end;
                            }
                            else
                            {
                                throw new Exception("Invocation times not in correct format.");
                            }
                        }
                        catch (Exception ex)
                        {
                            ret = false;
                            AVLog.Log(LogSource.ThorAnalysisCollector, "Invocation times [" + lastInvocation + "] not formatted properly. Parsing problems with the times.", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                            AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                        }
                    }
                    AVLog.Log(LogSource.ThorAnalysisCollector, string.Format("Time to invoke: [{0}] with enforcement.", ret), false);
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Could not calulate if time to invoke Thor.", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
            return ret;
        }

        /// <summary>
        /// Returns the stored LASTTIME for id as a UTC string from DateTimeExt.ToJSONTime. It
        /// returns null when the file, the entry or the field is missing, or when reading or
        /// converting fails, and CanInvoke treats a null as due.
        /// </summary>
        private string GetLasttime(string id)
        {
            string lastTime = null;
            try
            {
				if (File.Exists(JSON_PATH))
				{
					// The as cast yields null for JSON that is not an object; the indexer below
					// then throws, and the catch returns null.
					JObject jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(JSON_PATH)) as JObject;
					var obj = jsonObj[id];

					if (obj != null)
					{
						var dateTime = obj["LASTTIME"];
						if (dateTime != null)
							lastTime = DateTimeExt.ToJSONTime(((DateTime)dateTime).ToUniversalTime());
					}
				}
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception occoured in GetLasttime", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
            return lastTime;
        }

        /// <summary>
        /// Records the current UTC time as LASTTIME for id. It creates the state file and its
        /// folder on first use, adds an entry for an unknown id, or replaces the existing value. An
        /// entry that exists without a LASTTIME field is left as it is, though the file is still
        /// rewritten, and errors are logged and not rethrown.
        /// </summary>
        private void UpdateLastReference(string id)
        {
            try
            {
                String lastTime = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());

                if (!File.Exists(JSON_PATH))
                {
					Directory.CreateDirectory(Path.GetDirectoryName(JSON_PATH));
					JObject idObj = new JObject { { "LASTTIME", lastTime } };
                    JObject jsonObj = new JObject {  {id,idObj } };
                    File.WriteAllText(JSON_PATH, jsonObj.ToString());
                }
                else
                {
                    JObject jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(JSON_PATH)) as JObject;
                    var obj = jsonObj[id];
                    if (obj != null)
                    {
                        var lt = obj["LASTTIME"];
                        if (lt != null)
                        {
                            lt.Replace(lastTime);
                        }
                    }
                    else
                    {
                        JObject idObj = new JObject { { "LASTTIME", lastTime } };
                        jsonObj.Add(id, idObj);
                    }
                    // The whole file is rewritten each time, indented by JObject.ToString.
                    File.WriteAllText(JSON_PATH, jsonObj.ToString());
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception occoured in UpdateLastReference", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Asks the server for the current version of the given package path and returns its
        /// "version" field. It returns null when the download is empty, is not JSON, lacks the
        /// field or throws.
        /// </summary>
        private string GetThorVersion(string baseUrl, string thorPath)
        {
            string version = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Getting explicit part of thor root path out...", true);
                Uri uriValue = new Uri(baseUrl);
                // Only the scheme and authority of baseUrl are kept, so any path in DEV_URL is
                // dropped; with thorPath "thor-collect" the request goes to
                // /torvonix_v2/invoker/fileoperations/thor-collect on that host.
                string path = string.Concat(uriValue.Scheme + "://" + uriValue.Authority, "/torvonix_v2/invoker/fileoperations/", thorPath);
                AVLog.Log(LogSource.ThorAnalysisCollector, "explicit part of thor root path is " + path + "...", true);

				JObject jsonObj = null;
                string content = APIClient.DownloadString(path);
                if (!string.IsNullOrWhiteSpace(content))
                {
					try
					{
						AVLog.Log(LogSource.ThorAnalysisCollector, "version.json response content is " + content + "...", true);
						jsonObj = JObject.Parse(content);
					}
					catch { }
				}
                version = jsonObj?["version"]?.ToString();
				jsonObj = null;

				AVLog.Log(LogSource.ThorAnalysisCollector, "version.json version is " + version + "...", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while trying to get explicit downloadfilePath...", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                version = null;
            }
            return version;
        }

        /// <summary>
        /// Reads &lt;basePath&gt;/&lt;package&gt;/version.txt through APIClient.DownloadString and
        /// returns the text exactly as received, or null on an exception.
        /// </summary>
        private string GetLocalThorVersion(string basePath, string thorPackage)
        {
            string version = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Getting thor version from local path...", true);
                string path = basePath + "/" + thorPackage + "/version.txt";
                AVLog.Log(LogSource.ThorAnalysisCollector, "local thor version path is " + path + "...", true);
                version = APIClient.DownloadString(path);
                AVLog.Log(LogSource.ThorAnalysisCollector, "local thor version is " + version + "...", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while trying to get local thor version...", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                version = null;
            }
            return version;
        }

        /// <summary>
        /// Reports whether dir already holds the wanted version. driverVersion.txt, which
        /// WriteThorVersionFile creates after a successful install, takes priority, and the
        /// executable's FileVersion is read only when that file is missing. The text must equal
        /// version exactly, so a missing folder, missing files or extra whitespace all give false
        /// and trigger a reinstall.
        /// </summary>
        private bool CheckThorVersionInfo(string dir, string fileName, string version)
        {
            bool ret = false;
            try
            {
                string driverVersion = null;
                
                string path = Path.Combine(dir, "driverVersion.txt");
                if (File.Exists(path))
                {
                    //check driverVersion.txt
                    driverVersion = File.ReadAllText(path);
                }
                else
                {
                    //check exe
                    string exePath = Path.Combine(dir, fileName);
                    if (File.Exists(exePath))
                    {
                        var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                        driverVersion = versionInfo?.FileVersion;

                    }
                }

                ret = driverVersion == version;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while checking driver version info...", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                ret = false;
            }
            return ret;
        }
        
        /// <summary>
        /// Writes the version text alone, with no newline, so that the exact comparison in
        /// CheckThorVersionInfo matches it on the next run; the folder is created if needed.
        /// </summary>
        private void WriteThorVersionFile(string dir, string fileName, string version)
        {
            try
            {
                string path = Path.Combine(dir, "driverVersion.txt");
                Directory.CreateDirectory(dir);
                File.WriteAllText(path, version);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while trying to write driver Version info...", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Downloads /torvonix_v2/invoker/fileoperations/download/&lt;thorPath&gt;/&lt;version&gt;
        /// from the DEV_URL host into zipDir\ThorPackage.zip and returns that path. An empty body
        /// or an exception returns null, so the caller can try the local source.
        /// </summary>
        private string DownloadThorPackage(string baseUrl, string zipDir, string thorPath, string version)
        {
            string zipFile = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Getting thor package from server...", true);
                Uri uriValue = new Uri(baseUrl);
                string host = uriValue.Scheme + "://" + uriValue.Authority;
                string url = host + "/torvonix_v2/invoker/fileoperations/download/" + thorPath + "/" + version;
                AVLog.Log(LogSource.ThorAnalysisCollector, "Starting to download file from [" + url + "]", true);
                byte[] buffer = APIClient.DownloadBytes(url);
                if (buffer != null && buffer.Length != 0)
                {
                    zipFile = Path.Combine(zipDir, "ThorPackage.zip");
                    File.WriteAllBytes(Path.Combine(zipDir, "ThorPackage.zip"), buffer);
                }
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "Nothing downloaded!", false);
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "Finished downloading of Thor Zip: [" + zipFile + "]", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while trying to download thor", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                zipFile = null;
            }
            return zipFile;
        }

        /// <summary>
        /// Fallback source under PROD_DIR. The file name is the package name in lower case, a
        /// hyphen and the version, so ThorRuntime with version 3.0 gives
        /// &lt;basePath&gt;/ThorRuntime/thorruntime-3.0.zip. Returns zipDir\ThorPackage.zip on
        /// success, or null when nothing is downloaded or an exception occurs.
        /// </summary>
        private string DownloadLocalThorPackage(string basePath, string zipDir, string thorPackage, string version)
        {
            string zipFile = null;
            try
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Trying to use old thor", true);
                string url = basePath + "/" + thorPackage + "/" + thorPackage.ToLower() + "-" + version + ".zip";
                AVLog.Log(LogSource.ThorAnalysisCollector, "Starting to download file from [" + url + "]", true);
                byte[] buffer = APIClient.DownloadBytes(url);
                if (buffer != null && buffer.Length != 0)
                {
                    zipFile = Path.Combine(zipDir, "ThorPackage.zip");
                    File.WriteAllBytes(Path.Combine(zipDir, "ThorPackage.zip"), buffer);
                }
                else
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "Nothing downloaded!", false);
                }
                AVLog.Log(LogSource.ThorAnalysisCollector, "Finished downloading of Thor Zip: [" + zipFile + "]", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Exception while trying to get old Thor to use", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, ex.StackTrace ?? "", false);
                zipFile = null;
            }
            return zipFile;
        }
    }
}
