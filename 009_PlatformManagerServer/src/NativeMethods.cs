/*
 * Declares P/Invoke entry points into advapi32 for the Windows Service Control Manager. A handle
 * from OpenSCManager goes to OpenService, and the service handle it returns is used with
 * QueryServiceConfig2 or ChangeServiceConfig2. Each handle is then released with
 * CloseServiceHandle.
 */
using System;
using System.Runtime.InteropServices;

namespace PlatformManagerServer
{
    class NativeMethods
    {
        /// <summary>
        /// DefaultDllImportSearchPaths makes the loader look for advapi32 only in System32, not in
        /// the application directory.
        /// </summary>
        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, ServiceControlAccessRights desiredAccess);

        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int CloseServiceHandle(IntPtr hSCObject);

        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, ServiceAccessRights desiredAccess);

        /// <summary>
        /// When the buffer is too small, the call fails and writes the required size to
        /// pcbBytesNeeded, so callers usually call it twice.
        /// </summary>
        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int QueryServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpBuffer, int cbBufSize, out int pcbBytesNeeded);

        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int ChangeServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpInfo);

        private NativeMethods() { }
    }
}
