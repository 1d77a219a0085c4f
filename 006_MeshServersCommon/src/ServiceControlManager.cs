using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MeshServersCommon
{
    /// <summary>
    /// A connection to the service control manager of this machine, used by the service installers.
    /// The handle is released on Dispose.
    /// </summary>
    public class ServiceControlManager : IDisposable
    {
        private IntPtr scManager;

        public ServiceControlManager()
        {
            scManager = NativeMethods.OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
            if (scManager == IntPtr.Zero) throw new Win32Exception("Unable to open the service control manager.");
        }

        /// <summary>
        /// The service is restarted one minute after each of its first three failures; the count of
        /// failures starts again after a day without one. A restart action needs the start right.
        /// </summary>
        public void SetRestartOnFailure(string serviceName)
        {
            const int actionCount = 3;
            IntPtr service = NativeMethods.OpenService(scManager, serviceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG | ServiceAccessRights.SERVICE_START);
            if (service == IntPtr.Zero) throw new Win32Exception("Unable to open the service " + serviceName + ".");
            int actionSize = Marshal.SizeOf(typeof(SC_ACTION));
            IntPtr actions = Marshal.AllocHGlobal(actionSize * actionCount);
            IntPtr failureActions = IntPtr.Zero;
            try
            {
                for (int i = 0; i < actionCount; i++)
                {
                    Marshal.StructureToPtr(new SC_ACTION { Type = SC_ACTION_TYPE.SC_ACTION_RESTART, Delay = 60000 }, actions + (i * actionSize), false);
                }
                SERVICE_FAILURE_ACTIONS info = new SERVICE_FAILURE_ACTIONS { dwResetPeriod = 86400, lpRebootMsg = null, lpCommand = null, cActions = actionCount, lpsaActions = actions };
                failureActions = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SERVICE_FAILURE_ACTIONS)));
                Marshal.StructureToPtr(info, failureActions, false);
                if (NativeMethods.ChangeServiceConfig2(service, ServiceConfig2InfoLevel.SERVICE_CONFIG_FAILURE_ACTIONS, failureActions) == 0)
                {
                    throw new Win32Exception("Unable to set the failure actions of the service " + serviceName + ".");
                }
            }
            finally
            {
                if (failureActions != IntPtr.Zero) Marshal.FreeHGlobal(failureActions);
                Marshal.FreeHGlobal(actions);
                NativeMethods.CloseServiceHandle(service);
            }
        }

        public void Dispose()
        {
            if (scManager != IntPtr.Zero)
            {
                NativeMethods.CloseServiceHandle(scManager);
                scManager = IntPtr.Zero;
            }
        }
    }
}
