/*
 * Binds static extern methods to exports of imrsdk_x64.dll through platform invoke. The exports
 * cover library setup and teardown, options, certificates, client registration, serial-over-LAN
 * text sessions, and IDER sessions with device state and statistics. Every import uses cdecl, ANSI
 * strings and the exact export name, which is taken from the managed method name, and each returns
 * an AmtImrSdkTypes.ImrResult. IMR_AddClient hands out a uint client identifier, and every
 * per-client call takes it as its first argument. Structured data crosses as byte arrays or as
 * caller-owned unmanaged buffers whose sizes match constants in AmtImrSdkTypes.
 */
using System;
using System.Runtime.InteropServices;
using System.Dynamic;


namespace ManageabilityStack.code.AmtRedirect
{
    internal static class AmtImrImports64
    {
        /// <summary>
        /// One library name shared by every import. The attribute on each method makes the loader
        /// look for it in this assembly's directory.
        /// </summary>
        const string DllName = "imrsdk_x64.dll";

        /// <summary>
        /// EntryPoint comes from nameof and ExactSpelling is set. Renaming a method therefore
        /// renames the export looked up, and no A- or W-suffixed variant is tried.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_Init)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_Init(IntPtr versionInfo, [MarshalAs(UnmanagedType.LPStr)] string iniFilePath);

        /// <summary>
        /// Each socketsCallbacks element is a raw function pointer. A delegate behind one must stay
        /// referenced from managed code while the library can call it, because the garbage
        /// collector does not see references held by native code.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_InitEx)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_InitEx(IntPtr versionInfo, [MarshalAs(UnmanagedType.LPStr)] string iniFilePath, IntPtr[] socketsCallbacks);

        /// <summary>
        /// Takes a connection identifier, not a client identifier, which is the same uint type the
        /// socket callback delegates receive as conId.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_ReadyReadSock)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_ReadyReadSock(uint connId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_Close)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_Close();

        /// <summary>
        /// Unlike IMR_GetOpt, argLen is passed by value here, so the library cannot report a size
        /// back through it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_SetOpt)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_SetOpt(uint clientId, uint option, IntPtr arg, int argLen);

        /// <summary>
        /// argLen holds the size of the buffer at arg and receives the length of the value.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_GetOpt)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_GetOpt(uint clientId, uint option, IntPtr arg, ref int argLen);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_SetClientCertificate)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_SetClientCertificate([MarshalAs(UnmanagedType.LPStr)] string commonName);

        /// <summary>
        /// IMR_GetErrorString takes no buffer length. The len reported here is therefore the only
        /// size a caller has for the errorString buffer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_GetErrorStringLen)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_GetErrorStringLen(AmtImrSdkTypes.ImrResult res, out int len);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_GetErrorString)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_GetErrorString(AmtImrSdkTypes.ImrResult res, IntPtr errorString);

        /// <summary>
        /// Each string crosses as a null-terminated ANSI copy, so characters outside the system
        /// code page may not survive the conversion.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_SetCertificateInfo)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_SetCertificateInfo([MarshalAs(UnmanagedType.LPStr)] string rootCert, [MarshalAs(UnmanagedType.LPStr)] string privateCert, [MarshalAs(UnmanagedType.LPStr)] string certPass);

        /// <summary>
        /// The GUID byte array is pinned and passed as a pointer, and AmtSdkGuidSize is 16 bytes.
        /// clientId receives the identifier that the per-client calls below take.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_AddClient)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_AddClient(AmtImrSdkTypes.ImrClientType type, [MarshalAs(UnmanagedType.LPStr)] string ip, byte[] guid, out uint clientId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_RemoveClient)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_RemoveClient(uint clientId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_RemoveAllClients)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_RemoveAllClients();

        /// <summary>
        /// clientList is an unmanaged buffer, and listSize comes back as an out value.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_GetAllClients)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_GetAllClients(IntPtr clientList, out int listSize);

        /// <summary>
        /// info points to a client-info block of 148 bytes (AmtSdkImrSdkClientInfoSize). Those
        /// bytes are 4 for the type enum, 128 (MaxIpLen) for the address and 16 for the GUID.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_GetClientInfo)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_GetClientInfo(uint clientId, IntPtr info);

        /// <summary>
        /// loginParams crosses as a pointer to its raw bytes, so its layout must match the native
        /// session-parameter structure. touts is passed through as an untyped pointer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_SOLOpenTCPSession)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_SOLOpenTCPSession(uint clientId, byte[] loginParams, IntPtr touts, AmtImrSdkTypes.SolLoopbackMode loopback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_SOLOpenTCPSessionEx)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_SOLOpenTCPSessionEx(uint clientId, byte[] paramsEx, IntPtr touts, AmtImrSdkTypes.SolLoopbackMode loopback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_SOLCloseSession)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_SOLCloseSession(uint clientId);

        /// <summary>
        /// len is passed apart from the array and must not exceed data.Length.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_SOLSendText)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_SOLSendText(uint clientId, byte[] data, int len);

        /// <summary>
        /// data is a caller-allocated unmanaged buffer, and len is passed by reference, so the
        /// library can change it before returning.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_SOLReceiveText)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_SOLReceiveText(uint clientId, IntPtr data, ref int len);

        /// <summary>
        /// drive0 and drive1 cross as null-terminated ANSI strings. An IderTimeOut block, which
        /// holds three UInt16 fields, takes 6 bytes.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_IDEROpenTCPSession)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_IDEROpenTCPSession(uint clientId, byte[] sessionParams, IntPtr touts, [MarshalAs(UnmanagedType.LPStr)] string drive0, [MarshalAs(UnmanagedType.LPStr)] string drive1);

        /// <summary>
        /// Takes the same drive and timeout arguments as IMR_IDEROpenTCPSession, with paramsEx in
        /// place of sessionParams.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_IDEROpenTCPSessionEx)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_IDEROpenTCPSessionEx(uint clientId, byte[] paramsEx, IntPtr touts, [MarshalAs(UnmanagedType.LPStr)] string drive0, [MarshalAs(UnmanagedType.LPStr)] string drive1);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_IDERCloseSession)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_IDERCloseSession(uint clientId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_IDERClientFeatureSupported)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_IDERClientFeatureSupported(uint clientId, IntPtr supportedFeatures);

        /// <summary>
        /// state receives an IderDeviceState made of four 4-byte enums, 16 bytes in all, which
        /// matches AmtSdkImrSdkDeviceStateSize.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_IDERGetDeviceState)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_IDERGetDeviceState(uint clientId, IntPtr state);

        /// <summary>
        /// iderDeviceCmd holds an IderDeviceCmd as four 4-byte enums, 16 bytes in all.
        /// iderDeviceResult receives two SetResult values, 2 × 4 = 8 bytes, which matches
        /// AmtSdkImrSdkSetDeviceStateResultSize.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_IDERSetDeviceState)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_IDERSetDeviceState(uint clientId, byte[] iderDeviceCmd, IntPtr iderDeviceResult);

        /// <summary>
        /// iderStatistics receives 40 bytes (AmtSdkImrSdkStatisticsSize). Two flags plus eight
        /// UInt32 counters come to 40 bytes only when each flag takes 4 bytes, as a Win32 BOOL
        /// does.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = nameof(IMR_IDERGetSessionStatistics)), DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        public static extern AmtImrSdkTypes.ImrResult IMR_IDERGetSessionStatistics(uint clientId, IntPtr iderStatistics);
    }
}
