/*
 * Registers the service installers built in InitializeComponent. Once the install is committed, it
 * uses WMI to call Win32_Service.Change on the installed service with DesktopInteract set to true.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace RecItSvc
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after commit, when the service already exists, and finds it by the same ServiceName
        /// the designer sets.
        /// </summary>
        private void RecItSvcInstaller_Committed(object sender, InstallEventArgs e)
        {
            System.Management.ConnectionOptions mc = new System.Management.ConnectionOptions();
            mc.Impersonation = System.Management.ImpersonationLevel.Impersonate;
            System.Management.ManagementScope ms = new
                System.Management.ManagementScope(@"root\CIMV2", mc);
            ms.Connect();
            System.Management.ManagementObject service = new
                System.Management.ManagementObject(@"Win32_Service.Name='" + RecItSvcInstaller.ServiceName + "'");
            System.Management.ManagementBaseObject inPar = service.GetMethodParameters("Change");
            inPar["DesktopInteract"] = true;
            System.Management.ManagementBaseObject outPar = service.InvokeMethod("Change", inPar, null);
        }
    }
}
