/*
 * Static data-access helpers shared by the servers; each builds a SQL command, runs it through
 * DBCore and maps the result. Event logging writes endpoint history one row at a time or as a
 * table-valued batch, and writes server events with a resource name and type; each fills a missing
 * tenant by first looking up the user's tenant. Routing helpers ask one shared
 * EndpointGroupManager, or the AmtLinks table, which server can reach a node. Login checks load a
 * user row and verify the password hash, then write the failed count, lockout end and login status
 * back. Generic wrappers run stored procedures into DataTables and turn their first cell into an
 * OperationResult.
 */
using Microsoft.AspNet.Identity;
using Microsoft.SqlServer.Server;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.ServerSettings;
using MeshServersCommon.Manageability.AMT.Provision;
using static MeshServersCommon.code.EmaUtils;

namespace MeshServersCommon
{
    public class MeshDatabase
    {
        /// <summary>
        /// Holds only static members. The servers' own database classes derive from it, so that
        /// their code reaches these members by the name MeshDatabase.
        /// </summary>
        protected MeshDatabase()
        {
        }

        /// <summary>
        /// Length used in three places: the random cookie string in GenerateAjaxCookie, the exact
        /// node id length GetNodeRouting accepts, and the size of the zero-filled ArgumentId that
        /// LogNodesEvent substitutes when none is given. It also matches the 32-byte binary columns
        /// declared in NodeHistoryTableRow, so changing it changes all of these together.
        /// </summary>
        public const Int32 AjaxCookieSize = 32;

        /// <summary>
        /// One instance serves every routing lookup in this class: FindBestSwarmServer,
        /// FindExactSwarmServer, GetSelfLeaderForTarget and GetLeaderForTarget. It is built once,
        /// with a null argument, when the class is first used.
        /// </summary>
        private static readonly EndpointGroupManager EndpointGroupManager = new EndpointGroupManager(null);

        /// <summary>
        /// Action codes are written as integers into the history and server-event rows, so existing
        /// numbers must stay fixed and new members need new explicit values. The Argument/Arg/Extra
        /// notes beside some members tell which log parameter carries which piece of data.
        /// </summary>
        public enum LogEventAction
        {
            NoAction = 0,
            Login = 1,
            Logout = 2,
            PageLoad = 3,
            Starting = 4,
            Stopping = 5,
            CreateAjaxCookie = 6,
            CreateRoutingCookie = 7,
            NewMesh = 8,
            PowerAction = 9,
            AccountDelete = 10,
            MeshDelete = 11,
            NodeDelete = 12,
            AlertMessage = 13,
            HttpRedirect = 14,
            TcpRedirect = 15,
            TestEvent = 16,
            AjaxKVM = 17,
            AjaxTerminal = 18,
            AjaxFiles = 19,
            WebSocketDirect = 20,
            WebSocketManagement = 21,
            Stats = 22,
            FileDownload = 23,
            FileUpload = 24,
            AddAccess = 25,
            RemoveAccess = 26,

            AmtProvisioningRecordSet = 27,
            /// <summary>
            /// These have no explicit value, so the compiler continues from 27: they become 28, 29,
            /// 30 and 31, just before AgentConnect's explicit 32. Inserting a member here would
            /// shift them and collide with AgentConnect.
            /// </summary>
            AmtProvisioningRecordClear,
            AmtProvisioningRecordAttempt, // Argument(), Arg(nodeid), Arg(ipaddress), Extra(error/version)
            AmtProvisioningRecordUsed, // Argument(), Arg(nodeid), Arg(ipaddress), Extra(error/version)
            AmtProvisioningRecordFail, // Argument(), Arg(nodeid), Arg(ipaddress), Extra(error/version)

            AgentConnect = 32,
            UserFeedback = 33, // Argument(Event type), Arg(category), Extra(message)
            UserNodeEvent = 34, // Argument(Event type), Arg(category), Extra(message)
            UserMeshEvent = 35, // Argument(Event type), Arg(category), Extra(message)
            UserEvent = 36, // Argument(Event type), Arg(category), Extra(message)
            AmtRedirectError = 37, // Argument(status) Extra(ipaddress + ":" + port)
            AmtPowerActionSuccess = 38,
            AmtPowerActionFailed = 39,

            Translation = 40,
            NodeEvent = 41,
            AgentUninstalled = 42,
            NodeMovedToDifferentMesh = 43,
            ProcessAmtPreCheck = 44,
            UnexpectedError = 45,

            NewUser = 46,
            EditUser = 47,
            RemoveUser = 48,
            NewTenant = 49,
            EditTenant = 50,
            RemoveTenant = 51,
            NewGroup = 52,
            EditGroup = 53,
            RemoveGroup = 54,
            UsersInGroupAdded = 55,
            UsersInGroupRemoved = 56,
            NewRole = 57,
            UserRoleChange = 58,
            UserAddedToGroup = 59,
            UserRemovedFromGroup = 60,
            BaseRolesCreated = 61,
            AccessDenied = 62,
            WebApiEvent = 63,
            WMI = 64,

            FileDeliver = 65, // Argument(nodeid), Arg(ipaddress) Extra(filenames)
            FileExecution = 66, // Argument(nodeid), Arg(ipaddress) Extra(execpath)
            FileSearch = 67, // Argument(nodeid), Arg(ipaddress) Extra(search pattern)

            New802_1xSetup = 69,
            Edit802_1xSetup = 70,
            Delete802_1xSetup = 71,
            AMTDiscovery_ByIP = 72,
            AMTDiscovery_ByIPAutomatically = 73,
            AMTDiscovery_Cancel = 74,
            AMTDiscovery_BySubnet = 75,
            AMTDiscovery_BySubnetAutomatically = 76,
            AMTDiscovery_ByIPRange = 77,
            AMTDiscovery_ByIPRangeAutomatically = 78,
            AMTDiscovery_ByLocalBroadcast = 79,
            AMTDiscovery_ByLocalBroadcastAutomatically = 80,
            NewAmtProfile = 81,
            EditAmtProfile = 82,
            DeleteAmtProfile = 83,
            NewAmtProvisioningCertificate = 84,
            NewGeneralCertificate = 85,
            DeleteAmtProvisioningCertificate = 86,

            DeleteManualProvisioning_AMTSetup = 87,
            DeleteAutoProvisioning_AMTSetup = 88,
            Provision_AMTSetup = 89,
            Unprovision_AMTSetup = 90,
            AutoProvisioningForEndpointGroup_AMTSetup = 91,
            MeshUpdate = 92,
            EndpointIBOperation_Reboot = 93,
            EndpointIBOperation_Sleep = 94,
            EndpointIBOperation_Hibernate = 95,
            EndpointIBOperation_Shutdown = 96,
            EndpointIBOperation_Alert = 97,
            EndpointOOBOperation_Multiple_PowerOn = 98,
            EndpointOOBOperation_Multiple_SleepLight = 99,
            EndpointOOBOperation_Multiple_SleepDeep = 100,
            EndpointOOBOperation_Multiple_PowerCycleOffSoft = 101,
            EndpointOOBOperation_Multiple_PowerOffHard = 102,
            EndpointOOBOperation_Multiple_Hibernate = 103,
            EndpointOOBOperation_Multiple_PowerOffSoft = 104,
            EndpointOOBOperation_Multiple_PowerCycleOffHard = 105,
            EndpointOOBOperation_Multiple_MasterBusReset = 106,
            EndpointOOBOperation_Multiple_PowerOffSoftGraceful = 107,
            EndpointOOBOperation_Multiple_PowerOffHardGraceful = 108,
            EndpointOOBOperation_Multiple_MasterBusResetGraceful = 109,
            EndpointOOBOperation_Multiple_PowerCycleOffSoftGraceful = 110,
            EndpointOOBOperation_Multiple_PowerCycleOffHardGraceful = 111,
            EndpointOOBOperations_Single_PowerOn = 112,
            EndpointOOBOperations_Single_SleepLight = 113,
            EndpointOOBOperations_Single_SleepDeep = 114,
            EndpointOOBOperations_Single_PowerCycleOffSoft = 115,
            EndpointOOBOperations_Single_PowerOffHard = 116,
            EndpointOOBOperations_Single_Hibernate = 117,
            EndpointOOBOperations_Single_PowerOffSoft = 118,
            EndpointOOBOperations_Single_PowerCycleOffHard = 119,
            EndpointOOBOperations_Single_MasterBusReset = 120,
            EndpointOOBOperations_Single_PowerOffSoftGraceful = 121,
            EndpointOOBOperations_Single_PowerOffHardGraceful = 122,
            EndpointOOBOperations_Single_MasterBusResetGraceful = 123,
            EndpointOOBOperations_Single_PowerCycleOffSoftGraceful = 124,
            EndpointOOBOperations_Single_PowerCycleOffHardGraceful = 125,

            UserGroupAssignedToEndpointGroup = 126,
            UserGroupDisassociatedFromEndpointGroup = 127,

            NewWiFiSetup = 128,
            EditWiFiSetup = 129,
            DeleteWiFiSetup = 130, 

            GetAmtRoutingCookie = 131, 
            ValidateAjaxCookie = 132,
            AmtWSMAN = 133,
            CheckUserAccess = 134,
            GetSwarmServerId = 135,
            MeshTargetHop = 136,
            MutliTargetHop = 137,

