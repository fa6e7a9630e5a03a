// Stand-in for the Windows service manager's ServiceBase, used off Windows. Run only calls
// OnStart; nothing here talks to a service manager.
namespace System.ServiceProcess
{
    public class ServiceBase
    {
        public string ServiceName { get; set; }

        public static void Run(ServiceBase service)
        {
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
