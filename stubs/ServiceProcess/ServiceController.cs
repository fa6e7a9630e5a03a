// Stand-in for the Windows service manager's ServiceController, used off Windows. A service is
// registered by the SC stand-in as a file "services/NAME" beside the executable, holding lines
// "binpath=PATH" and "start=TYPE"; Start runs that program and keeps its process id in
// "services/NAME.pid".
using System.Diagnostics;
using System.IO;
using System.Linq;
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
            Process process = Process.Start(new ProcessStartInfo(binPath) { UseShellExecute = false });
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
            process.Kill();
            process.WaitForExit();
            File.Delete(PidFile);
        }

        public void Dispose()
        {
        }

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