            // server settings
            EditAjaxServerSettings = 138,
            EditFileActionsServerSettings = 139,
            EditManageabilityServerSettings = 140,
            EditSwarmServerSettings = 141,
            EditWebServerSettings= 142,

            DecodeRoutingCookie = 143,
            GetCRL = 144, // Create or update a CRL
            RevokeCertificate = 145,
            ResetCRL = 146,

            ResumableUploadCreate = 147, 
            ResumableUploadAppend = 148, 
            ResumableUploadDelete = 149,

            FileUploadRegister = 150,
            UsbrImageUpdated = 151,
            UsbrImageDeleted = 152,
            EndpointOOBOperations_Single_PowerCycleToIderIsoSol = 154,
            UsbrSessionStarted = 155,
            UsbrSessionStopped = 156,

            UsbrTempFileDeletedFromDatabase = 157,
            UsbrTempFileDeletedFromFilesystem = 158,
            UsbrTenantDirectoryDeletedFromFilesystem = 159,
            UsbrTenantFileDeletedFromFilesystem = 160,
            DosRateLimitedPreAuth = 161,
            DosRateLimitedPostAuth = 162,
            DosConnectionCount = 163,
            DosTcpIdle = 164,
            EditSecuritySettings = 165,
            DosRateLimitedHttp = 166,
            // user consent
            UserConsentCancel = 167,
            UserConsentChangeSpriteDisplay = 168,
            UserConsentStarted = 169,
            UserConsentSendCode = 170,
            GetServerSettingsCertificate = 171,
            ResetBootSettings = 172,
            EditRecoveryServerSettings = 173,

            StartPlatformErase = 174, //PM
            UnConfigureCsme = 175, //PM
            StartSecureErase = 176, //PM

            HttpListener = 177,
            OneClickRecovery = 178,
            EndpointOobOperationsSinglePowerCycleToIderImgSol = 179,
            EndpointOobOperationsPowerCycleToBios = 180,
            StartOcrBoot = 181,
            EndpointAdded = 182,

            ProvisionedEndpointAdoption = 183,

            // alarm
            DeleteAmtAlarm = 184,
            GetAmtCredential = 185,
            SetAmtAlarmClock = 186,

            CreateTotp = 187,
            // ad groups
            NewAdGroup = 188,
            EditAdGroup = 189,
            RemoveAdGroup = 190,

            VerifyTotp = 191, // Verify TOTP
            VerifyMfa = 192, // Verify MFA
            DeleteTotp = 193, // Delete TOTP

            SetAmtKvmDefaultScreen = 194,

            EndpointOobOperationsPowerCycleToPxe = 195,
        }
        /// <summary>
        /// Numbered implicitly from NONE = 0. LogServerEvent stores a member's name rather than its
        /// number through Enum.GetName, so renaming a member changes the text written for new
        /// events. Reordering members changes only their numbers.
        /// </summary>
        public enum LogResourceType
        {
            NONE=0,
            ROLE,
            TENANT,
            ENDPOINT_GROUP,
            USER_GROUP, 
            USER,
            ENDPOINT,
            INTEL_AMT_SETUP,
            AMTPROFILE,
            WIFISETUP,
            AJAXCOOKIE,
            SERVERID,
            AMT_PROVISIONING_CERTIFICATE,
            DEFAULT,
            _802_1XSETUP,
            AMTDISCOVERY,
            BEARER_TOKEN,
            ROUTING_COOKIE,
            SERVERSETTINGS,
            CRL,
            RESUMABLE_UPLOAD,
            USBR_IMAGE,
            USBR_ORPHAN_FILE_CLEANUP,
            PORT,
            SERVER_SETTINGS_CERTIFICATE,
            REMOTE_ERASE,
            ONE_CLICK_RECOVERY,
            MFA_TOTP,
            ADGROUP
        }

        /// <summary>
        /// Stored as an integer in history and server-event rows (LogNodeEvent, LogNodesEvent,
        /// LogServerEvent), so existing values must stay fixed.
        /// </summary>
        public enum LogEventSource
        {
            Unknown = 0,
            Reserved1 = 1, // Was AMT, no longer used

            // Node, Mini-router, CIRA, AMT
            SwarmServer = 2, // A event recorded by the swarm server

            // Browser, JavaScript, WebSocket
            AjaxServer = 3, // A event recorded by the ajax server

            WebApi = 4, // A event recorded by the WebAPI server
            RecoveryServer = 5,

            ManageabilityServer = 6,
            FileActionsServer = 7,
            PlatformManager = 8
        }

        public enum LogEventResourceName
        {
            Unknown = 0,
            Blast = 1,
            Admin = 2,
            Agent = 3,
            Ajax = 4,
            PlatformManager = 5,
            Recovery = 6,
        }

        /// <summary>
        /// Bit flags. GetNodeRouting tests each requested bit in its flags argument and ORs the
        /// matching bits into its result, e.g. SelfRelay | Relay = 3.
        /// </summary>
        public enum RoutingTypes { NoRoute = 0, SelfRelay = 1, Relay = 2, Direct = 4, CIRA = 8 }
        /// <summary>
        /// Default command timeout, in seconds, for ExecuteNonQuerySql when the caller passes none.
        /// </summary>
        private const Int32 CommandTimeoutValue = 180;

        /// <summary>
        /// Writes one endpoint history row through USP_EndpointHistory_Add and blocks until the
        /// query finishes. A null message becomes an empty string. An empty user Guid, and a null
        /// argid or extra, go to the database as NULL. A missing tenant is filled from
        /// GetTenant(user), which returns Guid.Empty when the user is empty or unknown.
        /// </summary>
        static public void LogNodeEvent(byte[] nodeId, String message, LogEventSource source, Guid user, LogEventAction action, Int32 arg, byte[] argid, string extra, string userName = null, Guid? tenantId = null)
        {
            if (message == null) { message = String.Empty; }
            if (tenantId == null)
            {
                tenantId = GetTenant(user);
            }
            using (SqlCommand c = new SqlCommand("[dbo].[USP_EndpointHistory_Add]"))
            {
                c.CommandType = CommandType.StoredProcedure;
                
                c.Parameters.AddWithValue("@Time", DateTime.UtcNow);
                c.Parameters.AddWithValue("@EndpointId", nodeId);
                c.Parameters.AddWithValue("@Message", message);
                c.Parameters.AddWithValue("@source", source);
                
                if (user != Guid.Empty)
                {
                    c.Parameters.AddWithValue("@entity", user);
                }
                else
                {
                    c.Parameters.AddWithValue("@entity", DBNull.Value);
                }
                                
                c.Parameters.AddWithValue("@action", action);
                c.Parameters.AddWithValue("@argument", arg);

                if (argid != null)
                {
                    c.Parameters.AddWithValue("@argumentid", argid);
                }
                else
                {
                    // Used when argid is null: the parameter is added by type only and has no
                    // value assigned.
                    c.Parameters.Add("@argumentid", SqlDbType.Binary);
                }
                if (extra != null)
                {
                    c.Parameters.AddWithValue("@ArgExtra", extra);
                }
                else
                {
                    c.Parameters.AddWithValue("@ArgExtra", DBNull.Value);
                }

                // @CallerName is sent only when a name is given; otherwise the parameter is not
                // added at all.
                if (userName != null)
                {
                    c.Parameters.AddWithValue("@CallerName", userName);
                }
                
                if (tenantId != null)
                {
                    c.Parameters.AddWithValue("@TenantId", tenantId);
                }
                else
                {
                    c.Parameters.AddWithValue("@TenantId", DBNull.Value);
                }

                // Reading .Result blocks the caller until the procedure has run. The returned
                // wrapper is disposed at once because no rows are read from it.
                using (var x = DBCore.ExecuteQuerySafe(c).Result) { };
            }
        }

        /// <summary>
        /// One row of the table-valued parameter that LogNodesEvent sends. The public field names
        /// match the keys in GetDbTypes, which SqlDataCollection receives to describe each column's
        /// SQL type and length.
        /// </summary>
        public class NodeHistoryTableRow : ISqlDataRecordMapper
        {
            public byte[] NodeID = new byte[1];
            public DateTime Time;
            public string Message = string.Empty;
            public int Source;
            public Guid Entity;
            public int Action;
            public int Argument;
            public byte[] ArgumentId;
            public string ArgExtra;
            public Guid TenantId;
            public string Uri;
            public string ResourceType;
            public string ResourceName;
            public Guid? CallerId;
            public string CallerName;
            public string CallerIpAddress;
            public string CallerUserAgent;
            public DateTime? ExecutionTime;
            public int? ExecutionDuration;

