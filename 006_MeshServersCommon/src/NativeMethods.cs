using System;
using System.Runtime.InteropServices;

namespace MeshServersCommon {
    /// <summary>
    /// P/Invoke declarations for the service control manager in advapi32, resolved only from
    /// System32. No CharSet is given, so strings marshal as ANSI. SetLastError is not set, so
    /// Marshal.GetLastWin32Error does not reflect these calls. Handles from OpenSCManager and
    /// OpenService are IntPtr.Zero on failure, and any other handle has to be released through
    /// CloseServiceHandle by the caller. QueryServiceConfig2 reports the size it needs through
    /// pcbBytesNeeded when the buffer is too small.
    /// </summary>
    internal class NativeMethods {

        /// <summary>
        /// Establishes a connection to the service control manager on the specified computer and opens the specified service control
        /// manager database.
        /// </summary>
        /// <param name="machineName">
        /// The name of the target computer. If the pointer is NULL or points to an empty string, the function connects to the local
        /// computer.
        /// </param>
        /// <param name="databaseName">
        /// The name of the service control manager database to be opened. If the pointer is NULL, the SERVICES_ACTIVE_DATABASE
        /// database is opened by default.
        /// </param>
        /// <param name="desiredAccess">
        /// The access to the service control manager. This parameter must specify at least one of the token access
        /// types, such as SC_MANAGER_CONNECT.
        /// </param>
        /// <returns>
        /// If the function succeeds, the return value is a handle to the specified service control manager database.
        /// If the function fails, the return value is NULL.
        /// </returns>
        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, ServiceControlAccessRights desiredAccess);

        /// <summary>
        /// Closes a handle to a service control manager or service object.
        /// </summary>
        /// <param name="hSCObject">A handle to the service control manager object or the service object to close.</param>
        /// <returns>If the function succeeds, the return value is nonzero.</returns>
        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Opens an existing service.
        /// </summary>
        /// <param name="hSCManager">
        /// A handle to the service control manager database. The CreateService or OpenSCManager function returns this handle.
        /// </param>
        /// <param name="serviceName">The name of the service to be opened.</param>
        /// <param name="desiredAccess">The access to the service. Before granting the requested access, the system checks the token in the caller's security descriptor.</param>
        /// <returns>
        /// If the function succeeds, the return value is a handle to the service.
        /// If the function fails, the return value is NULL.
        /// </returns>
        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, ServiceAccessRights desiredAccess);

        /// <summary>
        /// Retrieves the optional configuration parameters of a service.
        /// </summary>
        /// <param name="hService">A handle to the service.</param>
        /// <param name="dwInfoLevel">The configuration information to be returned.</param>
        /// <param name="lpBuffer">
        /// A pointer to the buffer that receives the requested data structure. The type of data structure depends on the value of the
        /// dwInfoLevel parameter.
        /// The buffer must be large enough to contain the structure, including any strings to which members of the structure point.
        /// </param>
        /// <param name="cbBufSize">The size of the buffer, in bytes.</param>
        /// <param name="pcbBytesNeeded">
        /// A pointer to a variable that receives the number of bytes needed to return all requested data if the buffer is too small.
        /// </param>
        /// <returns>Returns nonzero (true) if successful, or false otherwise.</returns>
        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int QueryServiceConfig2(IntPtr hService, ServiceConfig2InfoLevel dwInfoLevel, IntPtr lpBuffer, int cbBufSize, out int pcbBytesNeeded);


        /// <summary>
        /// Changes the optional configuration parameters of a service.
        /// </summary>
        [DllImport("advapi32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int ChangeServiceConfig2(
IntPtr hService,
ServiceConfig2InfoLevel dwInfoLevel,
IntPtr lpInfo);

        /// <summary>
        /// Private constructor so no instance is created; only the static externs are used.
        /// </summary>
        private NativeMethods() { }
    }
}
