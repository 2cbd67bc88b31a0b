using System.ServiceProcess;

namespace Core.FolderAction.WinService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Hosts a single service; ServiceBase.Run blocks until the service stops.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new FolderActionWinService() };
            
            ServiceBase.Run(ServicesToRun);
        }
    }
}
