using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace ManageabilityStack.code.AmtRedirect
{
    /// <summary>
    /// Constants, callback signatures and data shapes shared with the native redirection SDK. The
    /// sizes below are byte counts that hand-built buffers must match exactly.
    /// </summary>
    public class AmtImrSdkTypes
    {
        public const int TcpSessionParamsVersion = 2;
        public const int MaxNameLen = 128;
        public const int MaxPasswordLen = 128;
        public const int MaxIpLen = 128;

        /// <summary>
        /// The primitive sizes that the composite sizes below are built from. Changing one here
        /// does not recompute the others.
        /// </summary>
        public const int AmtSdkUshortSize            = 2;
        public const int AmtSdkIntSize               = 4;
        public const int AmtSdkEnumSize              = 4;
        public const int AmtSdkGuidSize              = 16;
        /// <summary>
        /// Byte length of a packed session-parameter buffer passed as byte[] to the open-session
        /// imports. Keep it in step with the field lengths above.
        /// </summary>
        public const int AmtSdkImrSdkTcpSessionParamsSize   = 652;
        public const int AmtSdkImrSdkVersionInfoSize        = 32;
        /// <summary>
        /// 148 = 4 (client type enum) + 128 (MaxIpLen) + 16 (GUID), in the order of ClientInfo.
        /// </summary>
        public const int AmtSdkImrSdkClientInfoSize         = 148;
        /// <summary>
        /// Client type enum followed by an IP field of MaxIpLen bytes.
        /// </summary>
        public const int AmtSdkImrSdkClientTypeAndIpSize    = 132;  //(4 + 128);
        public const int AmtSdkImrSdkClientFeatureSize      = 128;

        /// <summary>
        /// Four 4-byte DeviceState values, in the field order of IderDeviceState.
        /// </summary>
        public const int AmtSdkImrSdkDeviceStateSize        = 16;
        /// <summary>
        /// Two 4-byte SetResult values, one for each device.
        /// </summary>
        public const int AmtSdkImrSdkSetDeviceStateResultSize   = 8; //(2 * 4);
        /// <summary>
        /// 40 bytes, which matches the ten fields of IderStatistics at 4 bytes each.
        /// </summary>
        public const int AmtSdkImrSdkStatisticsSize             = 40;

        /// <summary>
        /// Groups a proxy endpoint with the credentials used for the session that runs through it.
        /// </summary>
        public class SocksProxy
        {
            public string Server;
            public uint Port;
            public TcpSessionParams SessionPar;
        }

        /// <summary>
        /// Socket callbacks that native code calls back into. A delegate passed to native code must
        /// stay referenced on the managed side for as long as the SDK may call it, or it can be
        /// garbage collected.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int OpenHandler(uint clientId, uint conId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int CloseHandler(uint conId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SendHandler(IntPtr buffer, uint length, uint conId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int ReceiveHandler(IntPtr buffer, ref uint length, uint conId);


        public struct ImrVersion
		{
            public UInt16 Major;
            public UInt16 Minor;
        };

        // The following enumeration is used to identify session types and 
        // link types provided by the AMT.

        // ImrClientType defines the client types supported by the AMT.
        public enum ImrClientType
		{
            CliTcp = 1,    // Non-encrypted TCP client
            CliTls = 2,    // Encrypted, 128-bit TLS over TCP client
            CliTls256 = 3  // Encrypted, 256-bit TLS over TCP client
        };

        public enum ProxyType
		{
            ProxyNoProxy = 0,
            ProxySocksV5 = 1
        };

        // ImrResult defines the error codes of the API functions.
        public enum ImrResult
		{
            ImrResOk                         = 0,
            ImrResError                      = 1,
            ImrResInvalidParameter           = 2,
            ImrResNotInitialized             = 3,
            ImrResAlreadyInitialized         = 4,
            ImrResMemAllocFailed             = 5,
            ImrResUnsupported                = 6,
            ImrResClientNotFound             = 7,
            ImrResDuplicateClient            = 8,
            ImrResClientNotActive            = 9,
            ImrResClientActive              = 10,
            ImrResSessionAlreadyOpen        = 11,
            ImrResSessionClosed             = 12,
            ImrResSocketError               = 13,
            ImrResUnknownProtocol           = 14,
            ImrResProtocolAlreadyRegistered = 15,
            ImrResPending                   = 16,
            ImrResUnexpectedPacket          = 17,
            ImrResTimeout                   = 18,
            ImrResCorruptPacket             = 19,
            ImrResOsError                   = 20,
            ImrResIderVersionNotSupported   = 21,
            ImrResIderCommandRunning        = 22,
            ImrResStorageFailure            = 23,
            ImrResUnknown                   = 24,
            ImrResAuthFailed                = 25,
            ImrResClientTypeUnknown         = 26,
            ImrResClientBusy                = 27,
            ImrResClientUnsupported         = 28,
            ImrResClientError               = 29,
            ImrResNotEnoughSpace            = 30,
            ImrResSessionLoopback           = 31,
            ImrResTlsConnectionFailed       = 32,
            ImrResSocksError                = 33,
            ImrResSocksAuthFail             = 34,
            ImrResOobSolDisabled            = 35,
            ImrResAuditLogFull              = 36,      ///< Audit log is full
            ImrResClientInvalidOption       = 37,
            ImrResUserConsentRequired       = 38,
        };

        public enum SolLoopbackMode
		{
            SolLoopbackNone = 0,
            SolLoopbackRs232C,
        };

        /// <summary>
        /// Pairs a native result code with readable text for that code.
        /// </summary>
        public struct Status
		{
            public ImrResult Result;
            public string ResultString;
        }; 
  
        /// <summary>
        /// A managed view of the credentials. The native side receives them packed into a
        /// fixed-size byte buffer, not this struct.
        /// </summary>
        public struct TcpSessionParams
		{
            public string UserName;      ///< Null terminated ASCII username.
            public string Password;      ///< Null terminated ASCII password.
        };

        #region Core IDER types

        public struct FeaturesSupported
        {
            public bool IderDevPrimary;      ///< Enable, disable and check state of Primary devices are supported
            public bool IderDevSecondary;    ///< Enable, disable and check state of Secondary devices are supported
        };

        public enum DeviceState
        {
            IderDisabled = 0,       ///< Devices disabled
            IderEnabled = 1,        ///< Devices enabled
        };

        public struct IderDeviceState
        {
            public DeviceState PrimaryDefault;       ///< Whether Primary disk will be redirected or not after next boot
            public DeviceState PrimaryCurrent;       ///< Whether Primary disk is currently redirected or not
            public DeviceState SecondaryDefault;     ///< Whether Secondary disk will be redirected or not after next boot
            public DeviceState SecondaryCurrent;     ///< Whether Secondary disk is currently redirected or not
        };

        /// <summary>
        /// Implicit values 0, 1 and 2 are sent to native code, so the member order matters.
        /// </summary>
        public enum SetOperation
        {
            IderEnable,     ///< Enable the device
            IderDisable,    ///< Disable the device
            IderNop,        ///< Do nothing, sets the only configuration
        };

        /// <summary>
        /// Implicit values 0, 1 and 2. Reordering the members changes what the SDK receives.
        /// </summary>
        public enum SetOption
        {
            IderSetOnReset,      ///< If desired state will be different than the current one, change it after next boot.
                                 /// Otherwise, do nothing.
            IderSetGracefully,   ///< To be used when the device is currently redirected.
                                 /// Stop redirecting after the current transaction is completed.
            IderSetImmediately   ///< To be used when the device is currently redirected.
                                 /// Don't wait for the end of the current transaction, stop redirecting immediately.
        };

        /// <summary>
        /// Values are read back from native code; 0 means the command was rejected.
        /// </summary>
        public enum SetResult
        {
            IderRejected,   ///< Command rejected
            IderDone,       ///< Command done
        };

        public struct IderDeviceCmd
        {
            public SetOperation PrimaryDevOperation;        ///< Operation on the Primary device
            public SetOption PrimaryDevOperationTiming;     ///< Timing of the Primary device operation
            public SetOperation SecondaryDevOperation;      ///< Operation on the Secondary device
            public SetOption SecondaryDevOperationTiming;   ///< Timing of the Secondary device operation
        };

        public struct IderDeviceResult
        {
            public SetResult PrimaryDevResult;    ///< Whether the command for the Primary device was rejected or accepted
            public SetResult SecondaryDevResult;  ///< Whether the command for the Secondary device was rejected or accepted
        };

        public struct IderStatistics
        {
            public bool ErrorState;      ///< In error state, meaning that communication errors were detected.

            public bool DataTransfer;    ///< Data transfer is currently in progress.

            public UInt32 NumReopen;     ///< Number of times the connection was reopened without an IDER reset.

            public UInt32 NumError;      ///< Total number of communication errors detected.

            public UInt32 NumReset;      ///< Total number of reset received.

            public UInt32 LastCmdLength; ///< Length of last command (bytes).

            public UInt32 DataSent;      ///< Amount of data transferred from the console to the remote device (Kbytes).

            public UInt32 DataReceived;  ///< Amount of data transferred from the remote device to the console (Kbytes).

            public UInt32 PacketsSent;   ///< Number of packets transmitted to the AMT device.

            public UInt32 PacketsReceived;       ///< Number of packets received from the AMT device.
        };

        public struct IderTimeOut
        {
            public UInt16 Rx;        ///< Time out in seconds, -1 for default, 0 to disable time out checking
            public UInt16 Tx;        ///< Time out in seconds, -1 for default, 0 to disable time out checking
            public UInt16 Hb;        ///< Time out in seconds, -1 for default, 0 to disable time out checking
        }

        #endregion


        /// <summary>
        /// The managed counterpart of the 148-byte native client record: type, address, then GUID.
        /// </summary>
        public struct ClientInfo
		{
            public ImrClientType Type;
            public string Address;
            public Guid Guid;
		}
    }
}
