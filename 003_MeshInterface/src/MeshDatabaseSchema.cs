/*
 * Declares the named integer codes the rest of the program works with: device branding and
 * hardware kinds, database operation results, power states and power commands, Intel AMT control
 * and provisioning modes, access rights, protocol block types, remote management and relay
 * commands, event masks, message flags and server broadcast types. None of these types has
 * behavior, and every member has an explicit value. Renaming a member is harmless, but changing a
 * number changes what an already stored or exchanged integer means. Several enums give the same
 * idea different numbers, so converting between them needs an explicit mapping rather than a cast.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace MeshInterface
{
    public enum BrandIdentity
    {
        Unknown = 0,
        IntelBased = 1,
        vProEnterprise = 2,
        vProEssentials = 3,
    }

    public enum HwSku
    {
        None = 0,
        Amt = 1,
        Ism = 2,
        Unknown = 3,
    }

    /// return codes from MeshNodeDatabase methods
    public enum DbReturn
    {
        /// <summary>
        /// Error is the only negative value, so a sign test separates failure from Nothing, Added
        /// and Updated. Added and Updated have the same numbers as
        /// AddUpdateOperationResult.Inserted and Updated.
        /// </summary>
        Error = -1,
        Nothing = 0,
        Added = 1,
        Updated = 2,
    }

    /// <summary>
    /// Value 1 has no member, so casting 1 gives an unnamed value rather than an error.
    /// ModernStandby and Unknown sit far outside the 2 to 16 run, so a range check over 2..16
    /// leaves them out.
    /// </summary>
    public enum AmtPowerStates
    {
        Unsupported = 0,
        PowerOn = 2,
        SleepLight = 3,
        SleepDeep = 4,
        PowerCycleOffSoft = 5,
        PowerOffHard = 6,
        Hibernate = 7,
        PowerOffSoft = 8,
        PowerCycleOffHard = 9,
        MasterBusReset = 10,
        DiagnosticInterrupt = 11,
        PowerOffSoftGraceful = 12,
        PowerOffHardGraceful = 13,
        MasterBusResetGraceful = 14,
        PowerCycleOffSoftGraceful = 15,
        PowerCycleOffHardGraceful = 16,
        ModernStandby = 900,

        Unknown = 999,
    }

    /// <summary>
    /// Same-named states have different numbers than in AmtPowerStates. PowerOn is 0 here and 2
    /// there, and Hibernate is 5 here and 7 there, so values must be mapped member by member.
    /// </summary>
    public enum AgentPowerStates
    {
        PowerOn = 0,
        PowerOff = 2,
        Sleep = 4,
        Hibernate = 5,
        PowerCycle = 8,
        ModernStandby = 9,

        Unknown = 999,
    }

    /// <summary>
    /// Values 0 to 19 (with 9 unassigned) and 200 form the main set. Each member from 103 to 116
    /// equals 100 plus the same-named AmtPowerStates value: SleepLight is 103 here and 3 there, and
    /// PowerOffSoft is 108 here and 8 there.
    /// </summary>
    public enum MeshPowerCommands
    {
        Nop = 0, // No action
        Logoff = 1, //Skip power control and just try to logoff all users
        /// <summary>
        /// The lower members follow no offset. PowerOffSoftGraceful is 2 here but 12 in
        /// AmtPowerStates, while SleepDeep is 4 in both, so neither a cast nor a fixed offset
        /// converts between the two.
        /// </summary>
        PowerOffSoftGraceful = 2,
        PowerCycleOffSoftGraceful = 3,
        SleepDeep = 4,
        Hibernate = 5,
        DisplayOn = 6, //Display on for 20 seconds
        KeepAwake = 7, // Keep display awake for 20 seconds
        Beep = 8, //Sound computer beep
        PowerOn = 10,
        PowerCycleOffHard = 11, // AMT power control
        PowerOffHard = 12,  // AMT power control
        Vibrate = 13, // Will cause an Android device to vibrate
        Flash = 14, // Will cause an Android device to flash
        PowerOnToBios = 15,
        PowerCycleToBios = 16,
        PowerCycleToIderImgSol = 17,
        PowerCycleToIderIsoSol = 18,
        PowerCycleToPxe = 19,
        // Legacy AMT power commands
        SleepLight = 103, // AMT power control
        // Unsupported power commands
        PowerCycleOffSoft = 105, // AMT power control (not used)
        PowerOffSoft = 108, // (not used)
        MasterBusReset = 110, // (not used)
        PowerOffHardGraceful = 113, // (not used)
        MasterBusResetGraceful = 114, // (not used)
        PowerCycleOffHardGraceful = 116, // (not used)

        AlertMessage = 200
    }

    /// <summary>
    /// These modes and IntelAmtProvisioningMode number the same two modes differently. Client is 1
    /// and Admin is 2 here, but ClientControlMode is 3 and AdminControlMode is 1 there, so casting
    /// Admin (2) directly gives Reserved1.
    /// </summary>
    public enum IntelAmtControlMode
    {
        Notprovisioned = 0,
        Client = 1,
        Admin = 2,
        Reserved = 3,
    }

    public enum IntelAmtProvisioningMode // NOTE: Do not modify, protocol values
    {
        None = 0,
        AdminControlMode = 1,
        Reserved1 = 2,
        ClientControlMode = 3,
        Reserved2 = 4,
    }
    public enum IntelAmtProvisioningState
    {
        Pre = 0,           // Unprovisioned
        In = 1,            // In Provisioning
        Post = 2,          // Provisioned
    }


    /// <summary>
    /// Each right is a distinct power of two from 1 to 1024, so rights combine with | and are
    /// tested with &amp;. For example, AllowWakeup | AllowKvm is 65. The enum has no Flags
    /// attribute, so ToString on a combined value prints the number, not member names.
    /// </summary>
    public enum MeshRights
    {
        AllowWakeup = 1,
        AllowSleep = 2,
        AllowReset = 4,
        AllowTcpTraffic = 8,
        AllowAlert = 16,
        AllowConsolePrompt = 32,
        AllowKvm = 64,
        AllowFileAccess = 128,
        AllowWmi = 256,
        AllowLocation = 512,
        AllowUserConsentKvm = 1024
    }

    public enum AgentLocalAdminMode
    {
        Unknown = 0,
        NoAdmin = 1,
        PublicInfo = 2,
        PrivateInfo = 3,
        PrivateInfoManage = 4,
        PublicInfoManage = 5,
        AllPublic = 6
    }

    // The list of known block types and their hex values
    public enum ProtocolBlocks
    {
        /// <summary>
        /// Values run from 0x0001 to 0x0038 with 0x0020 skipped, then 0x003A, CUSTOM at 100, user
        /// blocks 1000 to 1031 and desktop blocks 2001 to 2004. No two members share a value, so a
        /// switch over this enum has at most one case per number.
        /// </summary>
        NODEPUSH = 0x0001,   // Server Data Push to everyone
        NODEPULL = 0x0002,   // Server Data Push only to clients we like
        NODENOTIFY = 0x0003, // Server Data notify put on clients have changed
        NODECHALLENGE = 0x0004,
        NODECRESPONSE = 0x0005,
        TARGETSTATUS = 0x0006,
        LOCALEVENT = 0x0007,
        AESCRYPTO = 0x0008,
        SESSIONKEY = 0x0009,
        SYNCSTART = 0x000a,
        SYNCMETADATA = 0x000b,
        SYNCREQUEST = 0x000c,
        NODEID = 0x000d,
        AGENTID = 0x000e,
        PING = 0x000f,
        SETUPADMIN = 0x0010,
        POLICY = 0x0011,
        POLICYSECRET = 0x0012,
        EVENTMASK = 0x0013,
        RECONNECT = 0x0014,
        GETSTATE = 0x0015,
        CERTENCRYPTED = 0x0016,
        GETCOOKIE = 0x0017,
        COOKIE = 0x0018,
        SESSIONCKEY = 0x0019,
        INTERFACE = 0x001A,
        MULTICAST = 0x001B,
        SELFEXE = 0x001C,
        LEADERBADGE = 0x001D,
        NODEINFO = 0x001E,
        TARGETEVENT = 0x001F,
        DEBUG = 0x0021,
        TCPRELAY = 0x0022,
        CERTSIGNED = 0x0023,
        ERRORCODE = 0x0024,
        MESSAGE = 0x0025, // messages send admin->agent or user->gateway
        CMESSAGE = 0x0026, // messages sent with callback
        EMESSAGE = 0x0027, // messages send agent->gateway for events
        SEARCH = 0x0028,
        MESSAGERELAY = 0x0029, // message relay to another mesh
        USERINPUT = 0x002A, // Command from the user asking for something being sent to the mesh node for processing
        APPID = 0x002B, // Application identifier
        APPSUBSCRIBE = 0x002C, // used when app asks to subscribe
        APPDIRECT = 0x002D,
        APPREQACK = 0x002E,
        APPACK = 0x002F,
        SERVERECHO = 0x0030,
        KVMINFO = 0x0031,
        REMOTEWAKE = 0x0032, // ask mesh to wake a specific agentid
        NEWCONNECTTOKEN = 0x0033,
        WIFISCAN = 0x0034,
        AMTPROVISIONING = 0x0035, // report on state of amt provisioning.
        ANDROIDCOMMAND = 0x0036, // 54
        NODEAPPDATA = 0x0037, // 55
        PROXY = 0x0038, // 56

        APPSUBSCRIBERS = 0x003A,

        CUSTOM = 100,

        // User Block
        USERAUTH = 1000,
        USERMESH = 1001,
        USERMESHS = 1002,
        USERNODES = 1003,
        JUSERMESHS = 1004,
        JUSERNODES = 1005,
        USERPOWERSTATE = 1006,
        JMESHPOWERTIMELINE = 1007,
        JMESHPOWERSUMMARY = 1008,
        USERCOMMAND = 1009,
        POWERBLOCK = 1010,
        MESHACCESSCHANGE = 1011,
        COOKIEAUTH = 1012,
        NODESTATECHANGE = 1013,
        /// <summary>
        /// The notation changes to hex here, but the decimal sequence continues without a gap after
        /// NODESTATECHANGE.
        /// </summary>
        JUSERNODE = 0x03F6, // 1014
        AMTWSMANEVENT = 0x03F7, // 1015
        ROUTINGCOOKIE = 0x03F8, // 1016
        JCOLLABORATION = 0x03F9, // 1017

        JRELATIONS = 0x03FA, // 1018
        SETCOLLABSTATE = 0x03FB, // 1019
        ADDRELATION = 0x03FC, // 1020
        DELETERELATION = 0x03FD, // 1021
        ACCEPTRELATION = 0x03FE, // 1022
        RELATIONCHANGEEVENT = 0x03FF, // 1023
        COLLBCHANGEEVENT = 0x0400, // 1024
        MULTICONSOLEMESSAGE = 0x0401, // 1025
        CONSOLEID = 0x0402, // 1026
        CHANGERELATIONDATA = 0x0403, // 1027

        SETUSERDATA = 0x0404, // 1028
        GETUSERDATA = 0x0405, // 1029

        SERVERAUTH = 0x0406, // 1030
        REALMS = 0x0407, // 1031

        // Desktop
        GUESTREMOTEDESKTOP = 0x07D1, //2001
        /// <summary>
        /// With GUESTREMOTEDESKTOP, the desktop members run from 2001 to 2004, so 1032 to 2000 have
        /// no member.
        /// </summary>
        GUESTWEBRTCMESH = 0x07D2, // 2002
        AGENTCONFIGURATIONCHANGED = 0x07D3, // 2003
        USERROLE = 0x07D4, // 2004
    }

    // Server->Agent control channel commands
    public enum RemoteManagementCommands
    {
        /// <summary>
        /// KVM commands fill 0 to 17 with no gap. ECHO is 21 and file commands start at 50, so 18
        /// to 20, 22 to 49 and 65 to 69 are unassigned. The numbered variants such as GETDIR2 and
        /// FILEUPLOAD2 are separate codes from their originals.
        /// </summary>
        KVM_NOP = 0,             // KVM System
        KVM_KEY = 1,
        KVM_MOUSE = 2,
        KVM_PICTURE = 3,
        KVM_COPY = 4,
        KVM_COMPRESSION = 5,
        KVM_REFRESH = 6,
        KVM_SCREEN = 7,
        KVM_PAUSE = 8,
        TERMTEXT = 9,
        CTRLALTDEL = 10,
        KVM_GET_DISPLAYS = 11,
        KVM_SET_DISPLAY = 12,
        KVM_FRAME_RATE_TIMER = 13,
        KVM_INIT_TOUCH = 14,
        KVM_TOUCH = 15,
        KVM_CONNECTCOUNT = 16,
        KVM_MESSAGE = 17,

        ECHO = 21,
        GETDIR = 50,          // File explorer commands
        FILEMOVE = 51,
        FILEDELETE = 52,
        FILECOPY = 53,
        FILECREATEDIR = 54,
        FILETRANSFER = 55,
        FILEUPLOAD = 56,
        FILESEARCH = 57,
        FILETRANSFER2 = 58,
        KVM_DISCONNECT = 59,
        GETDIR2 = 60,
        FILEUPLOAD2 = 61,
        FILEDELETEREC = 62,
        USERCONSENT = 63,
        DEBUG = 64,
        ENCAPSULATE_AGENT_COMMAND = 70
    }

    public enum MeshErrorCodes
    {
        UNKNOWN = 0,
        BADCREDENTIALS = 1,
        NOROUTE = 2,
        NOHOPROUTE = 3,
    }

    /// <summary>
    /// Each mask is a single bit from 0x0001 to 0x0080, so masks OR into one value. CONNECTED |
    /// TARGETCHANGE, for instance, is 0x0005.
    /// </summary>
    public enum ServiceEventMask
    {
        CONNECTED = 0x0001,
        FORWARDBLOCK = 0x0002,
        TARGETCHANGE = 0x0004,
        BLOCKCHANGE = 0x0008,
        TARGETUPDATE = 0x0010,
        MicroLmsStates = 0x0020,
        AgentErrorCode = 0x0040,
        CiraNetworkState = 0x0080,
    }

    public enum MeshMessagingFlags
    {
        /// <summary>
        /// Each flag is a single bit, so several flags combine in one integer. SIGNED | REPLY is
        /// 12, and (flags &amp; CRYPTO) != 0 tests for one flag alone.
        /// </summary>
        ROUTETOCENTRAL = 0x0001, // 1
        ROUTEDTHRUCENTRAL = 0x0002, // 2
        SIGNED = 0x0004, // 4
        REPLY = 0x0008, // 8
        BROADCAST = 0x0010, // 16
        BROADCASTREPLAY = 0x0020, // 32
        REVERSE = 0x0040, // 64
        ERRORREPORT = 0x0080, // 128
        CRYPTO = 0x0100, // 256
    }

    public enum MeshServerBlastType
    {
        /// <summary>
        /// 0x000E and 0x0020 have no member. The X-prefixed types sit apart at 0x4E20 to 0x4E22,
        /// which is 20000 to 20002.
        /// </summary>
        UNKNOWN = 0x0000,
        POLICYUPDATE = 0x0001,
        MESHLISTUPDATE = 0x0002,
        SERVERSTATE = 0x0003,
        STATECHANGE = 0x0004,
        LEADERCHANGE = 0x0005,
        WANWAKE = 0x0006,
        WAKENOTIFY = 0x0007,
        TEST = 0x0008,
        NODEUPDATE = 0x0009,
        REMOTEWAKE = 0x000A,
        AMTBIND = 0x000B,
        AMTUNBIND = 0x000C,
        AMTPROVISION = 0x000D,
        CMESHMESSAGE = 0x000F, // Block Callback
        CNODEMESSAGE = 0x0010, // Block Callback
        CIRAPOOLBOOST = 0x0011, // Block Callback
        AMTWSEVENT = 0x0012, // WSMAN Event notification block
        WAKENOTIFYEX = 0x0013,
        POWERACTION = 0x0014,
        DISCONNECTAGENT = 0x0015,
        RESETAGENTSTORE = 0x0016,
        RESETUSERACCESS = 0x0017,
        NODEAPPDATACHANGED = 0x0018,
        PERFORMSTUNPING = 0x0019,
        POWERACTIONRESULT = 0x001A,
        IDERSTOP = 0x001B,
        IDERSTART = 0x001C,
        COLLABORATIONSTATE = 0x001D,
        RELATIONSTATE = 0x001E,
        EXTRASETTINGS = 0x001F,
        NODECONNECT = 0x0021,
        AMTCONNECT = 0x0022,

        XAGENTMESSAGE = 0x4E20,
        XCONSOLEMESSAGE = 0x4E21,
        XCCATMESSAGE = 0x4E22
    }

    public enum MeshServerBlastId
    {
        SWARMSERVER = 0x0001,
        AJAXSERVER = 0x0002,
        MANAGEABILITYSERVER = 0x0003,
        RECOVERYSERVER = 0x0004
    }

    public enum MeshServerState
    {
        UNKNOWN = 0x0000,
        STARTING = 0x0001,  // Message server is starting
        STOPPING = 0x0002,  // Message server is stopping
        CONSOLE_START = 0x0003,
        CONSOLE_STOP = 0x0004,
        CONSOLE_LOGIN_FAIL = 0x0005,
        NEW_AGENT_BINARY = 0x0006,
        ADMIN_MESSAGE = 0x0007,
        AGENT_START = 0x0008,
        AGENT_STOP = 0x0009,
        KVM_START = 0x000A,
        KVM_STOP = 0x000B
    }

    // TCP Relay opperations

    public enum TcpRelayOperation
    {
        /// <summary>
        /// 0x0004 and 0x0005 have no member, so operation codes are not one contiguous range.
        /// </summary>
        CONNECT = 0x0001,
        DISCONNECT = 0x0002,
        DATA = 0x0003,
        TRYING = 0x0006,
        ERROR = 0x0007,
        DIRECTCONNECT4 = 0x0008,
        DIRECTCONNECT6 = 0x0009,
        FLOWSET = 0x000A,
        FLOWSTATE = 0x000B,
        FLOWADD = 0x000C,
        DISCONNECTBYREJECT = 0x000D
    }

    public enum PbGetStateCommands
    {
        FILESEARCH = 12,
        AMT_LOCALSYSTEMACCOUNT = 14,
        WMI = 15,

        PROCESS_EXE = 21,
        PROCESS_KILL = 22,
        PROCESS_ENUMERATE = 23,
    }
    public enum TcpRelayDataCommands
    {
        // Relay Client Session Protocol DATA operation commands
        INBAND_RDP_TERMINAL_FILE = 17,
        AMT_AUTHENTICATION = 19,
        AmtTerminalSetup = 39,
        AmtKvmSetup = 64
    }

    /// <summary>
    /// Holds two int constants instead of enum members, and no instance fields. The numbers match
    /// DbReturn.Added and DbReturn.Updated (1 and 2), so a result can be compared against either
    /// set.
    /// </summary>
    public struct AddUpdateOperationResult
    {
        public const int Inserted = 1;
        public const int Updated = 2;
    }	

}