            /// <summary>
            /// Column metadata keyed by field name. NodeID and ArgumentId are Binary(32), matching
            /// AjaxCookieSize, and ArgExtra is NVarChar(max). The Uri, resource and caller strings
            /// are bounded, from 64 to 256 characters. The time columns are DateTime.
            /// </summary>
            public Dictionary<string, SqlDataRecordMetaData> GetDbTypes()
            {
                var dbTypes = new Dictionary<string, SqlDataRecordMetaData>();
                dbTypes.Add("Time",  new SqlDataRecordMetaData { DbType = SqlDbType.DateTime } );
                dbTypes.Add("NodeID", new SqlDataRecordMetaData { DbType=SqlDbType.Binary, MaxFieldLength=32 } );
                dbTypes.Add("Message", new SqlDataRecordMetaData { DbType = SqlDbType.NText } );
                dbTypes.Add("Source", new SqlDataRecordMetaData { DbType = SqlDbType.Int } );
                dbTypes.Add("Entity", new SqlDataRecordMetaData { DbType = SqlDbType.UniqueIdentifier } );
                dbTypes.Add("Action", new SqlDataRecordMetaData { DbType = SqlDbType.Int } );
                dbTypes.Add("Argument", new SqlDataRecordMetaData { DbType = SqlDbType.Int } );
                dbTypes.Add("ArgumentId", new SqlDataRecordMetaData { DbType = SqlDbType.Binary, MaxFieldLength = 32 } );
                dbTypes.Add("ArgExtra", new SqlDataRecordMetaData { DbType = SqlDbType.NVarChar, MaxFieldLength = SqlMetaData.Max } );
                dbTypes.Add("TenantId", new SqlDataRecordMetaData { DbType = SqlDbType.UniqueIdentifier } );
                dbTypes.Add("Uri", new SqlDataRecordMetaData { DbType = SqlDbType.NVarChar, MaxFieldLength = 256 } );
                dbTypes.Add("ResourceType", new SqlDataRecordMetaData { DbType = SqlDbType.NVarChar, MaxFieldLength = 64 } );
                dbTypes.Add("ResourceName", new SqlDataRecordMetaData { DbType = SqlDbType.NVarChar, MaxFieldLength = 128 } );
                dbTypes.Add("CallerId", new SqlDataRecordMetaData { DbType = SqlDbType.UniqueIdentifier } );
                dbTypes.Add("CallerName", new SqlDataRecordMetaData { DbType = SqlDbType.NVarChar, MaxFieldLength = 128 } );
                dbTypes.Add("CallerIpAddress", new SqlDataRecordMetaData { DbType = SqlDbType.NVarChar, MaxFieldLength = 64 } );
                dbTypes.Add("CallerUserAgent", new SqlDataRecordMetaData { DbType = SqlDbType.NVarChar, MaxFieldLength = 128 } );                
                dbTypes.Add("ExecutionTime", new SqlDataRecordMetaData { DbType = SqlDbType.DateTime } );
                dbTypes.Add("ExecutionDuration", new SqlDataRecordMetaData { DbType = SqlDbType.Int } );

                return dbTypes;
            }
        }

        /// <summary>
        /// Batch form of LogNodeEvent. It builds one NodeHistoryTableRow per node id and sends them
        /// all as a single table-valued parameter to USP_EndpointsHistory_Add. An empty list
        /// returns before any database work, including the tenant lookup. The foreach casts each
        /// element of nodeIds to byte[], so an element of any other type throws
        /// InvalidCastException.
        /// </summary>
        static public void LogNodesEvent(ArrayList nodeIds, String message, LogEventSource source, Guid user, LogEventAction action, Int32 arg, byte[] argid, string extra, Guid? tenantId = null)
        {
            if (nodeIds.Count == 0)
            {
                return;
            }

            if (tenantId == null)
            {
                tenantId = GetTenant(user);
            }

            var nodeHistoryRows = new SqlDataCollection<NodeHistoryTableRow>(new NodeHistoryTableRow().GetDbTypes());
            var dataRows = new List<NodeHistoryTableRow>();            
            foreach (byte[] nodeId in nodeIds)
            {
                // Unlike the single-row method, missing values here become empty strings, a zeroed
                // 32-byte ArgumentId and Guid.Empty instead of NULL. The audit columns (Uri,
                // resource, caller, execution) are left null. Time is read once per row, so rows
                // in one batch can differ by a few ticks.
                dataRows.Add(
                    new NodeHistoryTableRow
                    {
                        Action = (int)action,
                        ArgExtra = extra ?? string.Empty,
                        Argument = arg,
                        ArgumentId = argid ?? new byte[AjaxCookieSize],
                        Entity = user,
                        Message = message ?? string.Empty,
                        NodeID = nodeId,
                        Source = (int)source,
                        TenantId = tenantId ?? Guid.Empty,
                        Time = DateTime.UtcNow,

                        Uri = null,
                        ResourceType = null,
                        ResourceName = null,
                        CallerId  = null,
                        CallerName = null,
                        CallerIpAddress = null,
                        CallerUserAgent = null,
                        ExecutionTime = null,
                        ExecutionDuration = null
                    }
                );
            }

            nodeHistoryRows.AddRange(dataRows);


            var args = new SqlParameter("@EndpointsHistory", SqlDbType.Structured);
            args.TypeName = "dbo.NodeHistoryList_TVP";
            args.Value = nodeHistoryRows;

            var procParams = new List<SqlParameter>() { args };
            var res = DBCore.ExecuteDataTableSql("[dbo].[USP_EndpointsHistory_Add]", parameters: procParams);
            // Failure is reported only through MeshLogger; no exception is thrown, and the caller
            // gets no return value to check.
            if (res.HasErrors)
            {
                MeshLogger.Log(
                    MeshLogger.Message.DbError,
                    "LogNodesEvent failed.",
                    "", "", 1);
            }
        }

