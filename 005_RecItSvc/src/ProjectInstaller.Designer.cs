namespace RecItSvc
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
            this.RecItSvc = new System.ServiceProcess.ServiceProcessInstaller();
            this.RecItSvcInstaller = new System.ServiceProcess.ServiceInstaller();
            this.RecItSvcInstaller.Committed += new System.Configuration.Install.InstallEventHandler(this.RecItSvcInstaller_Committed);
            // 
            // RecItSvc
            // 
            this.RecItSvc.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.RecItSvc.Password = null;
            this.RecItSvc.Username = null;
            // 
            // RecItSvcInstaller
            // 
            this.RecItSvcInstaller.ServiceName = "RecItSvc";
            this.RecItSvcInstaller.Description = "SIP Recorder Service";
            this.RecItSvcInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.RecItSvc,
            this.RecItSvcInstaller});
        }

        private System.ServiceProcess.ServiceProcessInstaller RecItSvc;
        private System.ServiceProcess.ServiceInstaller RecItSvcInstaller;
    }
}
