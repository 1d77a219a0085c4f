/*
 * Static helpers shared by the web pages and Web API. They read node and policy blocks through
 * stored procedures, decide a user's rights to endpoints and endpoint groups, send alert packets
 * to agents, and read server settings with fallback values. Node lookups check access first. They
 * then take decoded blocks from the optional ASP.NET cache, or unserialize the database bytes and
 * store the result back. Rights checks branch on the authentication type; under Azure AD, browser
 * sessions are matched through Active Directory guids, which a process-wide cache keeps for up to
 * ten hours. The schema version and the account context type are read once and kept in static
 * fields shared by all requests.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Wrappers;
using MeshWebCore;
using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.AccessRight.Model;

public class WebTools : System.Web.UI.Page
{
    #region Class Variables

    /// <summary>
    /// Holds -1 until GetDbSchemaVersion first reads the setting; the value read is then reused by
    /// every later call in the process.
    /// </summary>
    private static int DbSchemaVersion = -1;
    private static readonly IDataCastUtils DataCastUtils = new DataCastUtils();
    private static readonly IEmaSettings     MyEmaSettings = new MeshSettings();
    /// <summary>
    /// Used only by GetSwarmServerLongHash, to release the certificate it loads from the database.
    /// </summary>
    private static readonly ICertificateOperations MyCertificateOperations = new CertificateOperations(new MeshSettings(), new MeshDatabaseWrapper());
    private static readonly IEndpointGroupManager EndpointGroupManager = new EndpointGroupManager(null);

    /// <summary>
    /// Each member has an explicit number, so adding or reordering names never shifts an existing
    /// value; a new action needs an unused number.
    /// </summary>
    public enum LogEventAction : int
    {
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
        AmtProvisioningRecordClear = 28,
        AmtProvisioningRecordAttempt = 29,
        AmtProvisioningRecordUsed = 30,
        AmtProvisioningRecordFail = 31,
        AgentConnect = 32,
        UserFeedback = 33,
        UserNodeEvent = 34,
        UserMeshEvent = 35,
        UserEvent = 36,
        AmtRedirectError = 37,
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
        FileDeliver = 65,
        FileExecution = 66,
        FileSearch = 67,
        FileShortOps = 68
    }

    public enum LogEventSource : int
    {
        Unknown = 0,
        ASPnet = 1,
        SwarmServer = 2,
        AjaxServer = 3,
        WebApi = 4,
        WakeServer = 5,
        ProvisioningServer = 6,
        FileActionsServer = 7
    }
    #endregion
    #region Web Page

    public IdentityWebTools identityWebTools;

    /// <summary>
    /// Each page instance gets its own IdentityWebTools; the static helpers in this class cannot
    /// reach this field and call IdentityWebTools statically instead.
    /// </summary>
    public WebTools()
    {
        identityWebTools = new IdentityWebTools();
    }
    public static UInt64 GetTickCount64()
    {
        // Divides the high-resolution timestamp by ticks per millisecond, giving milliseconds from
        // an arbitrary start. With a 10,000,000 Hz frequency the divisor is 10,000, so a timestamp
        // of 50,000,000 gives 5000. Only differences between two readings carry meaning.
        return (UInt64)(System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000));
    }

    public static int GetDbSchemaVersion()
    {
        string extra;
        // The lookup runs only while the cached value is negative, so a stored negative version
        // would be read again on every call.
        if (DbSchemaVersion < 0) { ServerSettings.GetSetting("SchemaVersion", 0, out extra, out DbSchemaVersion); }
        return DbSchemaVersion;
    }

    // Replaces the "(R)" text in the OS description with the registered trademark sign.
    public static string GetNiceOsStringLong(NodeInfoBlock ni) { return GetNiceOsStringLong(ni.ComputerInfo.OsDesc); }
    public static string GetNiceOsStringLong(string os)
    {
        // Only the exact uppercase "(R)" is replaced, so "Windows(R) 10" becomes "Windows® 10" but
        // "(r)" stays as it is.
        return os.Replace("(R)", "®");
    }

    // Get node information for a given node
    public static bool GetNodeInformation(byte[] NodeId, out PolicyInfoBlock mi, out NodeInfoBlock ni, Cache cache = null, bool userRightsValidated = false)
    {
        // Returns true only when both the policy block and the node block end up decoded; on
        // false, one out value may still be set. Passing userRightsValidated as true skips the
        // access check, so callers that have not checked rights themselves must leave it false.
        mi = null;
        ni = null;
        if (!userRightsValidated && !CanLoggedInUserAccessTargetEndpoint(NodeId)) return false;
        int meshIdentity = 0, nodeSerial = 0, meshSerial = 0;
        byte[] meshData = null;
        byte[] nodeData = null;

        string NodeIdHex = MeshUtils.BytesToHex(NodeId);
        using (DataTable nodeTable = ExecuteDataTableSql("[dbo].[Node_SelectBasicInformation]", parameters: new List<SqlParameter>() { new SqlParameter("@NodeId", NodeId) }))
        {
            if (nodeTable == null || nodeTable.Rows.Count == 0) return false;

            // Get the data from the table
            if (cache != null)
            {
                // Serials and mesh identity are read only when a cache is given, because they
                // serve only to build cache keys and to judge staleness.
                meshIdentity = (int)nodeTable.Rows[0]["MeshIdentity"];
                meshSerial = (int)nodeTable.Rows[0]["MeshSerial"];
                nodeSerial = (int)nodeTable.Rows[0]["NodeSerial"];
                // Policy entries are keyed by node id plus mesh identity, so each node keeps its
                // own copy. Node entries are keyed by node serial, so a new serial simply misses
                // the old entry.
                mi = (PolicyInfoBlock)cache[NodeIdHex + "-p-" + meshIdentity.ToString()];
                ni = (NodeInfoBlock)cache[NodeIdHex + "-n-" + nodeSerial.ToString()];
            }
            // A cached policy block older than the row is dropped. A cached Serial 4 against
            // MeshSerial 5 forces a fresh decode from MeshData, while Serial 5 or higher is kept.
            if ((mi == null) || ((mi != null) && (mi.Serial < (ulong)meshSerial)))
            {
                mi = null;
                meshData = nodeTable.Rows[0].IsNull("MeshData") ? null : (byte[])nodeTable.Rows[0]["MeshData"];
            }
            if (ni == null) nodeData = nodeTable.Rows[0].IsNull("NodeData") ? null : (byte[])nodeTable.Rows[0]["NodeData"];

            // Decode non-cached items
            if ((mi == null) && (meshData != null))
            {
                mi = PolicyInfoBlock.Unserialize(meshData);
                // Entries are added with no expiry and low priority, so they stay until ASP.NET
                // evicts them. A null result from Unserialize is not cached.
                if ((mi != null) && (cache != null)) { cache.Add(NodeIdHex + "-p-" + meshIdentity.ToString(), mi, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Low, null); }
            }
            if ((ni == null) && (nodeData != null))
            {
                ni = NodeInfoBlock.Unserialize(nodeData);
                if ((ni != null) && (cache != null)) { cache.Add(NodeIdHex + "-n-" + nodeSerial.ToString(), ni, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Low, null); }
            }
        }
        return (mi != null) && (ni != null);
    }

    /// <summary>
    /// Sends all ids at once as a table-valued parameter with a single byte[] "Value" column. One
    /// trimmed name is added per returned row, so the list follows the procedure's row order and
    /// its length can differ from the input.
    /// </summary>
    public static List<string> GetNodeNames(List<byte[]> NodeIdList)
    {
        List<string> NodeNames = new List<string>();
        using (DataTable dataTable = new DataTable())
        {
            dataTable.Columns.Add("Value", typeof(byte[]));
            foreach (byte[] value in NodeIdList)
            {
                dataTable.Rows.Add(value);
            }
            using (DataTable nodeTable = ExecuteDataTableSql("[dbo].[Nodes_SelectName]", parameters: new List<SqlParameter>() { new SqlParameter("@NodeIdList", dataTable) }))
            {
                if (nodeTable != null && nodeTable.Rows.Count > 0)
                {
                    foreach (DataRow row in nodeTable.Rows)
                    {
                        NodeNames.Add(row[0].ToString().TrimEnd());
                    }
                }
            }
        }
        return NodeNames;
    }

    // Get node information for a given node
    public static bool GetNodeInformationAndPower(byte[] NodeId, out string name, out PolicyInfoBlock mi, out NodeInfoBlock ni, out int state, out DateTime stateUpdate, out int platformType, out BrandIdentity brandName, Cache cache = null)
    {
        // Works like GetNodeInformation but also returns power state, platform, brand and computer
        // name. The defaults set here (state -1, DateTime.MinValue, platform 0, Unknown brand)
        // remain when the access check or the row lookup fails.
        name = null;
        mi = null;
        ni = null;
        state = -1;
        stateUpdate = DateTime.MinValue;
        platformType = 0;
        brandName = BrandIdentity.Unknown;
        if (!CanLoggedInUserAccessTargetEndpoint(NodeId)) return false;
        int meshIdentity = 0, nodeSerial = 0, meshSerial = 0;
        byte[] hashMeshId = null;
        byte[] meshData = null;
        byte[] nodeData = null;

        string NodeIdHex = MeshUtils.BytesToHex(NodeId);
        string hashMeshIdHex = null;
        using (DataTable nodeTable = ExecuteDataTableSql("[dbo].[Nodes_SelectBasicInformationByNodeId]", parameters: new List<SqlParameter>() { new SqlParameter("@NodeId", NodeId) }))
        {
            if (nodeTable == null || nodeTable.Rows.Count == 0) return false;

            stateUpdate = DataCastUtils.ParseObjectToDateTimeWithUtcKind(nodeTable.Rows[0]["PowerStateUpdate"]);
            state = (int)nodeTable.Rows[0]["PowerState"];
            platformType = (short)nodeTable.Rows[0]["PlatformType"];
            // A null Brand column maps to Unknown; otherwise the stored short is cast straight to
            // the enum, so a number with no named member is kept as an unnamed enum value.
            brandName = nodeTable.Rows[0].IsNull("Brand") ? BrandIdentity.Unknown : ((BrandIdentity)((short)nodeTable.Rows[0]["Brand"]));
            hashMeshId = (byte[])nodeTable.Rows[0]["MeshID"];
            if (hashMeshId != null) { hashMeshIdHex = MeshUtils.BytesToHex(hashMeshId); }
            // Get the data from the table
            if (cache != null)
            {
                meshIdentity = (int)nodeTable.Rows[0]["MeshIdentity"];
                meshSerial = (int)nodeTable.Rows[0]["MeshSerial"];
                nodeSerial = (int)nodeTable.Rows[0]["NodeSerial"];
                // Here the policy cache key uses the mesh id rather than the node id, so all nodes
                // of one endpoint group share one cached policy block.
                mi = (PolicyInfoBlock)cache[hashMeshIdHex + "-p-" + meshIdentity.ToString()];
                ni = (NodeInfoBlock)cache[NodeIdHex + "-n-" + nodeSerial.ToString()];
            }
            // The name and the power fields come from the row on every call; only the two blocks
            // go through the cache.
            name = nodeTable.Rows[0]["ComputerName"].ToString().Trim();
            if ((mi == null) || ((mi != null) && (mi.Serial < (ulong)meshSerial)))
            {
                mi = null;
                meshData = nodeTable.Rows[0].IsNull("MeshData") ? null : (byte[])nodeTable.Rows[0]["MeshData"];
            }
            if (ni == null) nodeData = nodeTable.Rows[0].IsNull("NodeData") ? null : (byte[])nodeTable.Rows[0]["NodeData"];
            // Decode non-cached items
            if ((mi == null) && (meshData != null) && (hashMeshId != null))
            {
                mi = PolicyInfoBlock.Unserialize(meshData);
                if ((mi != null) && (cache != null))
                {
                    cache.Add(hashMeshIdHex + "-p-" + meshIdentity.ToString(), mi, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Low, null);
                }
            }
            if ((ni == null) && (nodeData != null))
            {
                ni = NodeInfoBlock.Unserialize(nodeData);
                if ((ni != null) && (cache != null))
                {
                    cache.Add(NodeIdHex + "-n-" + nodeSerial.ToString(), ni, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Low, null);
                }
            }
        }
        return (mi != null) && (ni != null);
    }

    // Check if the logged in user has any right to the endpoint group in the database
    public static bool CanLoggedInUserAccessTargetEndpointGroup(byte[] endpointGroupId)
    {
        // The user comes from the current request through IdentityWebTools; with no user the
        // answer is false.
        return CanTargetUserAccessTargetEndpointGroup(endpointGroupId, IdentityWebTools.GetUser());
    }

    // Check if the user has any right to the endpoint group in the database
    public static bool CanTargetUserAccessTargetEndpointGroup(byte[] endpointGroupId, MeshIdentityUser user)
    {
        if (user == null) return false;

        // Access is decided on one of three paths. Any non-Azure AD mode looks up rights by the
        // user id. Under Azure AD, a client-credential account does the same. Any other Azure AD
        // session is matched through its Active Directory identities.
        if (MeshWebCore.Globals.EmaAuthType != MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication)
        {
            // Check if user context and AccessRights are compatible.
            return AccessRights.HasAnyAccess(new AccessRights(false), EndpointGroupManager.GetRightByUserIdAndEndpointGroupId(user.Id, endpointGroupId));
        }

        // Bearer token context.
        Guid accountId;
        // If the request's user id is not a valid Guid, accountId stays Guid.Empty and is passed
        // on as that value.
        Guid.TryParse(HttpContext.Current.User.Identity.GetUserId(), out accountId);
        // If the context is a bearer token then we need to check the underlying user AD rights to see if they can access the target endpoint.
        var clientCredentialsRepo = new ClientCredentialsRepository();
        if (clientCredentialsRepo.IsUserIdClientCredential(accountId))
        {
            return AccessRights.HasAnyAccess(new AccessRights(false), EndpointGroupManager.GetRightByUserIdAndEndpointGroupId(user.Id, endpointGroupId));
        }

        // Otherwise this is a regular cookie based user session (check if the cookie user has permissions on the underlying AD endpoint group.)
        var domainIdentitiesTotuple = GetAllDomainIdentities(user);

        // Construct a list of string identifiers that can be used in the query
        bool isFirst = true;
        // Joins the guids with commas and no spaces, so two guids give "g1,g2". The builder is
        // taken from a shared pool and handed back after ToString.
        StringBuilder sb = MeshUtils.GetStringBuilder();
        foreach (Guid identity in domainIdentitiesTotuple)
        {
            if (!isFirst) { sb.Append(","); }
            isFirst = false;
            sb.Append(identity.ToString());
        }
        string entityIdentifiersAsString = sb.ToString();
        MeshUtils.RecycleStringBuilder(sb);

        return EndpointGroupManager.CanUserInteractWithEndpointGroup(entityIdentifiersAsString, endpointGroupId);
    }

    /// <summary>
    /// Reads the block first, but returns null instead of it when the logged in user has no right
    /// to the group.
    /// </summary>
    public static byte[] GetMeshBlock(byte[] MeshId)
    {
        // Get the endpoint group block from the database
        byte[] meshData = new MeshRepository().GetEndpointGroupBlock(MeshId);
        if (!CanLoggedInUserAccessTargetEndpointGroup(MeshId)) return null;

        return meshData;
    }

    // Check if the logged in user has any rights to the node in the database
    public static bool CanLoggedInUserAccessTargetEndpoint(byte[] endpointId)
    {
        // Rights come from GetEndpointRights for the current request's user; a missing user yields
        // -1, which is the value HasAnyAccess then receives.
        return AccessRights.HasAnyAccess(new AccessRights(false), GetEndpointRights(endpointId, IdentityWebTools.GetUser()));
    }

    // Returns the user rights to a node, -1 if none
    public static int GetEndpointRights(byte[] endpointId, MeshIdentityUser user)
    {
        // Returns -1 for a null user before any lookup.
        if (user == null) return -1;

        if (MeshWebCore.Globals.EmaAuthType != MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication)
        {
            // Standard case.
            return EndpointGroupManager.GetRightByUserIdAndEndpointId(user.Id, endpointId, false);
        }

        Guid accountId;
        Guid.TryParse(HttpContext.Current.User.Identity.GetUserId(), out accountId);
        // If the context is a bearer token then we need to check the underlying user AD rights to see if they can access the target endpoint.
        var clientCredentialsRepo = new ClientCredentialsRepository();
        if (clientCredentialsRepo.IsUserIdClientCredential(accountId))
        {
            // Unlike the endpoint group check, this path queries by the account id taken from the
            // request, not by user.Id.
            return EndpointGroupManager.GetRightByUserIdAndEndpointId(accountId, endpointId, false);
        }

        // Build a list of entity identifiers that represent the user and all domain groups that the user is a member of.
        var domainIdentitiesTotuple = GetAllDomainIdentities(user);

        // Construct a list of string identifiers that can be used in the query
        bool isFirst = true;
        StringBuilder sb = MeshUtils.GetStringBuilder();
        foreach (Guid identity in domainIdentitiesTotuple)
        {
            if (!isFirst) { sb.Append(","); }
            isFirst = false;
            sb.Append(identity.ToString());
        }
        string entityIdentifiersAsString = sb.ToString();
        MeshUtils.RecycleStringBuilder(sb);

        // The list covers the local id, the directory user and its groups, so a right granted to
        // any one of them is found.
        return EndpointGroupManager.GetRightByUserIdAndEndpointId(entityIdentifiersAsString, endpointId);
    }

    // Send an alert to a node.
    public static bool SendAlertCommandNoCheck(byte[] NodeId, string nodeIdHex, string message, int timeout)
    {
        // Construct the command and send it to the node
        byte[] MessageBytes = System.Text.Encoding.UTF8.GetBytes(message);
        // Builds the packet with all integers big-endian: a 2-byte command 21, a 2-byte total
        // length, a 4-byte value 10, a 4-byte timeout, then the UTF-8 text. The four fields take
        // 12 bytes, so "Hi" gives a length field of 14 and a 14-byte packet. No access check is
        // made here, and the true result says nothing about delivery.
        BinaryWriter writer = MeshUtils.GetBinaryWriter();
        writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)21)); // Alert message command.
        writer.Write(System.Net.IPAddress.HostToNetworkOrder((Int16)(12 + MessageBytes.Length)));
        writer.Write(System.Net.IPAddress.HostToNetworkOrder(10));
        writer.Write(System.Net.IPAddress.HostToNetworkOrder(timeout)); // Timeout in seconds.
        writer.Write(MessageBytes, 0, MessageBytes.Length);

        // Send the message to the node.
        WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(nodeIdHex, ((MemoryStream)writer.BaseStream).ToArray());
        // ToArray copies the bytes out before the writer goes back to the pool, so later reuse of
        // the writer cannot change the data sent.
        MeshUtils.RecycleBinaryWriter(writer);
        return true;
    }
    #endregion
    #region WebTools




    /// <summary>
    /// Maps the login name to its directory email. If that fails but the login name is itself the
    /// email of a valid domain user, the name is used as is. Returns null when neither gives a
    /// name; otherwise the user is loaded by that name.
    /// </summary>
    public MeshIdentityUser GetCurrentDomainUser()
    {
        string username = HttpContext.Current.User.Identity.Name;

        IActiveDirectoryService activeDirectoryService = new ActiveDirectoryService(null);
        username = activeDirectoryService.GetDomainUserEmailFromAd(username);
        // The logged in system does not matches the expected system? Is it perhaps name based?
        if (string.IsNullOrEmpty(username) && activeDirectoryService.ValidDomainUserByEmail(HttpContext.Current.User.Identity.Name))
        {
            username = HttpContext.Current.User.Identity.Name;
        }

        if (string.IsNullOrEmpty(username)) { return null; }
        return IdentityWebTools.GetUser(username, true);
    }

    public static int AccessTokenTimeToLive()
    {
        int t;
        string n;
        // The secure WebServer setting yields a key-value string, and the lifetime is parsed from
        // it. Only a positive value is used; "0", "-1" or non-numeric text log an error and fall
        // back to 3600 seconds. Other exception types are not caught here.
        if (ServerSettings.GetSecureSetting("WebServer", 1, out n, out t) && n != null)
        {
            //Inspect value and check that it is > 0, instead of accepting non-zero or -1,
            // which are wrong in decoded bearer tokens.
            try
            {
                int accessTokenTimeToLive = Int32.Parse(ServerSettings.GetSettingKeyValue(n, "AccessTokenTimeToLive"));
                if (accessTokenTimeToLive > 0) return accessTokenTimeToLive;
                WebApiLogger.GetNLogger().Error(
                    $"AccessToken"
                    + $"TimeToLive {accessTokenTimeToLive} needs to be greater than 0. "
                    + $"Setting default to 3600 secs");
            }
            catch (FormatException ex)
            {
                WebApiLogger.GetNLogger().Error(ex,
                    "Unexpected failure reading AccessTokenTimeToLive value from server settings. "
                    + "Setting default to 3600 secs");
            }
            catch (OverflowException ex)
            {
                WebApiLogger.GetNLogger().Error(ex,
                    "AccessTokenTimeToLive value exceeds maximum value of 2,147,483,647 seconds. Setting default to 3600 secs");
            }
        }
        return 3600; // Default number of seconds of a bearer
    }

    public static int GetGlobalCatalogPort()
    {

        string t;
        int u;
        int result;
        if (ServerSettings.GetSecureSetting("WebServer", 1, out t, out u) && t != null)
        {
            try
            {
                // Any conversion error gives 3269, as does a missing setting. A converted value is
                // returned without a range check, so 0 or a negative port passes through.
                result = Convert.ToInt32(ServerSettings.GetSettingKeyValue(t, "GlobalCatalogPort"));
            }
            catch (Exception)
            {
                result = 3269;
            }
        }
        else
        {
            return 3269; //default port
        }
        return result;
    }

    /// <summary>
    /// Follows the AccessTokenTimeToLive pattern but reads the AJAXServer setting; non-positive or
    /// unparsable values are logged and 10 is returned.
    /// </summary>
    public static int UserAccessFailedMaxCount()
    {
        int t, accessFailedMaxCount = 0;
        string n;
        if (ServerSettings.GetSecureSetting("AJAXServer", 1, out n, out t) && n != null)
        {
            //Inspect value and check that it is > 0, instead of accepting non-zero or -1,
            // which are wrong in decoded userAccessFailedMaxCount.
            try
            {
                accessFailedMaxCount = Int32.Parse(ServerSettings.GetSettingKeyValue(n, "userAccessFailedMaxCount"));
                if (accessFailedMaxCount > 0) return accessFailedMaxCount;
                WebApiLogger.GetNLogger().Error($"​userAccessFailedMaxCount {accessFailedMaxCount} needs to be greater than 0. " +
                    $"Setting default to {10}");
            }
            catch (FormatException ex)
            {
                WebApiLogger.GetNLogger().Error(ex, $"Unexpected failure reading userAccessFailedMaxCount value from server settings. " +
                    $"Setting default to {10}.");
            }
            catch (OverflowException ex)
            {
                WebApiLogger.GetNLogger().Error(ex, $"userAccessFailedMaxCount value exceeds max value. " +
                    $"Setting default to {10}.");
            }
        }
        return 10; // Default number of failed authentication, even though server settings default is 50.
    }

    /// <summary>
    /// A configured 64-character hex hash is decoded to 32 bytes and used directly. Otherwise the
    /// certificate named by SwarmServerCert is loaded from the database and its key hash is
    /// returned. Returns null when neither setting gives a result.
    /// </summary>
    public static byte[] GetSwarmServerLongHash()
    {
        if (ConfigurationManager.AppSettings["SwarmServerLongHash"] != null && ConfigurationManager.AppSettings["SwarmServerLongHash"].Length == 64)
        {
            byte[] val = MeshUtils.HexToBytes(ConfigurationManager.AppSettings["SwarmServerLongHash"]);
            if (val.Length == 32) { return val; }
        }
        if (ConfigurationManager.AppSettings["SwarmServerCert"] == null) { return null; }
        X509Certificate2 cert = MyEmaSettings.GetTargetCertByNameFromDatabase(ConfigurationManager.AppSettings["SwarmServerCert"], false);
        // The finally block releases the certificate and its private key even when hashing throws.
        if (cert != null) { try { return MeshUtils.GetKeyHash(cert); } finally { MyCertificateOperations.CleanUpPrivateKeyAndDisposeCert(cert, false); } }
        return null;
    }


    #endregion

    #region Active Directory

    /// <summary>
    /// Set once the context type has been computed; this flag and the field below memoize
    /// GetUserAccountContextType for the whole process.
    /// </summary>
    public static bool UserAccountContextTypeSet = false;

    public static ContextType UserAccountContextType;

    public static ContextType GetUserAccountContextType()
    {
        if (UserAccountContextTypeSet) { return UserAccountContextType; }
        // The comparison is exact and case-sensitive: only "local" selects the machine account
        // store, and any other value selects the domain.
        if (ConfigurationManager.AppSettings["Server"].Equals("local"))
        {
            UserAccountContextType = ContextType.Machine;
        }
        else
        {
            UserAccountContextType = ContextType.Domain;
        }
        UserAccountContextTypeSet = true;
        return UserAccountContextType;
    }

    // Cache to remember if a user is part of an Active Directory domain.
    private static Dictionary<string, GetAllDomainIdentitiesCacheEntry> GetAllDomainIdentitiesCache = new Dictionary<string, GetAllDomainIdentitiesCacheEntry>();
    private static List<string> GetAllDomainIdentitiesCacheList = new List<string>(); // Used for cache cleanup
    /// <summary>
    /// Being a struct, an entry read from the dictionary is a copy; changes reach the cache only
    /// when a new entry is stored. time is the GetTickCount64 reading when the entry was made.
    /// </summary>
    struct GetAllDomainIdentitiesCacheEntry { public Guid[] guids; public ulong time; public GetAllDomainIdentitiesCacheEntry(Guid[] gs, ulong t) { guids = gs; time = t; } }

    // Returns the identifiers of the user and of all the AD groups the user is a member of.
    public static Guid[] GetAllDomainIdentities(MeshIdentityUser user)
    {
        // Entries are keyed by user name. Directory lookups run while the lock is held, so
        // concurrent callers wait for one another.
        ulong timeNow = GetTickCount64();
        lock (GetAllDomainIdentitiesCache)
        {

            // Check the cache
            if (GetAllDomainIdentitiesCache.ContainsKey(user.UserName))
            {
                // If the cached guids lack the current user.Id, the list is rebuilt and stored
                // again, unless it is a domain name with only the local id. The local copy keeps
                // its old time, so the age test below still judges the original stamp.
                GetAllDomainIdentitiesCacheEntry entry = GetAllDomainIdentitiesCache[user.UserName];

                // Check if we have a user id in the cache.
                if (!entry.guids.Contains(user.Id))
                {
                    // Rebuild the array with the new user id inside it.
                    entry.guids = GetAllDomainIdentitiesEx(user);
                    if (entry.guids.Length > 1 || user.UserName.Split('\\').Length != 2) { GetAllDomainIdentitiesCache[user.UserName] = new GetAllDomainIdentitiesCacheEntry(entry.guids, timeNow); }
                }

                // If this entry is not too old, use it.
                if (entry.time <= timeNow && entry.time >= timeNow - 36000000)
                {
                    // Entries stamped in the future or older than 36,000,000 ms (ten hours) fall
                    // through to a fresh lookup. For example, an entry stamped at 50,000,000 with
                    // now at 80,000,000 meets the lower bound of 44,000,000, so it is returned.
                    return entry.guids;
                }
            }

            // Add the entry to the cache if not present.
            Guid[] guidsReturn = GetAllDomainIdentitiesEx(user);
            // A domain user whose directory lookup gave only the local id is not cached.
            if (guidsReturn.Length == 1 && user.UserName.Split('\\').Length == 2) { return guidsReturn; }
            // Each store also appends the name to the cleanup list, so a name refreshed after
            // expiry appears there more than once.
            GetAllDomainIdentitiesCache[user.UserName] = new GetAllDomainIdentitiesCacheEntry(guidsReturn, timeNow);
            GetAllDomainIdentitiesCacheList.Add(user.UserName);

            // Clean the old entries.
            while (GetAllDomainIdentitiesCacheList.Count > 20000)
            {
                // Names leave in insertion order: while the list holds more than 20,000 names, the
                // oldest is dropped from the list and its entry from the dictionary.
                string cleanUser = GetAllDomainIdentitiesCacheList[0];
                GetAllDomainIdentitiesCacheList.RemoveAt(0);
                GetAllDomainIdentitiesCache.Remove(cleanUser);
            }
            return guidsReturn;
        }
    }

    /// <summary>
    /// Always starts with user.Id. Only a name of the form DOMAIN\account triggers a lookup in that
    /// domain by SAM account name. Any exception, a missing principal or a non-user principal
    /// leaves just the local id, which is why callers treat length 1 as "no directory data".
    /// </summary>
    public static Guid[] GetAllDomainIdentitiesEx(MeshIdentityUser user)
    {
        List<Guid> guidsReturn = new List<Guid>();
        guidsReturn.Add(user.Id);

        try
        {
            string[] domainUser = user.UserName.Split(new char[] { '\\' });
            if (domainUser.Length == 2)
            {
                using (PrincipalContext pr = new PrincipalContext(GetUserAccountContextType(), domainUser[0]))
                {
                    Principal up = Principal.FindByIdentity(pr, IdentityType.SamAccountName, domainUser[1]);
                    // The exact type test accepts only UserPrincipal, so a group or computer with
                    // that account name adds nothing.
                    if ((up != null) && (up.GetType() == typeof(UserPrincipal)))
                    {
                        // Get the identity of the user
                        if (up.Guid != null) { guidsReturn.Add((Guid)up.Guid); }

                        // Get the identify of all groups.
                        foreach (Principal p in up.GetGroups()) { if (p.Guid != null) { guidsReturn.Add((Guid)p.Guid); } }

                        // Return the list of guids.
                        return guidsReturn.ToArray();
                    }
                }
            }
        }
        catch (Exception) { }
        return guidsReturn.ToArray();
    }

    // Returns a comma separated string with all the guids a user belongs to
    public static string GetAllDomainIdentitiesToStr(MeshIdentityUser user)
    {
        // Produces the same comma-joined text as the loops in the rights checks, such as "g1,g2",
        // but uses a new StringBuilder instead of a pooled one.
        Guid[] ids = GetAllDomainIdentities(user);
        StringBuilder sb = new StringBuilder();
        foreach (Guid i in ids) { if (sb.Length > 0) { sb.Append(","); } sb.Append(i.ToString()); }
        return sb.ToString();
    }
    #endregion
    #region Methods

    /// <summary>
    /// Loads every row from the reader into a new DataTable that the caller owns and should
    /// dispose. On failure the error is logged and the same exception is rethrown, so the method
    /// does not return null.
    /// </summary>
    public static DataTable ExecuteDataTableSql(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
    {
        DataTable dataTable = new DataTable();
        try
        {
            using (IDataReader rdr = DBCore.ExecuteReaderSql(storedProcedureName, commandTimeout, parameters))
            {
                dataTable.Load(rdr);
                rdr.Close();
            }
        }
        catch (Exception e)
        {
            MeshLogger.Log(MeshLogger.Message.DbError, string.Format("Error while setting user mesh rights. Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace));
            throw;
        }

        return dataTable;
    }

    /// <summary>
    /// Flattens every error of every field into one string, each followed by a space, so errors "A"
    /// and "B" give "A B ".
    /// </summary>
    public static string GetInvalidModelStateErrorMessage(System.Web.Http.ModelBinding.ModelStateDictionary modelState)
    {
        return modelState.Values
            .ToList()
            .SelectMany(state => state.Errors, (state, error) => error.ErrorMessage)
            .Aggregate("", (current, error) => current + error + " ");
    }
    #endregion
}