        /// <summary>
        /// Inserts one server event through ServerEvents_Insert. A null resourceId or resourceName
        /// is stored as an empty string. resourceType is written as its member name, e.g.
        /// LogResourceType.USER_GROUP becomes the text USER_GROUP. A missing tenant is looked up
        /// from userid, as in LogNodeEvent.
        /// </summary>
        static public void LogServerEvent(LogEventSource source, Guid userid, LogEventAction action, Int32 arg, byte[] argid, string extra, Guid? tenantId = null, string resourceId = "", string resourceName="", LogResourceType resourceType=LogResourceType.DEFAULT)
        {
            if (tenantId == null)
            {
                tenantId = GetTenant(userid);
            }

            using (SqlCommand c = new SqlCommand("[dbo].[ServerEvents_Insert]"))
            {
                c.CommandType = CommandType.StoredProcedure;
                c.Parameters.AddWithValue("@Source", (Int32)source);

                if (userid != Guid.Empty)
                {
                    c.Parameters.AddWithValue("@Entity", userid);
                }
                else
                {
                    c.Parameters.AddWithValue("@Entity", null).Value = DBNull.Value;
                }

                c.Parameters.AddWithValue("@Action", action);
                c.Parameters.AddWithValue("@Argument", arg);

                if (argid != null)
                {
                    c.Parameters.AddWithValue("@ArgumentId", argid);
                }
                else
                {
                    c.Parameters.Add("@ArgumentId", SqlDbType.Binary);
                }
                if (extra != null)
                {
                    c.Parameters.AddWithValue("@ArgExtra", extra);
                }
                else
                {
                    c.Parameters.AddWithValue("@ArgExtra", DBNull.Value);
                }

                if (tenantId != null)
                {
                    c.Parameters.AddWithValue("@TenantId", tenantId);
                }
                else
                {
                    c.Parameters.AddWithValue("@TenantId", DBNull.Value);
                }

                if (resourceId == null)
                {
                    resourceId = string.Empty;
                }
                c.Parameters.AddWithValue("@ResourceId", resourceId);

                if (resourceName == null)
                {
                    resourceName = string.Empty;
                }
                c.Parameters.AddWithValue("@ResourceName", resourceName);

                c.Parameters.AddWithValue("@ResourceType", Enum.GetName(typeof(LogResourceType), resourceType));

                // Logging must not fail the caller, so exceptions thrown by the call are
                // discarded. The returned task is not awaited, so the method returns without
                // waiting for the insert to finish.
                try
                {
                    DBCore.ExecuteNonQuerySafe(c);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Updates only the extra-info text of a node's Intel AMT record through
        /// USP_UpdateIntelAmt. The other scalar fields are passed as NULL, and the three binary
        /// fields receive the four-byte array built below. Returns true only when the procedure's
        /// first row carries DbReturn.Updated in its first column; no row, or any other code, gives
        /// false.
        /// </summary>
        static public bool SaveAMTExtraInfo(byte[] nodeId, String extraInfo)
        {
            bool result = false;
            byte[] version = new byte[4];
            // BitConverter.GetBytes(-1) yields four bytes, each 0xFF, which are copied into
            // version.
            BitConverter.GetBytes(-1).CopyTo(version, 0);
            

            using (SqlCommand c = new SqlCommand("[dbo].[USP_UpdateIntelAmt]"))
            {
                c.CommandType = CommandType.StoredProcedure;
                c.Parameters.AddWithValue("@EndpointId", nodeId);
                c.Parameters.AddWithValue("@Version", DBNull.Value);
                c.Parameters.AddWithValue("@ProvisioningMode", DBNull.Value);
                c.Parameters.AddWithValue("@ProvisioningState", DBNull.Value);
                c.Parameters.AddWithValue("@HostMac", version);
                c.Parameters.AddWithValue("@DedicatedMac", version);
                c.Parameters.AddWithValue("@PlatformID", version);
                c.Parameters.AddWithValue("@TlsEnabled", DBNull.Value);
                

                c.Parameters.AddWithValue("@EmaUser", DBNull.Value);
                c.Parameters.AddWithValue("@AdminUser", DBNull.Value);
                c.Parameters.AddWithValue("@SuperUser", DBNull.Value);
                c.Parameters.AddWithValue("@MonitorUser", DBNull.Value);
                c.Parameters.AddWithValue("@AuditorUser", DBNull.Value);
                c.Parameters.AddWithValue("@ExtraInfo", extraInfo);                

                using (var v = DBCore.ExecuteQuerySafe(c).Result)
                {
                    if (v.DbDataReader != null && v.DbDataReader.HasRows && v.DbDataReader.Read())
                    {
                        if (v.DbDataReader.GetInt32(0) == (int)DbReturn.Updated)
                        {
                            result = true;
                        }
                    }
                }
            }

            return result;
        }

        
        /// <summary>
        /// Loads a node's policy block and node block with one join query, reusing deserialized
        /// blocks from the caller's cache while they are still current. Cache keys join the node id
        /// hex to the mesh identity or to the node serial; e.g. MeshIdentity 7 gives the key
        /// "&lt;hex&gt;-p-7" and NodeSerial 3 gives "&lt;hex&gt;-n-3". Returns true only when both
        /// blocks end up non-null.
        /// </summary>
        [Obsolete("This method is obsolete. Call MeshServersCommon.code.DB.Repositories.EndpointRepository.GetEndpointInformation instead.")]
        static public bool GetNodeInformation(Byte[] NodeId, out PolicyInfoBlock mi, out NodeInfoBlock ni, Hashtable cache)
        {
            mi = null;
            ni = null;
            Int32 policyid = 0;
            Int32 nodeid = 0;
            int nodeserverserial = 0;
            byte[] policyRaw = null;
            byte[] nodeRaw = null;

            string nodeIdHex = MeshInterface.MeshUtils.BytesToHex(NodeId);

            using (SqlCommand c = new SqlCommand("SELECT Meshs.MeshIdentity, Meshs.MeshData, Nodes.NodeSerial, Nodes.NodeData, Meshs.MeshSerial FROM nodes WITH (NOLOCK) JOIN meshs WITH (NOLOCK) ON (nodes.MeshID = meshs.MeshID) WHERE NodeID=@NodeId"))
            {
                c.Parameters.AddWithValue("@NodeId", NodeId);

                using (var x = DBCore.ExecuteQuerySafe(c).Result)
                {
                    // No matching node: both out values stay null and the method returns false.
                    if (x.DbDataReader == null || (!x.DbDataReader.Read()))
                    {
                        return( false );
                    }

                    // Without a cache the ids stay 0, nothing is looked up, and both blocks are
                    // always deserialized from the row.
                    if (cache != null)
                    {
                        policyid = x.DbDataReader.GetSqlInt32(0).Value;
                        nodeserverserial = x.DbDataReader.GetSqlInt32(4).Value;
                        nodeid = x.DbDataReader.GetSqlInt32(2).Value;
                        mi = (PolicyInfoBlock)cache[nodeIdHex + "-p-" + policyid];
                        ni = (NodeInfoBlock)cache[nodeIdHex + "-n-" + nodeid];
                    }

                    // A cached policy is kept only while its Serial is at least the mesh's
                    // MeshSerial (column 4). For example, a cached Serial of 5 against a
                    // MeshSerial of 6 is discarded and MeshData is read again. The cached node
                    // block needs no such test because its key already includes NodeSerial, so a
                    // new serial misses the cache.
                    if (mi == null || (mi != null) && ((long)mi.Serial < nodeserverserial))
                    {
                        mi = null;
                        policyRaw = x.DbDataReader.GetSqlBytes(1).Buffer;
                    }

                    if (ni == null)
                    {
                        nodeRaw = x.DbDataReader.GetSqlBytes(3).Buffer;
                    }
                }
            }

            // Convert the node policy data and put it in cache
            if (mi == null && policyRaw != null)
            {
                // A null result is not cached and makes the method return false.
                mi = PolicyInfoBlock.Unserialize(policyRaw);
                if (mi != null && cache != null) cache[nodeIdHex + "-p-" + policyid] = mi;
            }

            // Convert the node data and put it in cache
            if (ni == null && nodeRaw != null)
            {
                ni = NodeInfoBlock.Unserialize(nodeRaw);
                // Hashtable.Add throws if the key is already present, unlike the indexer used to
                // store the policy block above.
                if (ni != null && cache != null) cache.Add(nodeIdHex + "-n-" + nodeid, ni);
            }

            return (mi != null) && (ni != null);
        }

        /// <summary>
        /// Picks the server id through which a user can reach a target, returning 0 when there is
        /// none. The ref flag oob both requests and reports an out-of-band path. When oob is set,
        /// or the port is one of 16992 to 16995, a matching AmtLinks row wins and oob is set to
        /// true.
        /// </summary>
        [Obsolete("This method is obsolete. Call MeshServersCommon.code.DB.Repositories.EndpointRepository.FindBestSwarmServer instead.")]
        static public ushort FindBestSwarmServer(Guid userid, string username, byte[] target, ref bool oob, int port)
        {
            ushort result = 0;

            // Check if this is an Intel AMT device that we can connect directly to.
            if ((oob == true) || ((port >= 16992) && (port <= 16995)))
            {
                result = GetAmtLink(target, port);
                if (result != 0) { oob = true; return result; }
            }

            // oob was requested but no AmtLinks row matched, so fall back to a peer link that does
            // not go through the target endpoint itself.
            if( oob )
            {
                // Get any connection but the target endpoint
                return EndpointGroupManager.GetPeerLinkByUserIdAndNotEndpointId(target, userid, true);
            }

            // The in-band case, which also covers AMT ports when oob was false and no AmtLinks row
            // matched.
            return EndpointGroupManager.GetPeerLinkByUserIdAndTargetEndpointId(target, userid, true);
        }

        /// <summary>
        /// Thin wrapper over the shared EndpointGroupManager; 0 means no server was found.
        /// </summary>
        public static ushort FindExactSwarmServer(Guid userid, byte[] target)
        {
            return EndpointGroupManager.GetPeerLinkByExactSwarmServer(target, userid, true);
        }

        /// <summary>
        /// Returns the Server column of the first AmtLinks row for this node and port. It returns 0
        /// when there is no row or the value is NULL, and callers treat any nonzero result as a
        /// link. The int is narrowed to UInt16.
        /// </summary>
        public static UInt16 GetAmtLink(byte[] NodeId, int port)
        {
            using (SqlCommand c = new SqlCommand("SELECT TOP 1 Server FROM AmtLinks WITH (NOLOCK) WHERE NodeId=@NodeId AND Port=@Port"))
            {
                c.Parameters.AddWithValue("@NodeId", NodeId);
                c.Parameters.AddWithValue("@Port", port);

                using (var x = DBCore.ExecuteQuerySafe(c).Result)
                {
                    if (x.DbDataReader == null || (!x.DbDataReader.HasRows) || (!x.DbDataReader.Read()) || (x.DbDataReader.GetSqlInt32(0).IsNull))
                    {
                        return (0);
                    }
                    return ((UInt16)x.DbDataReader.GetSqlInt32(0).Value);
                }
            }
        }

        /// <summary>
        /// Chooses the lookup by whether a username is given. With no username it uses
        /// GetPeerLinkByUserIdAndEndpointId; otherwise it uses the target-endpoint lookup with its
        /// third argument false. Returns true when the server id is positive.
        /// </summary>
        static public bool GetSelfLeaderForTarget(Guid userid, string username, byte[] target, out ushort serverid)
        {
            serverid = 0;

            if (string.IsNullOrEmpty(username))
            {
                serverid = EndpointGroupManager.GetPeerLinkByUserIdAndEndpointId(target, userid);
            }
            else
            {
                serverid = EndpointGroupManager.GetPeerLinkByUserIdAndTargetEndpointId(target, userid, false);
            }

            return serverid > 0;
        }

        /// <summary>
        /// Asks for a peer link that does not go through the target endpoint; the username argument
        /// is not used.
        /// </summary>
        public static bool GetLeaderForTarget(Guid userid, string username, byte[] target, out ushort serverid)
        {
            serverid = 0;
            serverid = EndpointGroupManager.GetPeerLinkByUserIdAndNotEndpointId(target, userid, false);            
            return serverid > 0;            
        }
        /// <summary>
        /// Builds a bit mask of the routes available to the node, testing only the RoutingTypes
        /// bits set in flags (all of them by default). A node id that is null or not exactly 32
        /// bytes gives 0. Example: flags 3, with only a relay leader found, returns 2. The serverid
        /// outputs are discarded; only whether each route exists is reported.
        /// </summary>
        static public UInt32 GetNodeRouting(Guid userid, string username, byte[] nodeid, int port, UInt32 flags = 0xFFFFFFFF)
        {
            UInt32 result = 0;

            if ((nodeid == null) || (nodeid.Length != AjaxCookieSize))
            {
                return 0;
            }

            ushort serverid = 0;
            if ((flags & (UInt32)RoutingTypes.SelfRelay) != 0)
            {
                if (GetSelfLeaderForTarget(userid, username, nodeid, out serverid) == true)
                {
                    result |= (UInt32)RoutingTypes.SelfRelay;
                }
            }

            if ((flags & (UInt32)RoutingTypes.Relay) != 0)
            {
                if (GetLeaderForTarget(userid, username, nodeid, out serverid) == true)
                {
                    result |= (UInt32)RoutingTypes.Relay;
                }
            }

            if ((flags & (UInt32)RoutingTypes.Direct) != 0)
            {
                // The AmtLinks lookup runs only for ports 16992 to 16995; any other port adds no
                // bit here.
                if (port >= 16992 && port <= 16995)
                {
                    if (GetAmtLink(nodeid, port) > 0)
                    {
                        result |= (UInt32)RoutingTypes.CIRA;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads column 5 of every row that IntelAmt_SelectMore returns, and the last non-NULL
        /// value wins. No rows, NULL values, or any exception give 0.
        /// </summary>
        static public int GetIntelAMTFWBuildNumber(byte[] NodeId)
        {
            int result = 0;
            try
            {
                using (SqlCommand c = new SqlCommand("[dbo].[IntelAmt_SelectMore]"))
                {
                    c.CommandType = CommandType.StoredProcedure;
                    c.Parameters.AddWithValue("@NodeId", NodeId);                    

                    using (var x = DBCore.ExecuteQuerySafe(c).Result)
                    {
                        if (x.DbDataReader == null || x.DbDataReader.HasRows == false)
                        {
                            return (result);
                        }
                        while (x.DbDataReader.Read())
                        {
                            if (!x.DbDataReader.IsDBNull(5))
                            {
                                result = x.DbDataReader.GetInt32(5);
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
            
            return (result);
        }

        /// <summary>
        /// Deserializes MeshData for one mesh id and returns null when no row exists. Unlike
        /// GetNodeInformation, it uses no cache.
        /// </summary>
        static public PolicyInfoBlock GetPolicy(Byte[] policyid)
        {
            PolicyInfoBlock mi = null;

            using (SqlCommand c = new SqlCommand("SELECT MeshData FROM Meshs WITH (NOLOCK) WHERE MeshID=@MeshId"))
            {
                c.Parameters.AddWithValue("@MeshId", policyid);
                
                using (var x = DBCore.ExecuteQuerySafe(c).Result)
                {
                    if (x.DbDataReader == null || (!x.DbDataReader.HasRows) || (!x.DbDataReader.Read()))
                    {
                        return (null);
                    }

                    mi = PolicyInfoBlock.Unserialize(x.DbDataReader.GetSqlBinary(0).Value);
                }
            }
            return (mi);
        }

        /// <summary>
        /// Creates a random 32-character cookie for the user and stores it with an expiry
        /// ajaxCookieIdleTimeout minutes ahead. Expired cookies are deleted first, in the same
        /// batch. Blocks until the batch completes.
        /// </summary>
        public static string GenerateAjaxCookie(Guid user, int ajaxCookieIdleTimeout, out DateTime utcExpire)
        {
            // utcExpire comes from this machine's clock, while the stored Expire uses the
            // database's GETUTCDATE, so the two can differ by the skew between the clocks.
            utcExpire = DateTime.UtcNow.AddMinutes(ajaxCookieIdleTimeout);
            string randomString = new RandomStringGenerator().GenerateRandomString(AjaxCookieSize, true);

            using (SqlCommand c = new SqlCommand())
            {
                c.Parameters.AddWithValue("@Cookie", randomString);
                c.Parameters.AddWithValue("@UserId", user);

                c.CommandType = CommandType.Text;
                // The timeout is an int formatted into the SQL text, while the cookie and user id
                // go as parameters. Rows whose Expire is earlier than now are removed first. With
                // a 20-minute timeout, a cookie created at time t is deleted by the first call
                // made after t plus 20 minutes.
                c.CommandText = string.Format("DELETE FROM SecurityCookies WHERE Expire < GETUTCDATE(); INSERT INTO SecurityCookies VALUES (@Cookie, DATEADD(minute, {0}, GETUTCDATE()), @UserId)", ajaxCookieIdleTimeout);

                DBCore.ExecuteNonQuerySafe(c).Wait();
            }

            return randomString;
        }



        /// <summary>
        /// Looks a user up by exact name. Returns true with the first row's UserId, or false with
        /// Guid.Empty when no row matches.
        /// </summary>
        static public bool GetUserId(string username, out Guid userid)
        {
            userid = Guid.Empty;
            using (SqlCommand c = new SqlCommand("SELECT U.UserId UserID FROM Security.Users U WITH (NOLOCK) WHERE U.Name = @Username"))
            {
                c.Parameters.AddWithValue("@Username", username);

                using (var x = DBCore.ExecuteQuerySafe(c).Result)
                {
                    if (x.DbDataReader != null && x.DbDataReader.HasRows && (x.DbDataReader.Read()))
                    {
                        userid = x.DbDataReader.GetSqlGuid(0).Value;
                        return (true);
                    }
                }
            }
            return (false);
        }

        /// <summary>
        /// Returns the user's name, or null when the id matches no row. The Guid is sent in its
        /// string form.
        /// </summary>
        static public string GetUsername(Guid userid)
        {
            using (var c = new SqlCommand("SELECT U.Name FROM Security.Users U WITH (NOLOCK) WHERE U.UserId = @UserId"))
            {
                c.Parameters.AddWithValue("@UserId", userid.ToString());

                using (var x = DBCore.ExecuteQuerySafe(c).Result)
                {
                    if (x.DbDataReader == null || x.DbDataReader.HasRows == false || x.DbDataReader.Read() == false)
                    {
                        return (null);
                    }

                    return (x.DbDataReader.GetSqlString(0).Value);
                }
            }
        }

        /// <summary>
        /// Returns Guid.Empty without querying for an empty user id. It also returns Guid.Empty
        /// when the user is unknown or has a NULL tenant, so callers cannot tell these cases apart.
        /// The logging methods use it to fill a missing tenant.
        /// </summary>
        public static Guid GetTenant(Guid userid)
        {
            if (userid == Guid.Empty)
            {
                return Guid.Empty;
            }
            using (var c = new SqlCommand("SELECT U.TenantId FROM Security.Users U WITH (NOLOCK) WHERE U.UserId = @UserId"))
            {
                c.Parameters.AddWithValue("@UserId", userid.ToString());

                using (var x = DBCore.ExecuteQuerySafe(c).Result)
                {
                    if (x.DbDataReader == null || x.DbDataReader.HasRows == false || x.DbDataReader.Read() == false)
                    {
                        return (Guid.Empty);
                    }
                    if (x.DbDataReader.IsDBNull(0))
                    {
                        return (Guid.Empty);
                    }
                    return (x.DbDataReader.GetSqlGuid(0).Value);
                }
            }
        }

        /// <summary>
        /// Three cases by domainmode and updateLogin. Domain mode with a login records only the
        /// login status and ticket, and domain mode without a login does nothing. Non-domain mode
        /// writes the valid flag, failed count and lockout end, plus the login when updateLogin is
        /// set, in one procedure call. With wait false the call is started but not awaited, so the
        /// try block sees only errors raised before the task is returned.
        /// </summary>
        public static void UpdateUserLoginInfo(bool  domainmode, Guid uid, int accessFaileCount, DateTime lockoutEndDateUTC, bool valid, bool updateLogin, string loginTicketID, bool wait = false)
        {            
            if (domainmode && updateLogin)
            {
                SetUserLoginInfoStatusDB(uid, true, loginTicketID);
                return;
            }
            else if (!domainmode)
            {
                try
                {
                    using (SqlCommand c = new SqlCommand("[Security].[Users_UpdateUserASPAndInternalAndLogin]"))
                    {
                        c.CommandType = CommandType.StoredProcedure;
                        c.Parameters.AddWithValue("@UserId", uid);
                        c.Parameters.AddWithValue("@Valid", valid);
                        c.Parameters.AddWithValue("@AccessFailedCount", accessFaileCount);
                        c.Parameters.AddWithValue("@LockoutEndDateUtc", lockoutEndDateUTC);
                        c.Parameters.AddWithValue("@DoUserLogin", updateLogin);
                        // IsLoggedIn is always true here; DoUserLogin decides whether a login is
                        // actually recorded.
                        c.Parameters.AddWithValue("@IsLoggedIn", true);
                        c.Parameters.AddWithValue("@AuthTicketId", loginTicketID);                        

                        if (wait)
                        {
                            DBCore.ExecuteNonQuerySafe(c, true).Wait();
                        }
                        else
                        {
                            DBCore.ExecuteNonQuerySafe(c);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string errMsg = "UpdateUserLoginInfo failed with exception: " + ex.ToString();
                    MeshLogger.Log(MeshLogger.Message.Exception, errMsg, "", "", 1);
                }
            }
        }

        /// <summary>
        /// A failed login below the limit: the database adds one to AccessFailedCount itself, so
        /// failures that arrive together are each counted. Valid and the lockout end are written as
        /// UpdateUserLoginInfo writes them.
        /// </summary>
        private static void IncrementUserAccessFailedCount(Guid uid, DateTime lockoutEndDateUTC, bool valid)
        {
            try
            {
                using (SqlCommand c = new SqlCommand("UPDATE [Security].[Users] SET Valid = @Valid WHERE UserId = @UserId; " +
                    "UPDATE [dbo].[AspNetUsers] SET AccessFailedCount = AccessFailedCount + 1, LockoutEndDateUtc = @LockoutEndDateUtc WHERE Id = @UserId"))
                {
                    c.Parameters.AddWithValue("@UserId", uid);
                    c.Parameters.AddWithValue("@Valid", valid);
                    c.Parameters.AddWithValue("@LockoutEndDateUtc", lockoutEndDateUTC);

                    DBCore.ExecuteNonQuerySafe(c);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "IncrementUserAccessFailedCount failed with exception: " + ex.ToString();
                MeshLogger.Log(MeshLogger.Message.Exception, errMsg, "", "", 1);
            }
        }

        /// <summary>
        /// Records the login state and ticket for a user. Errors are logged rather than thrown, and
        /// the call is not awaited.
        /// </summary>
        public static void SetUserLoginInfoStatusDB(Guid userId, bool isLoggedIn, string ticketId)
        {
            try
            {
                using (SqlCommand c = new SqlCommand("[dbo].[UserLoginInfo_SetLoginStatusByUserId]"))
                {
                    c.CommandType = CommandType.StoredProcedure;
                    c.Parameters.AddWithValue("@UserId", userId);
                    c.Parameters.AddWithValue("@AuthTicketId", ticketId);
                    c.Parameters.AddWithValue("@IsLoggedIn", isLoggedIn);

                    DBCore.ExecuteNonQuerySafe(c);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "SetUserLoginInfoStatusDB failed with exception: " + ex.ToString();
                MeshLogger.Log(MeshLogger.Message.Exception, errMsg, "", "", 1);
            }
        }


        /// <summary>
        /// One user's login state, built from a DataRow. The defaults describe an enabled, unlocked
        /// user: Valid true, no failures, and a lockout end one year in the past, which
        /// CheckDigestUserAndLogin treats as not locked.
        /// </summary>
        [Serializable]
        public class UserAspAndInternalInfo:IDbEntityMapper
        {
            public Guid UserID = Guid.Empty;
            public string UserName = string.Empty;
            public bool Valid = true;            
            public string PwHash = string.Empty;
            public bool LockoutEnabled = true;
            public int AccessFailedCount = 0;
            public DateTime LockoutEndDateUtc = DateTime.UtcNow.AddYears(-1);
            
            /// <summary>
            /// UserId, Name and Valid are required; a missing column raises
            /// DbEntityMappingException. PasswordHash, LockoutEnabled, AccessFailedCount and
            /// LockoutEndDateUtc fall back to the field defaults when missing or NULL. The lockout
            /// end is converted with DataCastUtils so that it carries UTC kind before it is
            /// compared with DateTime.UtcNow.
            /// </summary>
            public void PerformCustomMapping(DataRow row)
            {
                DataCastUtils dataCastUtils = new DataCastUtils();
                DataColumnCollection columns = row.Table.Columns;
                
                if (columns.Contains("UserId") && row["UserId"] != null)
                    UserID = Guid.Parse(row["UserId"].ToString());
                else
                    throw new DbEntityMappingException("UserId is null or missing.");

                if (columns.Contains("Name") && row["Name"] != null)
                    UserName = row["Name"].ToString();
                else
                    throw new DbEntityMappingException("Name is null or missing");

                if (row.Table.Columns.Contains("Valid") && row["Valid"] != null)
                    Valid = (bool)row["Valid"];
                else
                    throw new DbEntityMappingException("Valid is null or missing");

                if (row.Table.Columns.Contains("PasswordHash") && !row.IsNull("PasswordHash"))
                    PwHash = row["PasswordHash"].ToString();
                else
                    PwHash = string.Empty;

                if (row.Table.Columns.Contains("LockoutEnabled") && !row.IsNull("LockoutEnabled"))
                    LockoutEnabled = (bool)row["LockoutEnabled"];
                else
                    LockoutEnabled = true;

                if (row.Table.Columns.Contains("AccessFailedCount") && !row.IsNull("AccessFailedCount"))
                    AccessFailedCount = (int)row["AccessFailedCount"];
                else
                    AccessFailedCount = 0;

                if (row.Table.Columns.Contains("LockoutEndDateUtc") && !row.IsNull("LockoutEndDateUtc"))
                    LockoutEndDateUtc = dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["LockoutEndDateUtc"]);
                else
                    LockoutEndDateUtc = DateTime.UtcNow.AddYears(-1);
            }
        }

        /// <summary>
        /// Returns the first row of Users_GetUserASPInfoByName mapped into a
        /// UserAspAndInternalInfo. It returns null when no row comes back, when the result has six
        /// or fewer columns, or on any exception, which is logged. Every login path starts here, so
        /// null means the login fails.
        /// </summary>
        public static UserAspAndInternalInfo GetUserAspAndInternalInfo(string username)
        {
            UserAspAndInternalInfo userAspAndInternalProperties = new UserAspAndInternalInfo();          

            try
            {
                var retTable = DBCore.ExecuteDataTableSql("[Security].[Users_GetUserASPInfoByName]", parameters: new List<SqlParameter>() { new SqlParameter("@UserName", username) });
               
                // More than six columns are required, since the mapping reads up to seven named
                // columns.
                if (retTable.Columns.Count > 6 && retTable.Rows.Count > 0)
                {
                    userAspAndInternalProperties.PerformCustomMapping(retTable.Rows[0]);                    
                    return userAspAndInternalProperties;
                }
                else
                {                    
                    return null;
                }
            }
            catch (Exception ex)
            {
                string errMsg = "GetUserAspAndInternalInfo failed with exception: " + ex.ToString();
                MeshLogger.Log(MeshLogger.Message.Exception, errMsg, "", "", 1);
                return null;
            }
        }

        /// <summary>
        /// Delegates to MeshPasswordHasher; the result drives the switch in
        /// CheckDigestUserAndLogin.
        /// </summary>
        public static PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            MeshPasswordHasher passwordHasher = new MeshPasswordHasher();
            return passwordHasher.VerifyHashedPassword(hashedPassword, providedPassword);
        }

        /// <summary>
        /// Produces a fresh hash for a password that verified with SuccessRehashNeeded.
        /// </summary>
        public static string RehashPassword(string providedPassword)
        {
            MeshPasswordHasher passwordHasher = new MeshPasswordHasher();
            return passwordHasher.HashPassword(providedPassword);
        }

        /// <summary>
        /// A blank user name or hash returns without writing anything. Otherwise it blocks until
        /// the procedure finishes, and failures are only logged.
        /// </summary>
        public static void UpdateUserHashedPassword(string userName, string hashedPassword)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return;
            if (string.IsNullOrWhiteSpace(hashedPassword))
                return;

            try
            {
                using (SqlCommand c = new SqlCommand("[dbo].[AspNetUsers_SetPassword]"))
                {
                    c.CommandType = CommandType.StoredProcedure;
                    c.Parameters.AddWithValue("@UserName", userName);
                    c.Parameters.AddWithValue("@NewPassword", hashedPassword);
                    c.Parameters.AddWithValue("@CurrentTimeUtc", DateTime.UtcNow);

                    DBCore.ExecuteNonQuerySafe(c).Wait();
                }
            }
            catch (Exception ex)
            {
                string errMsg = "[dbo].[AspNetUsers_SetPassword] failed with exception: " + ex.ToString();
                MeshLogger.Log(MeshLogger.Message.Exception, errMsg, "", "", 1);
            }
        }

        /// <summary>
        /// Maps the domainmode flag to an AuthType: false selects NormalAuthentication and true
        /// selects WindowsAuthentication.
        /// </summary>
        public static bool CheckUserAndLogin(string username, string password, bool domainmode, int failedCountMax, bool isLogin, string loginTicketID, out Guid userid)
        {
            if (!domainmode)
            {
                return CheckUserAndLogin(username, password, AuthType.NormalAuthentication, failedCountMax, isLogin, loginTicketID, out userid);
            }
            return CheckUserAndLogin(username, password, AuthType.WindowsAuthentication, failedCountMax, isLogin, loginTicketID, out userid);
        }

        /// <summary>
        /// Dispatches by authType and sets userId when the user is found. Only the normal path
        /// checks the password and updates failure counts. The Windows path resolves the user's
        /// mail address from Active Directory and looks that up, while Azure AD and SAML only
        /// confirm the user exists. Unknown types fall back to the normal path.
        /// </summary>
        public static bool CheckUserAndLogin(string username, string password, AuthType authType, int failedCountMax, bool isLogin, string loginTicketId,out Guid userId)
        {
            userId = Guid.Empty;
            // Created on every call, although only the Windows path uses it.
            IActiveDirectoryService activeDirectoryService = new ActiveDirectoryService(null);
            switch (authType)
            {
                case AuthType.NormalAuthentication:
                    return CheckDigestUserAndLogin(username, password, failedCountMax, isLogin, loginTicketId, ref userId);
                case AuthType.WindowsAuthentication:
                    return CheckWindowsAuthUserAndLogin(username, ref userId, activeDirectoryService);
                case AuthType.AzureAdAuthentication:
                case AuthType.SamlAuthentication:
                    return CheckExternalAuthUserAndLogin(username, ref userId);
                default:
                    return CheckDigestUserAndLogin(username, password, failedCountMax, isLogin, loginTicketId, ref userId);
            }
        }

        static bool CheckExternalAuthUserAndLogin(string username, ref Guid userId)
        {
            UserAspAndInternalInfo userAspAndInternalInfo = GetUserAspAndInternalInfo(username);
            if (userAspAndInternalInfo == null) return false;

            userId = userAspAndInternalInfo.UserID;
            return true;
        }

        /// <summary>
        /// Password login against the stored hash. userId is set as soon as the user is found, even
        /// when the login then fails.
        /// </summary>
        private static bool CheckDigestUserAndLogin(string username, string password, int failedCountMax, bool isLogin, string loginTicketId, ref Guid userId)
        {
            UserAspAndInternalInfo userAspAndInternalInfo = GetUserAspAndInternalInfo(username);
            if (userAspAndInternalInfo == null)
                return false;

            userId = userAspAndInternalInfo.UserID;
            // A user marked not valid is refused without a password check only while the lockout
            // end lies in the future. Once it has passed, the password is checked, and a success
            // sets Valid back to true.
            if (userAspAndInternalInfo.Valid == false && DateTime.Compare(userAspAndInternalInfo.LockoutEndDateUtc, DateTime.UtcNow) > 0)
                return false;

            PasswordVerificationResult pvRet = VerifyHashedPassword(userAspAndInternalInfo.PwHash, password);
            switch (pvRet)
            {
                case PasswordVerificationResult.Success:
                    // Success clears the failure count, moves the lockout end one year back and
                    // marks the user valid. isLogin decides whether a login and ticket are
                    // recorded.
                    UpdateUserLoginInfo(false, userId, 0, DateTime.UtcNow.AddYears(-1), true, isLogin, loginTicketId);
                    return true;
                case PasswordVerificationResult.SuccessRehashNeeded:
                    UpdateUserLoginInfo(false, userId, 0, DateTime.UtcNow.AddYears(-1), true, isLogin, loginTicketId);
                    // The login is recorded first; then the password is rehashed and stored under
                    // the user's name.
                    UpdateUserHashedPassword(userAspAndInternalInfo.UserName, RehashPassword(password));
                    return true;
                case PasswordVerificationResult.Failed:
                    // Below the limit, the database adds one to the count. At the limit, the user
                    // is marked invalid for 24 hours and the count is left unchanged. Example:
                    // with a limit of 5, a stored count of 4 becomes 5; the next failure sees 5,
                    // which is not below 5, and locks. A later success resets the count to 0.
                    if (userAspAndInternalInfo.AccessFailedCount < failedCountMax)
                        IncrementUserAccessFailedCount(userId, DateTime.UtcNow.AddYears(-1), true);
                    else
                        UpdateUserLoginInfo(false, userId, userAspAndInternalInfo.AccessFailedCount, DateTime.UtcNow.AddHours(24), false, false, loginTicketId);
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resolves the account by the mail address that Active Directory returns for the name. An
        /// empty address, or no user with that name, fails.
        /// </summary>
        private static bool CheckWindowsAuthUserAndLogin(string username, ref Guid userId, IActiveDirectoryService activeDirectoryService)
        {
            var result = activeDirectoryService.GetDomainUserEmailFromAd(username);

            string mail = result;
            if (string.IsNullOrEmpty(mail))
                return false;

            UserAspAndInternalInfo userAspAndInternalProperties = GetUserAspAndInternalInfo(mail);
            if (userAspAndInternalProperties == null)
                return false;

            userId = userAspAndInternalProperties.UserID;
            return true;
        }

        /// <summary>
        /// Client-credentials check with the same failure handling as CheckDigestUserAndLogin, with
        /// two differences: the lock lasts AccountLockPeriodInYears, and validity comes from
        /// ccIsValid rather than from the loaded row. The secret is verified before the user row is
        /// loaded. A missing user returns false without any update.
        /// </summary>
        public static bool CheckClientCredentialsAndLogin(string ccHashedSecret, string ccUserName, int ccUserMaxFailedLogins, bool ccIsValid, string client_secret)
        {
            PasswordVerificationResult pvRet = new MeshPasswordHasher().VerifyHashedPassword(ccHashedSecret, client_secret);
            UserAspAndInternalInfo userAspAndInternalProperties;
            // Fixed ticket id recorded for every successful client-credentials login.
            String loginTicketID = "00000000";
            
            userAspAndInternalProperties = GetUserAspAndInternalInfo(ccUserName);
            if (userAspAndInternalProperties == null)
                return false;

            if (pvRet == PasswordVerificationResult.Success)
            {                
                // Even a correct secret is refused while ccIsValid is false and the stored lockout
                // end is still in the future.
                if (ccIsValid == false && DateTime.Compare(userAspAndInternalProperties.LockoutEndDateUtc, DateTime.UtcNow) > 0)
                    return false;
                UpdateUserLoginInfo(false, userAspAndInternalProperties.UserID, 0, DateTime.UtcNow.AddYears(-1), true, true, loginTicketID);
                return true;
            }
            else
            {
                // Example: with a maximum of 3, failures at counts 0 to 2 are incremented, and a
                // failure seen at count 3 locks the account for 200 years.
                if (userAspAndInternalProperties.AccessFailedCount < ccUserMaxFailedLogins)
                    IncrementUserAccessFailedCount(userAspAndInternalProperties.UserID, DateTime.UtcNow.AddYears(-1), true);
                else
                    UpdateUserLoginInfo(false, userAspAndInternalProperties.UserID, userAspAndInternalProperties.AccessFailedCount, DateTime.UtcNow.AddYears(AccountLockPeriodInYears), false, false, loginTicketID);
                return false;
            }            
        }

        /// <summary>
        /// Unlock the user's account.
        /// </summary>
        public static void UnlockUser(Guid uid)
        {             
            // Resets the failure count to 0, moves the lockout end a year back, marks the user
            // valid and waits for the write. No login is recorded.
            UpdateUserLoginInfo(false, uid, 0, DateTime.UtcNow.AddYears(-1), true, false, string.Empty, true);
        }

        /// <summary>
        /// Lock length used by LockUser's default and by CheckClientCredentialsAndLogin.
        /// </summary>
        private const int AccountLockPeriodInYears = 200;

        /// <summary>
        /// Lock the user's account from login.  This is for the web user only
        /// </summary>
        /// <param name="uid"></param>
        /// <param name="lockOutEndDateUtc">if this is left default, we'll lock it for N years</param>
        public static void LockUser(Guid uid, DateTime lockOutEndDateUtc = default)
        {

            // default(DateTime) equals DateTime.MinValue, so passing MinValue explicitly also
            // selects the long lock.
            if (lockOutEndDateUtc == default(DateTime))

                lockOutEndDateUtc = DateTime.UtcNow.AddYears(AccountLockPeriodInYears);
                

            // Marks the user invalid with a count of 0 and waits for the write.
            // CheckDigestUserAndLogin then refuses the user until lockOutEndDateUtc has passed.
            UpdateUserLoginInfo(false, uid, 0, lockOutEndDateUtc, false, false, string.Empty, true);
        }

        /// <summary>
        /// Runs a stored procedure and returns DBCore's non-query result, blocking on it.
        /// Exceptions are rethrown unchanged.
        /// </summary>
        public static Int32 ExecuteNonQuerySql(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            SqlCommand tempCmd = null;
            try
            {
                using (tempCmd = new SqlCommand(storedProcedureName))
                {
                    tempCmd.CommandType = CommandType.StoredProcedure;
                    tempCmd.CommandTimeout = commandTimeout ?? CommandTimeoutValue;
                    tempCmd.Parameters.Clear();
                    if (parameters != null)
                    {
                        foreach (var param in parameters)
                        {
                            tempCmd.Parameters.Add(param);
                        }
                    }
                    return DBCore.ExecuteNonQuerySafe(tempCmd).Result;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Detaching the parameters lets the caller's SqlParameter objects be added to
                // another command later. A parameter that still belongs to one collection cannot
                // be added to a second one.
                if (tempCmd != null)
                {
                    tempCmd.Parameters.Clear();
                }
            }
        }

        /// <summary>
        /// Reads every row from DBCore's reader into a new DataTable. On failure, the partly filled
        /// table is disposed and the exception rethrown, so callers get either a full table or an
        /// exception.
        /// </summary>
        public static DataTable ExecuteDataTableSql(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            var results = new DataTable();
            try
            {
                using (var dr = DBCore.ExecuteReaderSql(storedProcedureName, commandTimeout, parameters))
                {
                    results.Load(dr);
                    dr.Close();
                }
            }
            catch (Exception)
            {
                results.Dispose();
                throw;
            }
            return results;
        }

        /// <summary>
        /// Async counterpart of ExecuteDataTableSql, with the same cleanup on failure.
        /// </summary>
        public static async Task<DataTable> ExecuteDataTableSqlAsync(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            var results = new DataTable();
            try
            {
                using (var dr = await DBCore.ExecuteReaderSqlAsync(storedProcedureName, commandTimeout, parameters))
                {
                    results.Load(dr);
                    dr.Close();
                }
            }
            catch (Exception)
            {
                results.Dispose();
                throw;
            }
            return results;
        }

        /// <summary>
        /// Turns a procedure's first cell into an OperationResult; null or empty input fails with a
        /// fixed message. The text INSERT or DELETE counts as Added and UPDATE as Updated. Anything
        /// else is parsed as a DbReturn name or number, and Enum.Parse throws for text that is
        /// neither. Only Error fails, taking its message from the second column; e.g. the row
        /// ("Error", "duplicate name") gives Success false with that message.
        /// </summary>
        public static OperationResult ProcessDbResult(DataTable queryResult)
        {
            OperationResult ret = new OperationResult();

            if (queryResult == null || queryResult.Rows.Count == 0)
            {
                ret.Success = false;
                ret.Message = "No data returned from the DB, please verify";
            }
            else
            {
                DbReturn returnType = DbReturn.Error;
                if (queryResult.Rows[0][0].ToString().Equals("INSERT") || queryResult.Rows[0][0].ToString().Equals("DELETE"))
                {
                    returnType = DbReturn.Added;
                }
                else if (queryResult.Rows[0][0].ToString().Equals("UPDATE"))
                {
                    returnType = DbReturn.Updated;
                }
                else
                {
                    returnType = (DbReturn)Enum.Parse(typeof(DbReturn), queryResult.Rows[0][0].ToString());
                }

                ret.Success = (returnType != DbReturn.Error);
                ret.Result = returnType;

                if (returnType == DbReturn.Error)
                {
                    ret.Message = queryResult.Rows[0][1].ToString();
                }
                else
                {
                    ret.Success = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// With more than one column, the table is treated as a status row for ProcessDbResult.
        /// With a single column, the first cell is returned as the Result, which needs at least one
        /// row or Rows[0] throws.
        /// </summary>
        public static OperationResult CheckAndProcessDbResult(DataTable operationResult)
        {
            OperationResult result;
            if (operationResult.Columns.Count > 1)
                result = ProcessDbResult(operationResult);
            else
                result = new OperationResult { Success = true, Result = operationResult.Rows[0][0] };

            return result;
        }

        /// <summary>
        /// Writes the CRL bytes through the procedure. The returned table is ignored, and
        /// exceptions propagate to the caller.
        /// </summary>
        public static void StoreCrl(byte[] crl)
        {
            try
            {
                DBCore.ExecuteDataTableSql("[Security].[usp_CertificateRevocationList_UpdateBytes]",
                    parameters: new List<SqlParameter>()
                    {
                        new SqlParameter(
                            "@crlBytes", crl
                        )
                    }
                );
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Async version of StoreCrl, built on this class's ExecuteDataTableSqlAsync.
        /// </summary>
        public static async Task StoreCrlAsync(byte[] crl)
        {
            try
            {
                await ExecuteDataTableSqlAsync("[Security].[usp_CertificateRevocationList_UpdateBytes]",
                    parameters: new List<SqlParameter>()
                    {
                        new SqlParameter(
                            "@crlBytes", crl
                        )
                    }
                );
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the CrlBytes column of the first row, or null when there are no rows. A NULL
        /// value fails the byte[] cast with InvalidCastException.
        /// </summary>
        public static byte[] GetCrl()
        {
            try
            {
                var results = DBCore.ExecuteDataTableSql("[Security].[usp_CertificateRevocationList_GetBytes]");
                
                if (results == null || results.Rows.Count == 0) return null;
                return (byte[])results.Rows[0]["CrlBytes"];
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Async version of GetCrl, with the same rules for no rows and NULL values.
        /// </summary>
        public static async Task<byte[]> GetCrlAsync()
        {
            try
            {
                var results = await ExecuteDataTableSqlAsync("[Security].[usp_CertificateRevocationList_GetBytes]");

                if (results == null || results.Rows.Count == 0) return null;
                return (byte[])results.Rows[0]["CrlBytes"];
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Stores an encrypted master key under a certificate thumbprint; errors propagate from
        /// ExecuteNonQuerySql.
        /// </summary>
        public static void StoreMasterKey(string thumbprint, string encryptedMasterKey)
        {
            ExecuteNonQuerySql("[dbo].[usp_ServerSettings_StoreMasterKey]", parameters: new List<SqlParameter>()
                {
                    new SqlParameter("@Name", thumbprint),
                    new SqlParameter("@Value", encryptedMasterKey)
                }
            );
        }

        /// <summary>
        /// Returns the stored value for the thumbprint, or null when no row exists or the query
        /// throws. Callers therefore cannot tell a missing key from a database error.
        /// </summary>
        public static string GetMasterKeyByThumbprint(string thumbprint)
        {
            try
            {
                var results = ExecuteDataTableSql("[dbo].[usp_ServerSettings_GetMasterKeyByThumbprint]",
                        parameters: new List<SqlParameter>
                        {
                            new SqlParameter("@Name", thumbprint)
                        }
                    );
                if (results.Rows.Count > 0)
                {
                    return (results.Rows[0]["Value"].ToString());
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Get the most recent AMT provisioning profile from the DB, based on NodeId
        /// </summary>
        /// <param name="endpointId">The endpoint id.</param>
        public static string GetAmtProvisioningProfileStringByEPId(Byte[] endpointId)
        {
            // Returns string.Empty when the node has no IntelAmtSetup row.
            using (SqlCommand c = new SqlCommand("SELECT TOP 1 Profile FROM IntelAmtSetup WITH (NOLOCK) WHERE NodeID=@nodeid"))
            {
                if (endpointId != null)
                {
                    c.Parameters.Add("@nodeid", SqlDbType.Binary).Value = endpointId;
                }
                
                using (var x = DBCore.ExecuteQuerySafe(c).Result)
                {
                    if (x == null || x.DbDataReader == null || x.DbDataReader.HasRows == false || x.DbDataReader.Read() == false)
                    {
                        return (string.Empty);
                    }
                    
                    return (x.DbDataReader.GetSqlString(0).Value);
                }
            }         
        }

        /// <summary>
        /// Updates the profile and MebxPasswordState for one endpoint. Each parameter is added only
        /// when it is usable: a non-null id, a non-empty profile, and a state value that names a
        /// MebxPasswordState member. Returns true only when exactly one record is reported as
        /// affected.
        /// </summary>
        public static bool UpdateAmtProvisioningProfileStringByEPId(byte[] endpointId, string profile, short mebxPasswordState)
        {
            using (SqlCommand c = new SqlCommand("[dbo].[USP_UpdateProfileAndMebxPassStateByEndpointId]"))
            {
                c.CommandType = CommandType.StoredProcedure;
                if (endpointId != null)
                {
                    c.Parameters.Add("@EndpointId", SqlDbType.Binary).Value = endpointId;
                }
                if (!string.IsNullOrEmpty(profile))
                {
                    c.Parameters.Add("@Profile", SqlDbType.VarChar).Value = profile;
                }
                // The short is widened to int before IsDefined, which checks the value against the
                // enum's members. A value with no matching member is not sent.
                if (Enum.IsDefined(typeof(MebxPasswordState), (int)mebxPasswordState))
                {
                    c.Parameters.Add("@MebxPasswordState", SqlDbType.SmallInt).Value = mebxPasswordState;
                }

                using (var x = DBCore.ExecuteQuerySafe(c).Result)
                {
                    if ((x == null) || (x.DbDataReader == null) || (x.DbDataReader.RecordsAffected != 1))
                    {
                        return false;
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Returns the count in the first cell when it is positive, otherwise 0; the table is
        /// disposed either way. A result with no rows throws at Rows[0].
        /// </summary>
        public static async Task<int> GetNeighborsCount(byte[] endpointIdBytes)
        {
            var results = await ExecuteDataTableSqlAsync("[dbo].[PeerLinks_SelectCountByNodeIdAndTypeWithAddress]",
                    parameters: new List<SqlParameter>()
                    {
                        new SqlParameter("@NodeId", endpointIdBytes),
                        new SqlParameter("@Type", 100)
                    }
                );
            try
            {
                if ((int)results.Rows[0][0] > 0)
                {
                    return (int)results.Rows[0][0];
                }
            }
            finally
            {
                results?.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// True when AmtLinks_SelectTopCertHash returns any row for the node. The result table is
        /// cleared and disposed before returning.
        /// </summary>
        [Obsolete("This method is obsolete. Call EndpointRepository.IsCiraConnectedAsync instead.")]
        public static bool IsCiraConnected(byte[] endpointIdBytes)
        {
            using (var tb = new DataTable())
            {
                tb.Columns.Add("Value", typeof(int));

                var results = ExecuteDataTableSql("[dbo].[AmtLinks_SelectTopCertHash]",
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointIdBytes)
                    }
                );
                var retValue = results.Rows.Count > 0;
                results.Clear();
                results.Dispose();
                return retValue;
            }
        }

        public static void SetAmtProvisioningRecordStateByEndpointId(byte[] endpointIdBytes, AmtProvisioningKeyState state)
        {
            ExecuteNonQuerySql("[dbo].[usp_IntelAmtSetup_UpdateStateByNodeId]",
                parameters: new List<SqlParameter>
                {
                    new SqlParameter("@EndpointId", endpointIdBytes),
                    new SqlParameter("@state",  state)
                }
            );
        }

        /// <summary>
        /// Returns the Realm text of the first row, or null when the node has no row.
        /// </summary>
        public static string GetEndpointConnectRealm(byte[] endpointIdBytes)
        {
            var results = ExecuteDataTableSql("[dbo].[usp_EndpointConnectInfo_GetRealm]",
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointIdBytes)
                    }
                );
            if (results.Rows.Count > 0)
            {
                return results.Rows[0]["Realm"].ToString();
            }
            return null;
        }

        /// <summary>
        /// Returns the CertHash text of the first row, or null when the node has no row.
        /// </summary>
        [Obsolete("This method is obsolete. Call MeshServersCommon.code.DB.Repositories.AmtDataRepository.GetAmtTlsServerCertificateHash instead.")]
        public static string GetEndpointConnectTlsHash(byte[] endpointIdBytes)
        {
            var results = ExecuteDataTableSql("[dbo].[usp_EndpointConnectInfo_GetCertHash]",
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointIdBytes)
                    }
                );
            if (results.Rows.Count > 0)
            {
                return results.Rows[0]["CertHash"].ToString();
            }
            return null;
        }
    }
}
