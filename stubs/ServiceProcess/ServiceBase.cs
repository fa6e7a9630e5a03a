// Stand-in for the Windows service manager's ServiceBase, used off Windows. Run calls OnStart and
// returns; a service manager off Windows stops a service with SIGTERM, which Run hands to OnStop
// instead of ending the process, so the program's Main ends on its own.
using System.Runtime.InteropServices;

namespace System.ServiceProcess
{
    public class ServiceBase
    {
        public string ServiceName { get; set; }

        // Held so that the SIGTERM handler stays registered for the life of the service.
        private static PosixSignalRegistration stopRequest;

        public static void Run(ServiceBase service)
        {
            stopRequest = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                service.OnStop();
            });
            service.OnStart(new string[0]);
        }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }
    }
}
