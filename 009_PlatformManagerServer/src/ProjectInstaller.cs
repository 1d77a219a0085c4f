/*
 * Registers the executable as an automatically started service under the LocalSystem account.
 * After installation it configures the service to restart on failure. InitializeComponent builds
 * the two installers and adds them to Installers, and the framework runs them in that order.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using MeshServersCommon;

namespace PlatformManagerServer
{
    /// <summary>
    /// This class is called from program.cs when the user runs the installation for this program.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        public ServiceInstaller serviceInstaller;
        public ServiceProcessInstaller serviceProcessInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after the service is registered, so the service name already exists. The
        /// ServiceControlManager is disposed when the using block ends.
        /// </summary>
        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (var serviceControl = new ServiceControlManager())
            {
                serviceControl.SetRestartOnFailure(this.serviceInstaller.ServiceName);
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service name set here is the one passed to SetRestartOnFailure. The display name is
        /// the one Program uses to find the service during an update.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            serviceInstaller = new ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller.Password = null;
            serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            serviceInstaller.Description = "Remote management of server software and web sites";
            serviceInstaller.DisplayName = "Intel® EMA Platform Manager";
            serviceInstaller.ServiceName = "PlatformManager";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.AfterInstall += serviceInstaller_AfterInstall;
            // 
            // ProjectInstaller
            // 
            Installers.AddRange(new Installer[] {serviceProcessInstaller, serviceInstaller});
        }
    }
}
