/*
 * Entry point that hands a single service instance to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace EVLEVIAServerService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new EVLEVIAServerService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
