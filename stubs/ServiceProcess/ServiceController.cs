// Stand-in for the Windows service manager's ServiceController, used off Windows. A service is
// registered by the SC stand-in as a file "services/NAME" beside the executable, holding lines
// "binpath=PATH" and "start=TYPE". Start runs that program as a service manager does: detached
// from the caller's console (input from /dev/null, output and errors appended to
// "services/NAME.log") and in session 0, which off Windows is a session outside this machine's
// view: a new process id namespace (unshare, as root). Its process id goes to "services/NAME.pid".
// Stop sends SIGTERM, as a service manager off Windows does, and waits for the service to end.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private readonly string mName;

        public ServiceController(string name)
        {
            mName = name;
        }

        private string ServiceFile
        {
            get { return Path.Combine(AppContext.BaseDirectory, "services", mName); }
        }

        private string PidFile
        {
            get { return ServiceFile + ".pid"; }
        }

        public string ServiceName
        {
            get
            {
                if (!File.Exists(ServiceFile))
                {
                    throw new InvalidOperationException("Service " + mName + " was not found on computer '.'.");
                }
                return mName;
            }
        }

        public ServiceControllerStatus Status
        {
            get { return ServiceProcess() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public bool CanStop
        {
            get { return Status == ServiceControllerStatus.Running; }
        }

        public void Start()
        {
            string binPath = File.ReadAllLines(ServiceFile).Where(x => x.StartsWith("binpath=")).Select(x => x.Substring("binpath=".Length)).FirstOrDefault();
            if (string.IsNullOrEmpty(binPath) || !File.Exists(binPath))
            {
                throw new InvalidOperationException("Cannot start service " + mName + " on computer '.': the program '" + binPath + "' does not exist.");
            }
            ProcessStartInfo info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add("exec setsid unshare --pid --fork --mount-proc \"$0\" < /dev/null >> \"$1\" 2>&1");
            info.ArgumentList.Add(binPath);
            info.ArgumentList.Add(ServiceFile + ".log");
            Process process = Process.Start(info);
            File.WriteAllText(PidFile, process.Id.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        public void Stop()
        {
            Process process = ServiceProcess();
            if (process == null)
            {
                throw new InvalidOperationException("Cannot stop service " + mName + ": it is not running.");
            }
            // The service leads a process group of its own; SIGTERM goes to the group, so it
            // reaches the program inside the namespace.
            kill(-process.Id, SIGTERM);
            process.WaitForExit();
            File.Delete(PidFile);
        }

        public void Dispose()
        {
        }

        private const int SIGTERM = 15;

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);

        private Process ServiceProcess()
        {
            try
            {
                Process process = Process.GetProcessById(int.Parse(File.ReadAllText(PidFile)));
                return process.HasExited ? null : process;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
