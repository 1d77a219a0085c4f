using System;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace PlatformManagerServer
{
    public class PlatformManagerService : ServiceBase
    {
        public PlatformControllerServer server = null;
        private IContainer components;

        public PlatformManagerService()
        {
            InitializeComponent();

            // Enable the ability to handle power events, like suspend to RAM.
            this.CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Initialization runs on its own thread so OnStart returns at once and the service
                // control manager is not kept waiting. Only failures to create or start the thread
                // are caught here; exceptions inside Initialization are not.
                Thread thread = new Thread(new ThreadStart(this.Initialization));
                thread.Start();
            }
            catch (Exception exception)
            {
                File.AppendAllText("PlatformManagerError.txt", DateTime.Now.ToString() + " --> " + exception + "\r\n\r\n");
            }
        }

        private void Initialization()
        {
            Utils.LogFilePath = Application.StartupPath;
            server = new PlatformControllerServer(true);
            Thread.Sleep(1500);
            server.Init();
            // The reset handler is attached only after Init returns, so a reset raised during Init
            // is not handled.
            server.OnResetMessage += Server_OnResetMessage;
            // Without a certificate the server stays initialized but is never started.
            if (server.Certificate != null) { server.Start(); }
        }

        /// <summary>
        /// A reset reuses the normal stop and start path. Only the current server resets, once:
        /// the field is cleared, and OnStart builds a new server on a new thread that sets it.
        /// Passing null is fine because OnStart ignores its arguments.
        /// </summary>
        private void Server_OnResetMessage(PlatformControllerServer sender)
        {
            try
            {
                // Stop and start everything.
                lock (this) { if (sender != server) return; this.OnStop(); server = null; }
                Thread.Sleep(500);
                this.OnStart(null);
            }
            catch (Exception exception)
            {
                File.AppendAllText("PlatformManagerError.txt", DateTime.Now.ToString() + " --> " + exception + "\r\n\r\n");
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Unsubscribe before Stop so the old instance cannot trigger another reset. If
                // OnStop runs before Initialization has assigned the server, the null dereference
                // is caught and logged below.
                server.OnResetMessage -= Server_OnResetMessage;
                server.Stop();
            }
            catch (Exception exception)
            {
                File.AppendAllText("PlatformManagerError.txt", DateTime.Now.ToString() + " --> " + exception + "\r\n\r\n");
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Power events that arrive before initialization are accepted by returning true.
            if (server == null) return true;
            return server.OnPowerEvent(powerStatus);
        }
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
            this.ServiceName = "Platform Manager";
        }
    }
}
