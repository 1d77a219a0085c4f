/*
 * Serves endpoint data to the web API by reading stored procedures, the node manager, helper
 * lookups and an Entity Framework context, then shaping the results into endpoint, summary, count
 * and capability models. The AMT hardware and capability calls first run an access check through
 * the injected helper, and only on success ask the endpoint info manager for data. Detail lookups
 * pass each NodeInfoBlock through EnsureValidFwBuildNumber, which patches provisioning state and
 * firmware build number in place from the database, before those fields are read. Other members
 * stop an active USBr session, delete an endpoint, validate computer names and decode AMT
 * control-mode flags; only the injected dependencies are shared between calls.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using static MeshServersCommon.code.Globals;
using MeshWebCore.Identity;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.EntityData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Caching;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;
using AmtBootCapabilities = MeshWebCore.WebApi.Models.AmtBootCapabilities;
using NetworkInterface = MeshWebCore.WebApi.V12.Models.NetworkInterface;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Each method either reads or writes the database or a collaborator directly; no per-request
    /// data is held between calls.
    /// </summary>
    public class EndpointRepository : IEndpointRepository
    {
        private readonly IUsbrSessionWebApiRepository _usbrSessionWebApiRepo;
        private readonly IUsbrSessionRepository _usbrSessionRepo;
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointInfoManager _endpointInfoManager;
        /// <summary>
        /// Built once and passed, through AccessRightsExtension.ToInt, as the rights value for the
        /// access check before the hardware and capability lookups.
        /// </summary>
        private readonly AccessRights _accessRightsBasic = new AccessRights(false);

        /// <summary>
        /// The endpoint info manager is optional; when none is injected, one is created with every
        /// constructor argument null.
        /// </summary>
        public EndpointRepository(IUsbrSessionWebApiRepository usbrSessionWebApiRepo, IUsbrSessionRepository usbrSessionRepo, IAmtHelper amtHelper, IEndpointInfoManager endpointInfoManager = null)
        {
	        _usbrSessionWebApiRepo = usbrSessionWebApiRepo;
	        _usbrSessionRepo = usbrSessionRepo;
	        _amtHelper = amtHelper;
            // After this line the manager field is never null, so the hardware and capability
            // methods can call it without a check.
            _endpointInfoManager = endpointInfoManager ?? new EndpointInfoManager(null, null, null, null, null);
		}

        /// <summary>
        /// Reports whether the node has a connection to an endpoint server, as tracked by
        /// NodeManager.
        /// </summary>
        public bool IsServerConnected(byte[] nodeId)
        {
            return NodeManager.HasEndpointServerConnection(nodeId);
        }

        /// <summary>
        /// Decides CIRA availability by whether any AMT link row exists for the node, preferring a
        /// node ID carried in a transitive agent tag.
        /// </summary>
        public bool IsCiraEnabled(NodeInfoBlock ni)
        {
            // Stays null unless the agent tag carries a transitive ID, in which case that ID
            // replaces the node's own ID in the query below.
            byte[] transitiveNodeId = null;

            // If we are going through a redirect, we may want to use off the transitive nodeid
            if ((ni.AgentTag != null) && ni.AgentTag.StartsWith("*TRANSITIVE-") && (ni.AgentTag.Length >= 76))
            {
                // The additional bytes are used for future passthrough of the redirection target.
                transitiveNodeId = MeshUtils.HexToBytes(ni.AgentTag.Substring("*TRANSITIVE-".Length, 64));
            }

            // The result is true only if the stored procedure returns at least one row for the
            // chosen node ID.
            bool foundCiraLink = false;

            // The prefix "*TRANSITIVE-" is 12 characters, so a tag of at least 76 characters holds
            // 64 hex digits after it, which the block above turns into 32 bytes and which is
            // queried instead of ni.NodeID.
            using (var dt = WebTools.ExecuteDataTableSql("[dbo].[AmtLinks_SelectTopCertHash]", null, new List<SqlParameter>() {new SqlParameter("@NodeId", transitiveNodeId ?? ni.NodeID)}))
            {
                foundCiraLink = foundCiraLink || (dt.Rows.Count > 0);
            }

            return foundCiraLink;
        }

        /// <summary>
        /// Loads the node's basic row and unserializes both the endpoint group policy blob and the
        /// node blob; it returns the node block only when both are present and parse.
        /// </summary>
        public async Task<NodeInfoBlock> GetNodeInformation(byte[] endpointIdBytes)
        {
            Cache cache = null;
            PolicyInfoBlock endpointGroupPolicyInfo = null;
            NodeInfoBlock endpointInfo = null;
            int meshIdentity = 0;
            int sni = 0;
            int meshSerial = 0;
            byte[] bmi = null;
            byte[] bni = null;
            
            string NodeIdHex = MeshUtils.BytesToHex(endpointIdBytes);
            // The node ID is passed as raw bytes to the stored procedure; the hex form above is
            // only used to build keys.
            using (var dt = await MeshDatabase.ExecuteDataTableSqlAsync("[dbo].[Node_SelectBasicInformation]", null, new List<SqlParameter>() {new SqlParameter("@NodeId", endpointIdBytes)}))
            {
                // An unknown node, or a failed query returning null, gives null rather than
                // throwing.
                if (dt == null || dt.Rows.Count == 0)
                {
                    return null;
                }
                if (cache != null)
                {
                    meshIdentity = (int)dt.Rows[0]["MeshIdentity"];
                    meshSerial = (int)dt.Rows[0]["MeshSerial"];
                    sni = (int)dt.Rows[0]["NodeSerial"];
                    endpointGroupPolicyInfo = (PolicyInfoBlock)cache[NodeIdHex + "-p-" + meshIdentity.ToString()];
                    endpointInfo = (NodeInfoBlock)cache[NodeIdHex + "-n-" + sni.ToString()];
                }

                // A missing policy block, or one whose Serial is lower than the row's MeshSerial,
                // is discarded so that MeshData is read afresh from the row.
                if (endpointGroupPolicyInfo == null || (endpointGroupPolicyInfo != null && (endpointGroupPolicyInfo.Serial < meshSerial)))
                {
                    endpointGroupPolicyInfo = null;
                    // A database-null MeshData leaves bmi null, so no policy block is built and
                    // the method ends up returning null.
                    bmi = dt.Rows[0].IsNull("MeshData") ? null : (byte[])dt.Rows[0]["MeshData"];
                }

                // NodeData is read the same way, and a database null here also leads to a null
                // result.
                if (endpointInfo == null) { bni = dt.Rows[0].IsNull("NodeData") ? null : (byte[])dt.Rows[0]["NodeData"]; }

                if (endpointGroupPolicyInfo == null && bmi != null)
                {
                    // If unserialization yields null, the policy block stays null and the final
                    // check returns null.
                    endpointGroupPolicyInfo = PolicyInfoBlock.Unserialize(bmi);
                    if (endpointGroupPolicyInfo != null && cache != null) { cache.Add(NodeIdHex + "-p-" + meshIdentity.ToString(), endpointGroupPolicyInfo, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Low, null); }
                }
                if (endpointInfo == null && bni != null)
                {
                    endpointInfo = NodeInfoBlock.Unserialize(bni);
                    if (endpointInfo != null && cache != null) { cache.Add(NodeIdHex + "-n-" + sni.ToString(), endpointInfo, null, Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration, CacheItemPriority.Low, null); }
                }
            }
            
            // Return the results
            if (endpointGroupPolicyInfo != null && endpointInfo != null) { return endpointInfo; }
            // The policy block is never returned; it only has to exist for the node block to be
            // handed back.
            return null;
        }

        /// <summary>
        /// Checks if the endpoint can be routed. An endpoint is routable if:
        ///   - it is a CIRA connected endpoint. ( or )
        ///   - it is a LMS access endpoint and has atleast 1 neighbor
        /// So even if a CIRA connected endpoint has a neighbor (LMS access device), it returns true
        /// </summary>
        /// <param name="endpointIdBytes">endpoint to check if it is routable</param>
        /// <returns>true if the endpoint if routable. Else, false.</returns>
        public async Task<bool> CheckIfEndpointIsRoutableAsync(byte[] endpointIdBytes)
        {
            //Check if CIRA is connected and return true
            bool isCiraConnected = MeshDatabase.IsCiraConnected(endpointIdBytes);

            // Check if it has neighbors and return true
            int neighbors = await MeshDatabase.GetNeighborsCount(endpointIdBytes);
            //If neightbors == 0 or -1, they are not neighbors
            if (!isCiraConnected && neighbors <= 0)
            {
                // A device with no CIRA link and a neighbor count of 0, or -1, is reported
                // unroutable; the neighbor count is fetched even when CIRA is already connected.
                return false;    
            }
            //If either CIRA connected or neighbors is present, the endpoint is routable
            return true;
        }

        /// <summary>
        /// Get agent, iAmt, and BIOS version information about an endpoint
        /// </summary>
        /// <param name="endpointId">composite identity, e.g. "6509b72192aec0eda07adb26,6509b72192aec0eda07adb26" (i.e. endpointId, groupdId)</param>
        /// <param name="callerInfo">userId, userName</param>
        /// <returns>OpStatus (used in API Controller to determine response) which contains EndpointAmtHardwareInfo</returns>
        public async Task<Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>> GetEndpointAmtHardwareInfoAsync(string endpointId, CallerUserInfo callerInfo)
        {
            // The caller must pass the user and endpoint access check first; any status other than
            // Success is returned with a default hardware-info value.
            EndpointOpStatus opStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, AccessRightsExtension.ToInt(_accessRightsBasic)).ConfigureAwait(false);
            // On success the tuple from the endpoint info manager is returned as is, so its own
            // status can still differ from Success.
            return opStatus != EndpointOpStatus.Success
                ? new Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>(opStatus, default(EndpointAmtHardwareInfo))
                : _endpointInfoManager.GetHardwareInfo(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        /// Get device's Boot/Power capabilities & Management Interface data
        /// </summary>
        /// <param name="endpointId">composite identity, e.g. "6509b72192aec0eda07adb26,6509b72192aec0eda07adb26" (i.e. endpointId, groupId)</param>
        /// <param name="callerInfo">userId, userName</param>
        /// <returns>OpStatus (used in API Controller to determine response) which contains EndpointAmtBootCapabilities</returns>
        public async Task<Tuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse, bool>> GetEndpointAmtPlatformCapabilitiesAsync(string endpointId, CallerUserInfo callerInfo)
        {
            // Runs the same access check as the hardware-info lookup before any capability data is
            // requested.
            var opStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, AccessRightsExtension.ToInt(_accessRightsBasic)).ConfigureAwait(false);
            // A failed check returns its status, a default response and false for the web UI flag.
            if (opStatus != EndpointOpStatus.Success) return new Tuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse, bool>(opStatus, default(EndpointAmtBootCapabilitiesResponse), false);
            // The manager's status is passed through unchanged, and the response below is built
            // from whatever capabilities it returned, whether or not that status is Success.
            var (endpointOpStatus, endpointAmtBootCapabilities) = _endpointInfoManager.GetPlatformCapabilities(callerInfo.userId, callerInfo.userName, endpointId);

            // Convert the BootCapabilities struct to a serializable response object
            var response = new EndpointAmtBootCapabilitiesResponse
            {
                AmtBootCapabilities = new AmtBootCapabilities
                {
                    OneClickRecovery = endpointAmtBootCapabilities.AmtBootCapabilities.OneClickRecovery,
                    PlatformErase = new PlatformEraseCapabilities
                    {
                        BiosReloadConfig = endpointAmtBootCapabilities.AmtBootCapabilities.PlatformErase.BiosReloadConfig,
                        ClearBiosNvmVars = endpointAmtBootCapabilities.AmtBootCapabilities.PlatformErase.ClearBiosNvmVars,
                        CsmeUnconfigure = endpointAmtBootCapabilities.AmtBootCapabilities.PlatformErase.CsmeUnconfigure,
                        PlatformEraseSupported = endpointAmtBootCapabilities.AmtBootCapabilities.PlatformErase.PlatformEraseSupported,
                        SsdErase = endpointAmtBootCapabilities.AmtBootCapabilities.PlatformErase.SsdErase,
                        TpmClear = endpointAmtBootCapabilities.AmtBootCapabilities.PlatformErase.TpmClear
                    },
                    SecureErase = endpointAmtBootCapabilities.AmtBootCapabilities.SecureErase
                }
            };
            // The third tuple item carries whether the AMT web UI is enabled, taken from the
            // management interfaces part of the capabilities.
            return new Tuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse, bool>(endpointOpStatus, response, endpointAmtBootCapabilities.AmtManagementInterfaces.AmtWebUiEnabled);
        }

        /// <summary>
        /// Returns true when the name breaks a rule; a null name counts as valid and returns false.
        /// </summary>
        public bool IsComputerNameInvalid(string computername, bool fullComputerName)
        {
            //Do some validation first: https://msdn.microsoft.com/en-us/library/windows/desktop/ms724224(v=vs.85).aspx
            if (computername != null)
            {
                // The full-name rules add a 2-character minimum and forbid a leading dot, so "a"
                // or ".host" are rejected only in that mode.
                if (fullComputerName)
                {
                    if (computername.Length < 2) { return true; }
                    if (computername.StartsWith(".")) { return true; }
                }
                // The 64-character limit is checked before trimming, so 65 characters made up of a
                // name and trailing spaces are still rejected.
                if (computername.Length > 64) { return true; }
                computername = computername.Trim();
                // Any one of these characters makes the name invalid; for example "pc:1" fails on
                // the colon and "pc-1" passes.
                string badchars = "\\|/:*?\"<>";
                for (var i = 0; i < badchars.Length; i++)
                {
                    char c = badchars[i];
                    if (computername.Contains(c)) { return true; }
                }
            }

            // Reached for null names and for names that pass every check.
            return false;
        }

        /// <summary>
        /// Builds a full Endpoint from node information, power state and brand, adding ME details
        /// when present and a neighbor count; returns null when the node cannot be loaded.
        /// </summary>
        public async Task<Endpoint> GetEndpointByIdAsync(byte[] endpointIdBytes)
        {
            PolicyInfoBlock endpointGroup;
            NodeInfoBlock ni;
            string nodeName;
            int powerState;
            DateTime powerStateUpdate;
            int platformType;
            BrandIdentity brand;

            // Both a failed lookup and a missing node block give null, so callers cannot tell
            // these two cases apart.
            if ((!WebTools.GetNodeInformationAndPower(endpointIdBytes, out nodeName, out endpointGroup, out ni, out powerState, out powerStateUpdate, out platformType, out brand)) || (ni == null))
            {
                return null;
            }

            // Connection state is a live query for an endpoint server connection, while the other
            // fields come from the loaded node block and the group policy.
            Endpoint endpoint = new Endpoint()
            {
                AgentLocalAdminMode = ni.LocalAdminMode,
                AgentVersion = ni.ComputerInfo.AgentVersionString,
                AgentType = ni.ComputerInfo.AgentTypeString,
                ComputerName = nodeName,
                Fqdn = ni.ComputerInfo.Fqdn,
                IsConnected = IsServerConnected(endpointIdBytes),
                EndpointId = ni.NodeIdHex,
                OperatingSystem = WebTools.GetNiceOsStringLong(ni),
                PlatformType = (short)platformType,
                EndpointGroupId = endpointGroup.PolicyIdHex,
                EndpointGroupName = endpointGroup.Name,
                PowerState = powerState,
                PowerStateUpdate = powerStateUpdate,
                Brand = brand,
                NetworkInterfaces = ni
                                        .LocalInterfaces
                                        .ToList()
                                        .Select(x => new NetworkInterface
                                        {
                                            DnsSuffix = string.IsNullOrWhiteSpace(x.Fqdn) ? null : x.Fqdn,
                                            Gateway = x.Gateway.ToString(),
                                            IPv4Address = x.Address.ToString() != "0.0.0.0" ? x.Address.ToString() : null,
                                            IPv6Address = x.Address6.ToString() != "::" ? x.Address6.ToString() : null,
                                            Mac = MeshUtils.BytesToHex(x.Mac),
                                            GatewayMac = MeshUtils.BytesToHex(x.GatewayMac),
                                            Subnet = x.Subnet.ToString() != "0.0.0.0" ? x.Subnet.ToString() : null
                                        }).ToList()
            };

            // The MEInfo section, and with it IsCiraConnected, is filled only for nodes that
            // report ME information; otherwise both keep their default values.
            if (ni.MeInfo != null)
            {
                // Must run before the object below is built, so that FwBuildNumber and
                // ProvisioningState reflect the database when the stored block has 0 or an older
                // state.
                EnsureValidFwBuildNumber(ref ni);

                // MEVersion joins the version string and build number, so "12.0.45" with build
                // 1234 becomes "12.0.45.1234"; HardwareManagementCompatibility depends on the
                // AgentVersion set above.
                var meInfo = new MEInfo
                {
                    CiraEnabled     = IsCiraEnabled(ni),
                    IsEHBC          = ni.MeInfo.IsEhbc(),
                    MEFWBuildNumber = (int)ni.MeInfo.FwBuildNumber,
                    AmtProvisioningMode  = ni.MeInfo.ProvisioningMode,
                    AmtProvisioningState = ni.MeInfo.ProvisioningState,
                    AmtControlMode       = GetAmtControlModeFromFlags(ni.MeInfo.Flags),
                    VersionString   = ni.MeInfo.VersionString,
                    IsAmtEnabled    = ni.MeInfo.IsAmtEnabled(),
                    MEVersion       = ni.MeInfo.VersionString + "." + ni.MeInfo.FwBuildNumber,
                    IsAmtVersionValid = ni.IsIntelFwValid(),
                    Version = ni.MeInfo.Version,
                    HardwareManagementCompatibility = GetHardwareManagementCompatibility(endpoint.AgentVersion, ni.MeInfo.Sku)
                };
                endpoint.MEInfo  = meInfo;
                // CIRA connection is queried separately from CiraEnabled, which only checks that
                // an AMT link row exists.
                endpoint.IsCiraConnected = MeshDatabase.IsCiraConnected(endpointIdBytes);
            }

            // The neighbor count is fetched for every endpoint, with or without ME information.
            endpoint.NeighborsCount = await MeshDatabase.GetNeighborsCount(endpointIdBytes);
            return endpoint;
        }

        /// <summary>
        /// Determines which HwMullins values the platform can support by comparing the agent version with features
        /// </summary>
        /// <param name="agentVersion">platform agent version</param>
        /// <param name="hwSku">HardwareManagement value reported by platform</param>
        /// <returns>HwSku enum value</returns>
        private HwSku GetHardwareManagementCompatibility(string agentVersion, HwSku hwSku)
        {
            // The first character is dropped before parsing, so "v0.4.90" is parsed as 0.4.90;
            // Version.Parse throws if what remains is not a version.
            agentVersion = agentVersion.Substring(1);
            var featureAgentVersion = Version.Parse("0.4.89");
            // Agents at 0.4.89 or lower get None whatever the platform reports; for example 0.4.89
            // gives None and 0.4.90 passes hwSku through.
            if (Version.Parse(agentVersion).CompareTo(featureAgentVersion) <= 0) return HwSku.None;
            return hwSku;
        }

        /// <summary>
        /// Maps node rows for the given domain entities to summaries, optionally keeping only one
        /// endpoint group.
        /// </summary>
        public async Task<List<EndpointSummary>> GetEndpointSummariesAsync(string domainEntities, string endpointGroupId)
        {
            IEnumerable<NodeDTO> endpointSummaries = await GetNodeDTOsAsync(domainEntities);
            // The filter matches the group ID string exactly; a null group ID keeps every node.
            if (endpointGroupId != null) { endpointSummaries = endpointSummaries.Where(x => x.MeshID == endpointGroupId); }
            var endpointSummariesList = new List<EndpointSummary>();
            foreach (var endpointSummary in endpointSummaries)
            {
                // A row that fails to map is logged and skipped, so one bad node does not fail the
                // whole list.
                try
                {
                    // A connection state above 0 counts as connected, and any AMT link marks the
                    // summary CIRA connected; blank names and versions become null, others are
                    // trimmed.
                    var endpoint = new EndpointSummary()
                    {
                        AgentIdentifier = endpointSummary.AgentIdentifier,
                        AgentVersion = endpointSummary.AgentVersion,
                        ComputerName = string.IsNullOrWhiteSpace(endpointSummary.ComputerName) ? null : endpointSummary.ComputerName.Trim(),
                        Fqdn = endpointSummary.Fqdn,
                        IsConnected = (endpointSummary.ConnectionState > 0),
                        EndpointId = endpointSummary.NodeID,
                        LastUpdate = endpointSummary.LastUpdate,
                        MEFWBuildNumber = endpointSummary.MEFWBuildNumber,
                        MEVersion = string.IsNullOrWhiteSpace(endpointSummary.MEVersion) ? null : endpointSummary.MEVersion.Trim(),
                        NodeIdentity = endpointSummary.NodeIdentity,
                        PlatformType = endpointSummary.PlatformType,
                        EndpointGroupId = endpointSummary.MeshID,
                        EndpointGroupName = endpointSummary.Name,
                        PowerState = endpointSummary.PowerState,
                        PowerStateUpdate = endpointSummary.PowerStateUpdate,
                        IsAmtVersionValid = IsAmtVersionValid(endpointSummary.MEVersion, endpointSummary.MEFWBuildNumber),
                        AmtProvisioningMode = endpointSummary.ProvisioningMode != null ? (IntelAmtProvisioningMode?) (int) endpointSummary.ProvisioningMode : null,
                        AmtProvisioningState = endpointSummary.ProvisioningState != null ? (IntelAmtProvisioningState?) (int) endpointSummary.ProvisioningState : null,
                        IsCiraConnected = endpointSummary.AmtLinksCount > 0,
                        Brand = endpointSummary.Brand
                    };

                    // Control mode is decoded only when an ME version is present, so summaries
                    // without one keep the default value.
                    if (!string.IsNullOrWhiteSpace(endpoint.MEVersion)) { endpoint.AmtControlMode = GetAmtControlModeFromFlags(endpointSummary.AmtControlMode); }

                    endpointSummariesList.Add(endpoint);
                }
                catch (Exception ex)
                {
                    // Only the node ID and the exception message are logged, and the loop goes on
                    // with the next row.
                    MeshServersCommon.MeshLogger.Log(MeshServersCommon.MeshLogger.Message.Exception, "Unexpected exception, Endpoint skipped -EndpointID: " + endpointSummary.NodeID + " -Message: " + ex.Message);
                }
            }
            return endpointSummariesList;
        }

        /// <summary>
        /// Converts the node manager's rows into NodeDTO objects by direct casts, so each column's
        /// stored type must match its cast.
        /// </summary>
        public async Task<IEnumerable<NodeDTO>> GetNodeDTOsAsync(string domainEntities)
        {
            var schemaVer = WebApiGlobalConfiguration.Singleton.SchemaVersion;
            var nodes = await NodeManager.GetNodesWithConnectionAsync(domainEntities);
            
            var nodeDTOs = new List<NodeDTO>();
            // The node manager's order is kept, and each row produces one DTO.
            nodes.ForEach(x =>
            {
                nodeDTOs.Add(new NodeDTO()
                {
                    NodeID          = (string)x["NodeID"],
                    AgentIdentifier = (int?)x["AgentIdentifier"],
                    AgentVersion    = (int?)x["AgentVersion"],
                    ComputerName    = (string)x["ComputerName"],
                    ConnectionState = (int)x["ConnectionState"],
                    MEFWBuildNumber = (int?)x["MEFWBuildNumber"],
                    MEVersion        = (string)x["MEVersion"],
                    NodeIdentity     = (int)x["NodeIdentity"],
                    PowerState       = (int)x["PowerState"],
                    PowerStateUpdate = (DateTime)x["PowerStateUpdate"],
                    LastUpdate       = (DateTime)x["LastUpdate"],
                    MeshID           = (string)x["MeshID"],
                    Name             = (string)x["Name"],
                    PlatformType     = (short?)x["PlatformType"],
                    ProvisioningMode = (short?)x["ProvisioningMode"],
                    ProvisioningState= (short?)x["ProvisioningState"],
                    AmtLinksCount    = (int)x["AmtLinksCount"],
                    AmtControlMode   = (uint?)x["AmtControlMode"],
                    Fqdn             = (string)x["Fqdn"],
                    Brand            = (BrandIdentity)((int)x["Brand"])
                });
            });
            return nodeDTOs;
        }

        /// <summary>
        /// Sends a stop signal for the first USBr session on the endpoint that is Initialized or
        /// Connected; if there is none, nothing is sent.
        /// </summary>
        public async Task StopActiveUsbrSession(byte[] endpointIdBytes, Guid userId)
        {
            // Stop the active USBr session for the endpoint
            // Find Active USBrSession
            var usbrSessionList = await _usbrSessionRepo.GetUsbrSessionByEndpointId(endpointIdBytes);

            // Get the active USBr Session for same agentEndpoint
            var usbrSession = usbrSessionList.Find(session => (session.SessionState == UsbrSessionState.Initialized ||
                                                               session.SessionState == UsbrSessionState.Connected)
            );

            // if there is a session in inprogress/active, then stop it.
            if (usbrSession != null)
            {
                // Only one session is stopped per call, even if several sessions match, and the
                // given user ID is sent with the request.
                _usbrSessionWebApiRepo.SendUsbrStopSessionSignal(new MeshServersCommon.code.BlastMessage.UsbrStopData()
                {
                    UsbrSessionId = usbrSession.UsbrSessionId,
                    UserId = userId
                });
            }
        }

        /// <summary>
        /// Removes the node's information through a single stored procedure call, with the byte
        /// array boxed as the parameter value.
        /// </summary>
        public void DeleteEndpoint(byte[] endpointIdBytes)
        {
            MeshDatabase.ExecuteNonQuerySql("[dbo].[Node_DeleteInformationFromSystem]", null, new List<SqlParameter>() { new SqlParameter("@EndpointId", (object)endpointIdBytes) });
        }

        /// <summary>
        /// Returns null when either input is missing, so callers can tell "unknown" apart from
        /// invalid.
        /// </summary>
        public bool? IsAmtVersionValid(string meVersion, int? meFWBuildNumber)
        {
            if (string.IsNullOrWhiteSpace(meVersion) || meFWBuildNumber == null) return null;                       
            // The nullable build number is known non-null here, because of the check above.
            return MeshUtils.CheckIntelFWValid(meVersion, (Int32)meFWBuildNumber);
        }

        /// <summary>
        /// Patches the node block in place from the IntelAmt row: provisioning state is always
        /// overwritten when the row has it, while the build number is only replaced when the stored
        /// one is 0.
        /// </summary>
        public void EnsureValidFwBuildNumber(ref NodeInfoBlock ni)
        {
            if (ni.MeInfo != null)
            {
                using (var dt = WebTools.ExecuteDataTableSql("[dbo].[IntelAmt_SelectMore]", null, new List<SqlParameter>() { new SqlParameter("@NodeId", ni.NodeID) }))
                {                    
                    // Only a single matching row is used; zero rows or several rows leave the
                    // block unchanged.
                    if ((dt.Rows != null) && (dt.Rows.Count == 1))
                    {
                        DataRow row = dt.Rows[0];
                        // The column check and DBNull check let the procedure omit or null this
                        // field without throwing.
                        if ((row.Table.Columns.Contains("ProvisioningState")) && (row["ProvisioningState"] != DBNull.Value))
                        {
                            IntelAmtProvisioningState pm = (IntelAmtProvisioningState)(short)row["ProvisioningState"];
                            ni.MeInfo.ProvisioningState = pm;
                        }

                        // Ensure the valid fw build number
                        // it could happen that the fw build number in the meinfo is not accurate as it was received only at startup (legacy)
                        // enforce the value from the db if the build number in the node information is incorrect
                        if ((ni.MeInfo.FwBuildNumber == 0) && row.Table.Columns.Contains("FwBuildNumber") && row["FwBuildNumber"] != DBNull.Value)
                        {
                            int buildNum = (int)row["FwBuildNumber"];
                            // A database value of 0 is ignored, so the field is never overwritten
                            // with another 0.
                            if (buildNum != 0)
                            {
                                ni.MeInfo.FwBuildNumber = (uint)buildNum;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Delegates the USBr-over-CIRA firmware check for the given ME version string to
        /// MeshUtils.
        /// </summary>
        public bool IsValidFirmwareForUsbrWithCira(string meVersion)
        {
            return MeshUtils.TryIsIntelFirmwareValidForUsbrCira(meVersion);
        }

        /// <summary>
        /// Loads node and policy blocks, then fixes the build number and provisioning state from
        /// the database before the block is handed back.
        /// </summary>
        public bool GetNodeInformationWrapper(byte[] endpointIdBytes, out PolicyInfoBlock mi, out NodeInfoBlock ni)
        {
            var status = WebTools.GetNodeInformation(endpointIdBytes, out mi, out ni);

            // A missing node block gives false whatever the lookup status was, and the fix-up is
            // skipped.
            if (ni == null) return false;

            // Ensure the valid fw build number
            // it could happen that the fw build number in the meinfo is not accurate as it was received only at startup (legacy)
            // enforce the value from the db if the build number in the node information is incorrect
            EnsureValidFwBuildNumber(ref ni);
            // The status comes from the lookup itself; the fix-up does not change it.
            return status;
        }

        /// <summary>
        /// Passes the whole list to WebTools and returns its names unchanged.
        /// </summary>
        public IEnumerable<string> GetNodeNameWrapper(List<byte[]> endpointIdBytesList)
        {
            return WebTools.GetNodeNames(endpointIdBytesList);
        }

        /// <summary>
        /// Checks for a node row with this ID through a fresh Entity Framework context, which is
        /// disposed before returning.
        /// </summary>
        public async Task<bool> Exists(byte[] endpointId)
        {
            bool exists = false;
            using (EmaEntityDataModel dbcontext = new EmaEntityDataModel())
            {
                exists = await dbcontext.Nodes.AnyAsync(n => n.NodeID == endpointId);
            }
            return exists;
        }

        /// <summary>
        /// Joins the user's domain identities into one comma-separated string, for example
        /// "3,7,12"; a user with none gives an empty string.
        /// </summary>
        public string GetAllDomainIdentitiesToStr(string username)
        {
            var allUserDomainIdentities = WebTools.GetAllDomainIdentities(IdentityWebTools.GetUser(username));
            var sb = new StringBuilder();
            foreach (var domainId in allUserDomainIdentities)
            {
                // A comma is added before each item except the first, so the result has no leading
                // or trailing comma.
                if (sb.Length > 0) { sb.Append(","); }
                sb.Append(domainId.ToString());
            }

            return sb.ToString();
        }

        public IntelAmtControlMode GetAmtControlModeFromFlags(uint? flags)
        {
            // A null flags value is treated as 0 and so also gives Notprovisioned.
            var amtControlMode = IntelAmtControlMode.Notprovisioned;
            // Bit 0x02 is tested before bit 0x04, so client control wins when both are set. For
            // example, flags 0x06 gives Client, 0x04 gives Admin, and 0 stays
            // Notprovisioned.
            if ((flags.GetValueOrDefault() & 0x02) != 0)
            {
                amtControlMode = IntelAmtControlMode.Client;
            }
            else if ((flags.GetValueOrDefault() & 0x4) != 0)
            {
                amtControlMode = IntelAmtControlMode.Admin;
            }

            return amtControlMode;
        }

        /// <summary>
        /// Reads total and provisioned endpoint counts for the given domain entities from the node
        /// manager.
        /// </summary>
        public async Task<EndpointSummaryCount> GetEndpointSummaryCountsAsync(string domainEntities)
        {
            Dictionary<string, int> endpointSummaryCounts = await NodeManager.GetEndpointCountsAsync(domainEntities);

            bool endpointsCountParsed = endpointSummaryCounts.TryGetValue("EndpointsCount", out var endpointsCount);
            bool provisionedEndpointsCountParsed = endpointSummaryCounts.TryGetValue("ProvisionedEndpointsCount", out var provisionedEndpointsCount);
            // Both keys must be present; if either is missing an exception is thrown instead of
            // returning a partial count.
            if (!endpointsCountParsed || !provisionedEndpointsCountParsed)
            {
                throw new Exception("Could not parse endpoint count values");
            }

            return new EndpointSummaryCount()
            {
                EndpointsCount = endpointsCount,
                ProvisionedEndpointsCount = provisionedEndpointsCount
            };
        }
    }
}
