/*
 * Installs the service, removing any service with the same name beforehand, and starts it once
 * installation finishes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;

namespace EVLEVIAServerService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void EVLEVIAServerServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Starts the service by the name it was just registered under.
            using (ServiceController sc = new ServiceController(this.EVLEVIAServerServiceInstaller.ServiceName))
            {
                sc.Start();
            }
        }

        private void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            List<ServiceController> services = new List<ServiceController>(ServiceController.GetServices());
            foreach (ServiceController item in services)
            {
                // Only the first matching service is uninstalled, because the method returns after
                // it.
                if (item.ServiceName == EVLEVIAServerServiceInstaller.ServiceName)
                {
                    //uninstall existing service
                    ServiceInstaller si = new ServiceInstaller();

                    // The temporary installer shares the running installation's Context, which its
                    // Uninstall call uses.
                    si.Context = Context;
                    si.ServiceName = EVLEVIAServerServiceInstaller.ServiceName;

                    si.Uninstall(null);
                    return;
                }
            }
        }
    }
}
