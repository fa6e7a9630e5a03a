using System.Threading;
using System.ServiceProcess;
using System.Security.Principal;

using ResourceStrings;

static class ServiceBootstrap
{
    public static string AgentServiceName = StringTable.GetString(-1766588093 ^ -1766580689);

    /// <summary>
    /// Blocks the calling thread inside ServiceBase.Run until the service stops. The event is
    /// handed to the service instance, and the name comes from AgentServiceName.
    /// </summary>
    internal static void RunService(AutoResetEvent serviceEvent)
    {
        ServiceBase.Run(new SelbeRia.SelbeRia(serviceEvent) { ServiceName = AgentServiceName });
    }
}
