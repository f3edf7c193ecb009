/*
 * Process entry point that hands one WindService instance to ServiceBase.Run, which blocks while
 * the service runs.
 */
using System.ServiceProcess;
using System.Security.Permissions;


namespace AuthRestApiWinServ {
    static class Program {
        [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
        static void Main() {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new WindService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
