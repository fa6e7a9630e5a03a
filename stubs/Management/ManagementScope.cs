// Stand-in for WMI's connection types (System.Management), used off Windows: there is no WMI
// service to connect to, so a scope is connected once Connect is called.
namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
        }
    }
}
