/*
 * Installs, removes or runs an agent Windows service, picking the mode from the process session
 * and the command-line options. Main first fixes the install, log and data folders in AppPaths and
 * loads the encrypted settings file; if that load fails it logs and returns. Options come from
 * every argument joined together and split on ';' into lowercase key/value pairs. Any of the
 * service options, or a non-zero session, chooses one of: registering and starting the service
 * with SC, reporting and deleting it, or running the Scheduler in the console until Ctrl+C.
 * Otherwise the process hands control to ServiceBootstrap.RunService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using SelbeRia;
using System.Threading;
using System.Runtime;
using Newtonsoft.Json.Linq;
using Logger;
using PathProvider;
using ResourceStrings;

namespace ServiceLauncher
{
    class Program
    {
        /// <summary>
        /// Handle that Main blocks on in both run modes; it is created just before the Scheduler or
        /// ServiceBootstrap receives it.
        /// </summary>
        static AutoResetEvent waitHandle;
        /// <summary>
        /// Decrypted settings, set by PrepareConfig and read by GetSetting under lockSettings; it
        /// stays null until PrepareConfig succeeds.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject jSettings = null;
        /// <summary>
        /// Created at the start of Main, so PrepareConfig and GetSetting throw if called before
        /// that.
        /// </summary>
        static object lockSettings;

        /// <summary>
        /// One parsed option. Its key is lowercased, and its value is null when the option had no
        /// '='.
        /// </summary>
        class CommandArgument
        {
            string _key;
            string _value;

            public string GetKey()
            {
                return _key;
            }

            public void SetKey(string s)
            {
                _key = s;
            }

            public string GetValue()
            {
                return _value;
            }

            public void SetValue(string s)
            {
                _value = s;
            }
        }

        /// <summary>
        /// Returns the setting's JSON text. A missing key makes the indexer return null, so
        /// ToString throws.
        /// </summary>
        private static string GetSetting(string key)
        {
            lock (lockSettings)
            {
                return jSettings[key].ToString();
            }
        }

        /// <summary>
        /// Reads the settings file from the install folder, decrypts it and parses it as JSON. It
        /// replaces jSettings under the lock, and any read, decrypt or parse error reaches the
        /// caller.
        /// </summary>
        private static void PrepareConfig()
        {
            lock (lockSettings)
            {
                jSettings = JObject.Parse(Crypto.Decrypt(File.ReadAllText(Path.Combine(AppPaths.InstallationDir(), StringTable.GetString(5546)))));
            }
        }

        /// <summary>
        /// Tells the API that the agent is being removed, using the stored request in an encrypted
        /// file. All errors are logged and swallowed, so the uninstall that follows still runs.
        /// Nothing is sent when the file is absent.
        /// </summary>
        private static void ReportUninstall()
        {
            try
            {
                string infoFile = Path.Combine(AppPaths.InstallationDir(), StringTable.GetString(4990));
                if (File.Exists(infoFile))
                {
                    ApiResult result = null;
                    // The decrypted file holds the whole request object, and its "info" member is
                    // itself JSON kept as a string.
                    JObject request = JObject.Parse(Crypto.Decrypt(File.ReadAllText(infoFile)));
                    JObject info = new JObject();
                    // If "info" is missing or not valid JSON, the catch keeps the empty object
                    // from above, so "{}" is sent back in its place.
                    try
                    {
                        info = JObject.Parse(request["info"].ToString());
                        if (info != null)
                        {
                            // Sets one entry of the inner object to JSON null before the request
                            // is re-serialized.
                            info[StringTable.GetString(2358)] = null;
                        }
                    }
                    catch
                    {
                    }

                    // Writes the edited inner object back as a string, matching the format it was
                    // read in.
                    request["info"] = info.ToString();
                    // The endpoint comes from SettingsProvider, not from the jSettings loaded by
                    // PrepareConfig.
                    result = new APIClient(SettingsProvider.GetInstance().GetSetting(StringTable.GetString(296))).Call(request);

                    // Counted as success only when the call succeeded and returned a non-blank
                    // body; otherwise a failure is printed and a different message is logged.
                    if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                    {
                        Console.WriteLine(StringTable.GetString(9062));
                        ErrorLogger.Log(StringTable.GetString(9062), false);
                    }
                    else
                    {
                        Console.WriteLine(StringTable.GetString(9204));
                        ErrorLogger.Log(StringTable.GetString(9332), false);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(StringTable.GetString(9204), ex.Message);
                ErrorLogger.Log(StringTable.GetString(9420), false);
                ErrorLogger.Log(ex.Message, false);
                ErrorLogger.Log(ex.StackTrace, false);
            }
        }

        static async Task Main(string[] args)
        {
            // Asks the runtime to compact the large object heap once, at the next full collection,
            // which GC.Collect then forces.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();

            lockSettings = new object();

            // All later paths hang off the folder of the running executable.
            AppPaths.InstallationDir(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
            AppPaths.SettingsFile(Path.Combine(AppPaths.InstallationDir(), "info"));
            AppPaths.SettingsFile2(Path.Combine(AppPaths.InstallationDir(), "info.dat"));
            AppPaths.ServerInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AgentService"));

            if (!Directory.Exists(AppPaths.DownloadDir()))
            {
                Directory.CreateDirectory(AppPaths.DownloadDir());
            }

            if (!Directory.Exists(AppPaths.LogDir()))
            {
                Directory.CreateDirectory(AppPaths.LogDir());
            }

            if (!Directory.Exists(AppPaths.ServerInfo()))
            {
                Directory.CreateDirectory(AppPaths.ServerInfo());
            }

            if (!Directory.Exists(Path.Combine(AppPaths.ServerInfo(), "agent")))
            {
                Directory.CreateDirectory(Path.Combine(AppPaths.ServerInfo(), "agent"));
            }

            // Without settings nothing else can run, so a load failure logs the message and stack
            // and ends Main.
            try
            {
                PrepareConfig();
            }
            catch (System.Exception e)
            {
                ErrorLogger.Log("[@I/F^A5.10^C4SErrDownloa^C5dingS0.11^A3.3.0.2.nal^C6 Me:ssa7ge: ", false);
                ErrorLogger.Log("[@I/F^A5.10^C4SErrDownloa^C5dingS0.11^A3.3.0.3.nal S^C6ta:c7k:  ", false);
                ErrorLogger.Log(e.Message ?? "", false);
                ErrorLogger.Log(e.StackTrace ?? "", false);
                return;
            }

            // Arguments are joined with no separator before splitting on ';'. For example,
            // "service-start;" and "x=Y" become "service-start;x=Y", which gives keys
            // "service-start" and "x" (value "y"). A repeated key makes ToDictionary throw.
            Dictionary<string, CommandArgument> options = string.Concat(args).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x =>
                {
                    if (x.Contains("="))
                    {
                        // Splits on every '=', but only the first part is kept as the key and the
                        // second as the value. For example, "a=b=c" gives key "a", value "b".
                        string[] param = x.Split("=".ToCharArray());
                        CommandArgument argument = new CommandArgument();
                        argument.SetKey(param[0].Trim().ToLower());
                        argument.SetValue(param.Length > 1 ? param[1].Trim().ToLower() : null);
                        return argument;
                    }
                    else
                    {
                        CommandArgument argument = new CommandArgument();
                        argument.SetKey(x.ToLower());
                        argument.SetValue(null);
                        return argument;
                    }
                })
                .ToDictionary(x => x.GetKey(), x => x);

            // Session 0 is the non-interactive session Windows services run in. A higher ID means
            // the process was started from a user session.
            int sessionID = Process.GetCurrentProcess().SessionId;
            bool hasServiceInstall = options.ContainsKey("service-install");
            bool hasServiceStart = options.ContainsKey("service-start");
            bool hasServiceUninstall = options.ContainsKey("service-uninstall");
            // "service-install" has no branch of its own below, so on its own it reaches the
            // console-run branch.
            if (sessionID > 0 || hasServiceInstall || hasServiceStart || hasServiceUninstall)
            {
                if (options.ContainsKey("service-start"))
                {
                    // The service-start option registers the service with SC before starting it.
                    string filepath;                   
                    List<string> stdout_list;
                    using (ServiceController sc = new ServiceController(ServiceBootstrap.AgentServiceName))
                    {
                        string serviceName = null;
                        // If reading ServiceName throws, the catch leaves null, which is read as
                        // "not registered". A matching name stops the process here.
                        try { serviceName = sc.ServiceName; }
                        catch { serviceName = null; }
                        if (sc != null && serviceName == ServiceBootstrap.AgentServiceName)
                        {
                            Console.WriteLine("Service already installed");
                            return;
                        }
                    }

                    // Tries several sources in turn for the executable's path, as each can be
                    // blank. The last fallback is the main module of the process.
                    string assemblyLoc = Assembly.GetExecutingAssembly().Location;
                    Console.WriteLine("assemblyLoc: " + assemblyLoc);

                    if (string.IsNullOrWhiteSpace(assemblyLoc))
                    {
                        assemblyLoc = typeof(Program).Assembly.Location;
                        Console.WriteLine("assemblyTypeLoc: " + assemblyLoc);
                    }

                    if (string.IsNullOrWhiteSpace(assemblyLoc))
                    {
                        assemblyLoc = Assembly.GetEntryAssembly().Location;
                        Console.WriteLine("assemblyEntryLoc: " + assemblyLoc);
                    }

                    if (string.IsNullOrWhiteSpace(assemblyLoc))
                    {
                        assemblyLoc = Process.GetCurrentProcess().MainModule.FileName;
                        Console.WriteLine("assemblyCurClass: " + assemblyLoc);
                    }

                    string dir = Path.GetDirectoryName(assemblyLoc);
                    Console.WriteLine("Dir: " + dir);
                    Console.WriteLine("Loc: " + assemblyLoc);
                    Console.WriteLine("SVC: " + ServiceBootstrap.AgentServiceName + ".exe");

                    // The service binary is expected beside this executable, named after the
                    // service.
                    filepath = Path.Combine(dir, ServiceBootstrap.AgentServiceName + ".exe");

                    Console.WriteLine("Path: " + filepath);

                    // Registers the service to start automatically. SC needs the space after
                    // "binpath=" and "start=".
                    ProcessStartInfo psi = new ProcessStartInfo("SC", "create " + ServiceBootstrap.AgentServiceName + " binpath= \"" + filepath + "\" start= auto");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.RedirectStandardOutput = true;
                    stdout_list = new List<string>();

                    Process p = Process.Start(psi);

                    // Reads all output before WaitForExit, so a full output pipe cannot stall the
                    // child process.
                    while (!p.StandardOutput.EndOfStream)
                    {
                        stdout_list.Add(p.StandardOutput.ReadLine());
                    }

                    p.WaitForExit();

                    if (p.ExitCode == 0)
                    {
                        Console.WriteLine("Service Install Success");
                        using (ServiceController sc = new ServiceController(ServiceBootstrap.AgentServiceName))
                        {
                            try
                            {
                                // Starts the service only if it is not already running and waits
                                // with no timeout. Any start error just prints a failure.
                                if (sc.Status != ServiceControllerStatus.Running)
                                {
                                    sc.Start();
                                    sc.WaitForStatus(ServiceControllerStatus.Running);
                                    Console.WriteLine("Service Start Success");
                                }
                            }
                            catch
                            {
                                Console.WriteLine("Service Start Failed");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Service Install Failed");
                        // SC's output lines are joined with no separators for display.
                        Console.WriteLine(String.Concat(stdout_list.ToArray()));
                    }

                    p.Dispose();
                    p = null;
                }
                else if (options.ContainsKey("service-uninstall"))
                {
                    // Reports to the API before the service is removed.
                    ReportUninstall();

                    List<string> stdout_list;
                    using (ServiceController sc = new ServiceController(ServiceBootstrap.AgentServiceName))
                    {
                        string serviceName = null;
                        try { serviceName = sc.ServiceName; }
                        catch { serviceName = null; }
                        if (sc != null && serviceName == ServiceBootstrap.AgentServiceName)
                        {
                            // Asks the service to stop without waiting for it. The delete below
                            // then runs at once.
                            if (sc.CanStop) { sc.Stop(); }
                        }
                    }

                    // Same SC pattern as the install branch, here removing the service
                    // registration.
                    ProcessStartInfo psi = new ProcessStartInfo("SC", "delete " + ServiceBootstrap.AgentServiceName);
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.RedirectStandardOutput = true;
                    stdout_list = new List<string>();

                    Process p = Process.Start(psi);

                    while (!p.StandardOutput.EndOfStream)
                    {
                        stdout_list.Add(p.StandardOutput.ReadLine());
                    }

                    p.WaitForExit();

                    if (p.ExitCode == 0)
                    {
                        Console.WriteLine("Service Uninstall Success");
                    }
                    else
                    {
                        Console.WriteLine("Service Uninstall Failed");
                        Console.WriteLine(String.Concat(stdout_list.ToArray()));
                    }
                }
                else
                {
                    // No service option was given, so the agent runs in the console with a
                    // Scheduler on the shared handle.
                    Scheduler scheduler = null;
                    Console.WriteLine("Executing on console session");
                    Console.WriteLine("Press Ctrl+C to stop execution of the service");

                    waitHandle = new AutoResetEvent(false);
                    waitHandle.Reset();
                    
                    scheduler = new Scheduler(waitHandle, false);
                    // The handler stops the scheduler. Because it does not set Cancel, Ctrl+C
                    // still ends the process after the handler returns.
                    Console.CancelKeyPress += delegate(object c_sender, ConsoleCancelEventArgs c_args)
                    {
                        Console.WriteLine("exited gracefully");
                        scheduler.Stop();
                    };
                    scheduler.Start();
                    // Blocks until the handle is set. Only the Scheduler was given it here.
                    waitHandle.WaitOne();
                    Console.WriteLine("Service exited");
                }
            }
            else
            {
                // Service mode: ServiceBootstrap gets the handle, and Main blocks until it is set.
                waitHandle = new AutoResetEvent(false);
                waitHandle.Reset();
                ServiceBootstrap.RunService(waitHandle);
                waitHandle.WaitOne();
            }

            options.Clear();
            options = null;
        }
    }
}
