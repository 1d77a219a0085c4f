/*
 * Reads endpoint (node) records and shapes them into the Web API's Endpoint, EndpointSummary and
 * count models, using stored procedures, NodeManager, WebTools and an Entity Framework context.
 * AMT hardware and platform-capability requests first pass a user and endpoint access check
 * through IAmtHelper and are then handed to IEndpointInfoManager. Before firmware data is
 * reported, EnsureValidFwBuildNumber overwrites the provisioning state and fills a missing
 * firmware build number on the NodeInfoBlock from the IntelAmt table. Other members answer
 * connectivity questions, validate computer names, stop an active USB redirection session and
 * delete an endpoint.
 */
using TaldaVel.MeshAgent;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models.EntityData;
using MeshServersCommon;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using static MeshServersCommon.code.Globals;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MeshInterface;
using MeshWebCore.WebApi.Models;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// Holds no per-call state: every field is readonly and set in the constructor, so methods can
    /// be called in any order on one instance.
    /// </summary>
    public class EndpointRepository : IEndpointRepository
    {
        private readonly IUsbrSessionWebApiRepository _usbrSessionWebApiRepo;
        private readonly IUsbrSessionRepository _usbrSessionRepo;
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointInfoManager _endpointInfoManager;

        /// <summary>
        /// Built once and passed as an integer to every access check in this class as the rights
        /// the caller must hold.
        /// </summary>
        readonly AccessRights _accessRightsBasic = new AccessRights(false);

        /// <summary>
        /// The endpoint info manager is optional; when it is omitted, one is constructed with five
        /// null arguments.
        /// </summary>
        public EndpointRepository(
            IUsbrSessionWebApiRepository usbrSessionWebApiRepo,
            IUsbrSessionRepository usbrSessionRepo,
            IAmtHelper amtHelper,
            IEndpointInfoManager endpointInfoManager = null)
        {
            this._usbrSessionWebApiRepo = usbrSessionWebApiRepo;
            this._usbrSessionRepo = usbrSessionRepo;
            this._amtHelper = amtHelper;
            this._endpointInfoManager = endpointInfoManager
                                        ?? new EndpointInfoManager(null, null, null, null, null);
        }

        /// <summary>
        /// True when NodeManager reports a server connection for this node ID; used for
        /// Endpoint.IsConnected.
        /// </summary>
        public bool IsServerConnected(byte[] nodeId) => NodeManager.HasEndpointServerConnection(nodeId);

        /// <summary>
        /// Returns true when the AmtLinks certificate-hash procedure returns at least one row for
        /// the node; no other condition is tested.
        /// </summary>
        public bool IsCiraEnabled(NodeInfoBlock ni)
        {
            //The endpoint can be a subnode or main node in UI
            byte[] nodeIdToCheck = null;
            // "*TRANSITIVE-" is 12 characters, followed by 64 hex characters that decode to a
            // 32-byte node ID, so a usable tag is at least 12 + 64 = 76 characters long. Shorter
            // or differently prefixed tags fall back to the node's own ID.
            if (ni.AgentTag != null && ni.AgentTag.StartsWith("*TRANSITIVE-") && ni.AgentTag.Length >= 76)
            {
                //If the agent tag contains the main node ID, we use that ID instead to verify
                nodeIdToCheck = MeshUtils.HexToBytes(ni.AgentTag.Substring(12, 64));
            }

            bool isCiraEnabled = false;
            using (var dtable = WebTools.ExecuteDataTableSql("[dbo].[AmtLinks_SelectTopCertHash]"
                , null
                , new List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@NodeId", nodeIdToCheck ?? ni.NodeID)
                })) isCiraEnabled |= dtable.Rows.Count != 0;
            return isCiraEnabled;
        }

        /// <summary>
        /// Loads the node's basic row and deserializes its MeshData column into a PolicyInfoBlock
        /// and its NodeData column into a NodeInfoBlock. The node block is returned only when both
        /// deserialize; the policy block is only used for that check.
        /// </summary>
        public async Task<NodeInfoBlock> GetNodeInformation(byte[] endpointIdBytes)
        {
            System.Web.Caching.Cache cache = null;

            PolicyInfoBlock endpointGroupPolicyInfo = null;
            NodeInfoBlock endpointInfo = null;
            int mi = 0, sni = 0, m_s = 0;

            byte[] bmi = null, bni = null;
            var NodeIdHex = MeshUtils.BytesToHex(endpointIdBytes);

            using (var dt = await MeshDatabase.ExecuteDataTableSqlAsync("[dbo].[Node_SelectBasicInformation]"
                , null
                , new List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@NodeId", endpointIdBytes)
                }))
            {
                // An unknown node ID gives null rather than an exception.
                if (dt == null || dt.Rows.Count == 0)
                    return null;

                if (cache != null)
                {
                    mi = (int)dt.Rows[0]["MeshIdentity"];
                    m_s = (int)dt.Rows[0]["MeshSerial"];
                    sni = (int)dt.Rows[0]["NodeSerial"];

                    endpointGroupPolicyInfo = (PolicyInfoBlock)cache[NodeIdHex + "-p-" + mi];
                    endpointInfo = (NodeInfoBlock)cache[NodeIdHex + "-n-" + sni];
                }

                // No group policy info object provided by cache or the one provided is outdated
                if (endpointGroupPolicyInfo == null || (endpointGroupPolicyInfo != null && endpointGroupPolicyInfo.Serial < m_s))
                {
                    endpointGroupPolicyInfo = null;
                    // A NULL MeshData column leaves bmi null, so no policy is built and the method
                    // returns null even when NodeData is present.
                    bmi = dt.Rows[0].IsNull("MeshData") ? null : (byte[])dt.Rows[0]["MeshData"];
                }

                if (endpointInfo == null)
                {
                    bni = dt.Rows[0].IsNull("NodeData") ? null : (byte[])dt.Rows[0]["NodeData"];
                }

                if (endpointGroupPolicyInfo == null && bmi != null)
                {
                    // Unserialize can return null here, and the null checks that follow treat that
                    // as missing data.
                    endpointGroupPolicyInfo = PolicyInfoBlock.Unserialize(bmi);

                    if (endpointGroupPolicyInfo != null && cache != null)
                        cache.Add(NodeIdHex + "-p-" + mi, endpointGroupPolicyInfo, null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Low, null);
                }

                if (endpointInfo == null && bni != null)
                {
                    endpointInfo = NodeInfoBlock.Unserialize(bni);

                    if (endpointInfo != null && cache != null)
                        cache.Add(NodeIdHex + "-n-" + sni, endpointInfo, null, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Low, null);
                }
            }

            // Both blocks must exist; for example, a node whose NodeData deserializes but whose
            // MeshData is NULL returns null.
            return endpointGroupPolicyInfo != null && endpointInfo != null ? endpointInfo : null;
        }

        /// <summary>
        /// Both database queries always run. The endpoint counts as reachable when it has a CIRA
        /// connection or at least one neighbor; it is unreachable only when neither holds.
        /// </summary>
        public async Task<bool> CheckIfEndpointIsRoutableAsync(byte[] endpointIdBytes)
        {
            var isCiraConnected = MeshDatabase.IsCiraConnected(endpointIdBytes);
            var neighborsCount = await MeshDatabase.GetNeighborsCount(endpointIdBytes);

            // Verify if the endpoint can be reached
            if (!isCiraConnected && neighborsCount <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The access check runs first. On failure its status is returned with null info; on
        /// success the manager's tuple is returned unchanged, including its own status.
        /// </summary>
        public async Task<Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>> GetEndpointAmtHardwareInfoAsync(string endpointId, CallerUserInfo callerInfo)
        {
            var otherChecksStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsBasic.ToInt()).ConfigureAwait(false);
            if (otherChecksStatus != EndpointOpStatus.Success) return new Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>(otherChecksStatus, null);

            return _endpointInfoManager.GetHardwareInfo(callerInfo.userId, callerInfo.userName, endpointId);
        }

        /// <summary>
        /// After the same access check, builds a fresh response from the manager's capabilities.
        /// The third tuple item carries the manager's AmtWebUiEnabled flag.
        /// </summary>
        public async Task<Tuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse, bool>> GetEndpointAmtPlatformCapabilitiesAsync(string endpointId, CallerUserInfo callerInfo)
        {
            var otherChecksStatus = await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsBasic.ToInt()).ConfigureAwait(false);
            if (otherChecksStatus != EndpointOpStatus.Success) return new Tuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse, bool>(otherChecksStatus, null, false);

            var status = _endpointInfoManager.GetPlatformCapabilities(callerInfo.userId, callerInfo.userName, endpointId);

            var endpointOpStatus = status.Item1;
            var supportedCapabilities = status.Item2;

            var response = new EndpointAmtBootCapabilitiesResponse
            {
                AmtBootCapabilities = new AmtBootCapabilities
                {
                    OneClickRecovery = supportedCapabilities.AmtBootCapabilities.OneClickRecovery,
                    PlatformErase = new PlatformEraseCapabilities
                    {
                        BiosReloadConfig = supportedCapabilities.AmtBootCapabilities.PlatformErase.BiosReloadConfig,
                        ClearBiosNvmVars = supportedCapabilities.AmtBootCapabilities.PlatformErase.ClearBiosNvmVars,
                        OemCustom = false,
                        CsmeUnconfigure = supportedCapabilities.AmtBootCapabilities.PlatformErase.CsmeUnconfigure,
                        PlatformEraseSupported = supportedCapabilities.AmtBootCapabilities.PlatformErase.PlatformEraseSupported,
                        PyriteRevert = false,
                        SsdErase = supportedCapabilities.AmtBootCapabilities.PlatformErase.SsdErase,
                        TpmClear = supportedCapabilities.AmtBootCapabilities.PlatformErase.TpmClear
                    },
                    SecureErase = supportedCapabilities.AmtBootCapabilities.SecureErase
                }
            };
            return new Tuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse, bool>(endpointOpStatus, response, supportedCapabilities.AmtManagementInterfaces.AmtWebUiEnabled);
        }

        /// <summary>
        /// A null name is reported as valid (false). The length limit is tested before trimming, so
        /// surrounding spaces count toward 64, while the character test runs on the trimmed text.
        /// For example, "pc:01" is invalid because it contains ':'.
        /// </summary>
        public bool IsComputerNameInvalid(string computername, bool fullComputerName)
        {
            if (computername != null)
            {
                // Only full names must be at least two characters and must not start with a dot; a
                // one-character short name passes.
                if (fullComputerName)
                {
                    if (computername.Length < 2) return true;
                    if (computername.StartsWith(".")) return true;
                }
                if (computername.Length > 64) return true;
                computername = computername.Trim();
                const string invalid = "\\|/:*?\"<>";
                foreach (char c in invalid) { if (computername.Contains(c)) return true; }
            }
            return false;
        }

        /// <summary>
        /// Returns null when the WebTools lookup fails or gives no node block. Otherwise it builds
        /// an Endpoint from the node, policy and power data, adds ME details when the node has
        /// them, and always queries the neighbor count.
        /// </summary>
        public async Task<Endpoint> GetEndpointByIdAsync(byte[] endpointIdBytes)
        {
            if (!WebTools.GetNodeInformationAndPower(endpointIdBytes, out var computerName, out var policyInfo, out var ni
                , out var powerState, out var powerStateUpdate, out var platformType, out _))
            {
                return null;
            }
            if (ni == null)
            {
                return null;
            }

            var endpoint = new Endpoint
            {
                AgentLocalAdminMode = ni.LocalAdminMode,
                AgentVersion = ni.ComputerInfo.AgentVersionString,
                AgentType = ni.ComputerInfo.AgentTypeString,
                ComputerName = computerName,
                Fqdn = ni.ComputerInfo.Fqdn,
                IsConnected = IsServerConnected(endpointIdBytes),
                EndpointId = ni.NodeIdHex,
                OperatingSystem = WebTools.GetNiceOsStringLong(ni),
                PlatformType = (short)platformType,
                EndpointGroupId = policyInfo.PolicyIdHex,
                EndpointGroupName = policyInfo.Name,
                PowerState = powerState,
                PowerStateUpdate = powerStateUpdate,
                NetworkInterfaces = (ni.LocalInterfaces.ToList().Select(x => new NetworkInterface
                {
                    DnsSuffix = string.IsNullOrWhiteSpace(x.Fqdn) ? null : x.Fqdn,
                    Gateway = x.Gateway.ToString(),
                    IPv4Address = x.Address.ToString() != "0.0.0.0" ? x.Address.ToString() : null,
                    IPv6Address = x.Address6.ToString() != "::" ? x.Address6.ToString() : null,
                    Mac = MeshUtils.BytesToHex(x.Mac),
                    GatewayMac = MeshUtils.BytesToHex(x.GatewayMac),
                    Subnet = x.Subnet.ToString() != "0.0.0.0" ? x.Subnet.ToString() : null
                })).ToList()
            };

            if (ni.MeInfo != null)
            {
                // Runs before MEInfo is built so that the provisioning state and build number
                // copied below come from the IntelAmt row when one exists.
                EnsureValidFwBuildNumber(ref ni);

                var meInfo = new MEInfo
                {
                    CiraEnabled = IsCiraEnabled(ni),
                    IsEHBC = ni.MeInfo.IsEhbc(),
                    MEFWBuildNumber = (int)ni.MeInfo.FwBuildNumber,
                    AmtProvisioningMode = ni.MeInfo.ProvisioningMode,
                    AmtProvisioningState = ni.MeInfo.ProvisioningState,
                    AmtControlMode = GetAmtControlModeFromFlags(ni.MeInfo.Flags),
                    VersionString = ni.MeInfo.VersionString,
                    IsAmtEnabled = ni.MeInfo.IsAmtEnabled(),
                    MEVersion = ni.MeInfo.VersionString + "." + ni.MeInfo.FwBuildNumber,
                    IsAmtVersionValid = ni.IsIntelFwValid(),
                    Version = ni.MeInfo.Version,
                    HardwareManagementCompatibility = GetHardwareManagementCompatibility(endpoint.AgentVersion, ni.MeInfo.Sku)
                };
                endpoint.MEInfo = meInfo;
                // Set only for nodes with ME info; for other nodes this property is not assigned
                // here.
                endpoint.IsCiraConnected = MeshDatabase.IsCiraConnected(endpointIdBytes);
            }

            endpoint.NeighborsCount = await MeshDatabase.GetNeighborsCount(endpointIdBytes);

            return endpoint;
        }

        /// <summary>
        /// Drops the first character of the agent version before parsing, e.g. "v0.4.90" becomes
        /// "0.4.90". A string that Version cannot parse throws, and the exception leaves
        /// GetEndpointByIdAsync.
        /// </summary>
        private HwSku GetHardwareManagementCompatibility(string agentVersion, HwSku hwSku)
        {
            agentVersion = agentVersion.Substring(1);

            var mecGa = new Version("0.4.89");

            // Version compares components numerically, so 0.4.9 is below 0.4.89 and also gives
            // None.
            var currentVersion = new Version(agentVersion);

            // Agents at version 0.4.89 or lower are reported as None whatever the hardware SKU.
            // For example, 0.4.89 gives None and 0.4.90 gives the SKU.
            if (currentVersion.CompareTo(mecGa) <= 0) return HwSku.None;

            return hwSku;
        }

        /// <summary>
        /// Filters by exact, case-sensitive MeshID equality when a group ID is given. A node whose
        /// summary cannot be built is logged and skipped, so the list can be shorter than the node
        /// set.
        /// </summary>
        public async Task<List<EndpointSummary>> GetEndpointSummariesAsync(string domainEntities, string endpointGroupId)
        {
            IEnumerable<NodeDTO> nodeDTOs = await GetNodeDTOsAsync(domainEntities);

            if (endpointGroupId != null)
            {
                nodeDTOs = nodeDTOs.Where(x => x.MeshID == endpointGroupId);
            }

            var endpointSummaries = new List<EndpointSummary>();

            foreach (var nodeDTO in nodeDTOs)
            {
                try
                {
                    var endpointSummary = new EndpointSummary()
                    {
                        AgentIdentifier = nodeDTO.AgentIdentifier,
                        AgentVersion = nodeDTO.AgentVersion,
                        ComputerName = string.IsNullOrWhiteSpace(nodeDTO.ComputerName) ? null : nodeDTO.ComputerName.Trim(),
                        Fqdn = nodeDTO.Fqdn,
                        IsConnected = nodeDTO.ConnectionState > 0,
                        EndpointId = nodeDTO.NodeID,
                        LastUpdate = nodeDTO.LastUpdate,
                        MEFWBuildNumber = nodeDTO.MEFWBuildNumber,
                        MEVersion = string.IsNullOrWhiteSpace(nodeDTO.MEVersion) ? null : nodeDTO.MEVersion.Trim(),
                        NodeIdentity = nodeDTO.NodeIdentity,
                        PlatformType = nodeDTO.PlatformType,
                        EndpointGroupId = nodeDTO.MeshID,
                        EndpointGroupName = nodeDTO.Name,
                        PowerState = (PowerState)nodeDTO.PowerState,
                        PowerStateUpdate = nodeDTO.PowerStateUpdate,
                        IsAmtVersionValid = IsAmtVersionValid(nodeDTO.MEVersion, nodeDTO.MEFWBuildNumber),
                        AmtProvisioningMode = nodeDTO.ProvisioningMode is null ? null : (IntelAmtProvisioningMode?)nodeDTO.ProvisioningMode,
                        AmtProvisioningState = nodeDTO.ProvisioningState is null ? null : (IntelAmtProvisioningState?)nodeDTO.ProvisioningState,
                        IsCiraConnected = nodeDTO.AmtLinksCount > 0
                    };

                    // The control mode is derived from the flags only for nodes with a non-blank
                    // ME version; for other nodes this property is not assigned here.
                    if (!string.IsNullOrWhiteSpace(endpointSummary.MEVersion))
                        endpointSummary.AmtControlMode = GetAmtControlModeFromFlags(nodeDTO.AmtControlMode);

                    endpointSummaries.Add(endpointSummary);
                }
                catch (Exception ex)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception, Endpoint skipped" +
                        $" -EndpointID: {nodeDTO.NodeID} -Message: {ex.Message}");
                }
            }
            return endpointSummaries;
        }

        /// <summary>
        /// Copies each row returned by NodeManager into a NodeDTO by column name, keeping the
        /// result order. Each cast must match the value's runtime type, or the cast throws.
        /// </summary>
        public async Task<IEnumerable<NodeDTO>> GetNodeDTOsAsync(string domainEntities)
        {
            var dbVersion = WebApiGlobalConfiguration.Singleton.SchemaVersion;
            var result = await NodeManager.GetNodesWithConnectionAsync(domainEntities);
            var nodeDTOs = new List<NodeDTO>();
            result.ForEach(x =>
            {
                nodeDTOs.Add(new NodeDTO
                {
                    NodeID = (string)x["NodeID"],
                    AgentIdentifier = (int?)x["AgentIdentifier"],
                    AgentVersion = (int?)x["AgentVersion"],
                    ComputerName = (string)x["ComputerName"],
                    ConnectionState = (int)x["ConnectionState"],
                    MEFWBuildNumber = (int?)x["MEFWBuildNumber"],
                    MEVersion = (string)x["MEVersion"],
                    NodeIdentity = (int)x["NodeIdentity"],
                    PowerState = (int)x["PowerState"],
                    PowerStateUpdate = (DateTime)x["PowerStateUpdate"],
                    LastUpdate = (DateTime)x["LastUpdate"],
                    MeshID = (string)x["MeshID"],
                    Name = (string)x["Name"],
                    PlatformType = (short?)x["PlatformType"],
                    ProvisioningMode = (short?)x["ProvisioningMode"],
                    ProvisioningState = (short?)x["ProvisioningState"],
                    AmtLinksCount = (int)x["AmtLinksCount"],
                    AmtControlMode = (uint?)x["AmtControlMode"],
                    Fqdn = (string)x["Fqdn"]
                });
            });
            return nodeDTOs;
        }

        /// <summary>
        /// Only the first session in the Initialized or Connected state is stopped. When no such
        /// session exists, no signal is sent.
        /// </summary>
        public async Task StopActiveUsbrSession(byte[] endpointIdBytes, Guid userId)
        {
            // Check if there is an active session on the endpoint to stop it.
            var usbrSession = (await _usbrSessionRepo.GetUsbrSessionByEndpointId(endpointIdBytes)).Find(
                session => session.SessionState == UsbrSessionState.Initialized || session.SessionState == UsbrSessionState.Connected);

            if (usbrSession != null)
            {
                _usbrSessionWebApiRepo.SendUsbrStopSessionSignal(new UsbrStopData
                {
                    UsbrSessionId = usbrSession.UsbrSessionId,
                    UserId = userId
                });
            }
        }

        /// <summary>
        /// One stored procedure call performs the whole removal; this method does no checks of its
        /// own.
        /// </summary>
        public void DeleteEndpoint(byte[] endpointIdBytes)
        {
            MeshDatabase.ExecuteNonQuerySql("[dbo].[Node_DeleteInformationFromSystem]", null
                , new List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@EndpointId", endpointIdBytes)
                });
        }

        /// <summary>
        /// Returns null instead of false when either input is missing, so callers can tell
        /// "unknown" from "invalid".
        /// </summary>
        public bool? IsAmtVersionValid(string meVersion, int? meFWBuildNumber)
        {
            if (string.IsNullOrWhiteSpace(meVersion) || meFWBuildNumber is null)
            {
                return null;
            }

            return MeshUtils.CheckIntelFWValid(meVersion, meFWBuildNumber.Value);
        }

        /// <summary>
        /// Changes ni.MeInfo in place, and only when the IntelAmt query returns exactly one row. A
        /// non-null ProvisioningState column always overwrites the node's value, while the build
        /// number is filled only when the node's value is 0.
        /// </summary>
        public void EnsureValidFwBuildNumber(ref NodeInfoBlock ni)
        {
            if (ni.MeInfo == null)
            {
                return;
            }

            using (DataTable dtable = WebTools.ExecuteDataTableSql("[dbo].[IntelAmt_SelectMore]"
                , null
                , new List<System.Data.SqlClient.SqlParameter>
                {
                    new System.Data.SqlClient.SqlParameter("@NodeId", ni.NodeID)
                }))
            {
                if (dtable.Rows != null && dtable.Rows.Count == 1)
                {
                    DataRow dr = dtable.Rows[0];
                    if (dr.Table.Columns.Contains("ProvisioningState"))
                    {
                        if (dr["ProvisioningState"] != null && dr["ProvisioningState"] != DBNull.Value)
                        {
                            // The column value is unboxed as short before the enum cast, so the
                            // stored value must be a short.
                            IntelAmtProvisioningState provisioningState = (IntelAmtProvisioningState)(short)dr["ProvisioningState"];
                            ni.MeInfo.ProvisioningState = provisioningState;
                        }
                    }

                    if (ni.MeInfo.FwBuildNumber == 0 && dr.Table.Columns.Contains("FwBuildNumber"))
                    {
                        if (dr["FwBuildNumber"] != null && dr["FwBuildNumber"] != DBNull.Value)
                        {
                            int meFWBuildNumber = (int)dr["FwBuildNumber"];
                            // A stored 0 never replaces the node's value. For example, node 0 and
                            // stored 2049 give 2049, while node 1500 keeps 1500.
                            if (meFWBuildNumber != default)
                                ni.MeInfo.FwBuildNumber = (UInt32)meFWBuildNumber;
                        }
                    }
                }
            }
        }

        public bool IsValidFirmwareForUsbrWithCira(string meVersion)
        {
            return MeshUtils.TryIsIntelFirmwareValidForUsbrCira(meVersion);
        }

        /// <summary>
        /// Returns false when no node block was found, even if WebTools reported success. Otherwise
        /// it returns the WebTools result after patching the firmware fields; mi is passed through
        /// untouched.
        /// </summary>
        public bool GetNodeInformationWrapper(byte[] endpointIdBytes, out PolicyInfoBlock mi, out NodeInfoBlock ni)
        {
            var noError = WebTools.GetNodeInformation(endpointIdBytes, out mi, out ni);
            if (ni == null)
            {
                return false;
            }

            EnsureValidFwBuildNumber(ref ni);
            return noError;
        }

        public IEnumerable<string> GetNodeNameWrapper(List<byte[]> endpointIdBytesList)
        {
            return WebTools.GetNodeNames(endpointIdBytesList);
        }

        /// <summary>
        /// Uses a short-lived Entity Framework context that is disposed after the single AnyAsync
        /// query.
        /// </summary>
        public async Task<bool> Exists(byte[] endpointId)
        {
            var output = false;
            using (var dbcontext = new EmaEntityDataModel())
            {
                output = await dbcontext.Nodes.AnyAsync(n => n.NodeID == endpointId);
            }
            return output;
        }

        /// <summary>
        /// Joins the user's domain identities with commas and no spaces, e.g. identities 3 and 7
        /// give "3,7"; a user with none gives an empty string.
        /// </summary>
        public string GetAllDomainIdentitiesToStr(string username)
        {
            var domainIdentities = WebTools.GetAllDomainIdentities(MeshWebCore.Identity.IdentityWebTools.GetUser(username));
            var domainIdentitiesStrSB = new StringBuilder();
            foreach (var domainIdentity in domainIdentities)
            {
                if (domainIdentitiesStrSB.Length > 0)
                {
                    domainIdentitiesStrSB.Append(",");
                }
                domainIdentitiesStrSB.Append(domainIdentity.ToString());
            }

            return domainIdentitiesStrSB.ToString();
        }

        public IntelAmtControlMode GetAmtControlModeFromFlags(uint? flags)
        {
            // A null flags value counts as 0 and yields Notprovisioned; for example, flags 4
            // yields Admin and flags 6 yields Client.
            var iamt = IntelAmtControlMode.Notprovisioned;
            // The client control bit (2) is tested before the admin control bit (4), so it decides
            // the result when both bits are set. With neither bit set the result is Notprovisioned.
            if ((flags.GetValueOrDefault() & 2) != 0)
            {
                iamt = IntelAmtControlMode.Client;
            }
            else if ((flags.GetValueOrDefault() & 4) != 0)
            {
                iamt = IntelAmtControlMode.Admin;
            }

            return iamt;
        }

        /// <summary>
        /// Both counts must be present in NodeManager's result. If either key is missing, a plain
        /// Exception is thrown instead of returning partial counts.
        /// </summary>
        public async Task<EndpointSummaryCount> GetEndpointSummaryCountsAsync(string domainEntities)
        {
            var counts = await NodeManager.GetEndpointCountsAsync(domainEntities);

            if (!counts.TryGetValue("EndpointsCount", out int endpointsCount)
                || !counts.TryGetValue("ProvisionedEndpointsCount", out int provisionedEndpointsCount))
            {
                throw new Exception("Could not parse endpoint count values");
            }

            var endpointSummaryCount = new EndpointSummaryCount
            {
                EndpointsCount = endpointsCount,
                ProvisionedEndpointsCount = provisionedEndpointsCount
            };
            return endpointSummaryCount;
        }
    }
}
