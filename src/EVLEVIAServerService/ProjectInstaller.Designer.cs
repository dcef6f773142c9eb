namespace EVLEVIAServerService
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.ProjectInstaller_BeforeInstall);
            this.EVLEVIAServerServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.EVLEVIAServerServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // EVLEVIAServerServiceProcessInstaller
            // 
            this.EVLEVIAServerServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.EVLEVIAServerServiceProcessInstaller.Password = null;
            this.EVLEVIAServerServiceProcessInstaller.Username = null;
            // 
            // EVLEVIAServerServiceInstaller
            // 
            this.EVLEVIAServerServiceInstaller.Description = "Contoso Üniversitesi WebScanner projesi için gerekli olan servistir.";
            this.EVLEVIAServerServiceInstaller.DisplayName = "Contoso - Web Scanner";
            this.EVLEVIAServerServiceInstaller.ServiceName = "EVLEVIAServerService";
            this.EVLEVIAServerServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.EVLEVIAServerServiceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.EVLEVIAServerServiceInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.EVLEVIAServerServiceProcessInstaller,
            this.EVLEVIAServerServiceInstaller});
        }

        private System.ServiceProcess.ServiceProcessInstaller EVLEVIAServerServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller EVLEVIAServerServiceInstaller;
    }
}
