/*
 * Installer found through the RunInstaller attribute. After the service set up in
 * InitializeComponent is installed, it turns on restart on failure and starts the service.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.AccessControl;
using MeshServersCommon;

namespace MeshAjaxServer
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both steps use the service name from InitializeComponent; restart on failure is set
        /// before the service starts.
        /// </summary>
        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            // Restart ON failure
            using (ServiceControlManager sc = new ServiceControlManager())
            {
                sc.SetRestartOnFailure(this.serviceInstaller.ServiceName);
            }

            // Start the service
            using (ServiceController ctl = new ServiceController(this.serviceInstaller.ServiceName))
            {
                ctl.Start();
            }
        }
    }
}
