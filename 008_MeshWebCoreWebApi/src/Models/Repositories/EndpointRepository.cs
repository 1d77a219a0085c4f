/*
 * Serves endpoint (node) data to the web API. It reads stored procedures and serialized node and
 * policy blobs from the database and maps them into Endpoint, EndpointSummary and related response
 * models. Single-endpoint lookups go through WebTools, then patch the node blob with the firmware
 * build number and provisioning state stored in the database, add CIRA and neighbor data, and last
 * settle the power state, optionally by asking the AMT power manager. Batch lookups send the
 * requested IDs as a table-valued parameter and sort each returned row by its Status column into
 * accepted, forbidden, not-found or internal-error lists. Row parsers catch and log their own
 * exceptions and return null, so a bad record drops out of a list instead of failing the whole
 * request.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using static MeshServersCommon.code.Globals;
using MeshWebCore.Identity;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models.EntityData;
using MeshServersCommon.code.AccessRight.Model;
using NetworkInterface = MeshWebCore.WebApi.V12.Models.NetworkInterface;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class EndpointRepository : IEndpointRepository
    {
        /// <summary>
        /// Used only by StopActiveUsbrSession, to send the stop signal for an active redirection
        /// session.
        /// </summary>
        private readonly IUsbrSessionWebApiRepository _usbrSessionWebApiRepo;
        /// <summary>
        /// Used only by StopActiveUsbrSession, to look up the sessions of an endpoint.
        /// </summary>
        private readonly IUsbrSessionRepository _usbrSessionRepo;
        /// <summary>
        /// Runs the user-and-endpoint rights check that gates the AMT hardware and platform
        /// capability calls.
        /// </summary>
        private readonly IAmtHelper _amtHelper;
        private readonly IEndpointInfoManager _endpointInfoManager;
        private readonly IPowerManager _powerManager;
        /// <summary>
        /// Converts database date values to DateTime with UTC kind when rows are parsed into
        /// models; created per repository instance rather than injected.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
        private readonly IMeshDatabaseWrapper _databaseWrapper;
        /// <summary>
        /// Rights value whose ToInt() result is passed as the required rights to
        /// CheckUserAndEndpointAsync for the AMT info calls.
        /// </summary>
        private readonly AccessRights _accessRightsBasic = new AccessRights(false);

        /// <summary>
        /// The last three dependencies are optional. When a caller passes null, or leaves them out,
        /// the constructor creates the concrete default, so those fields are never null after
        /// construction. The first three are stored as given.
        /// </summary>
        public EndpointRepository(IUsbrSessionWebApiRepository usbrSessionWebApiRepo,
            IUsbrSessionRepository usbrSessionRepo,
            IAmtHelper amtHelper,
            IEndpointInfoManager endpointInfoManager = null,
            IPowerManager powerManager = null,
            IMeshDatabaseWrapper databaseWrapper = null)
        {
            _usbrSessionWebApiRepo = usbrSessionWebApiRepo;
            _usbrSessionRepo = usbrSessionRepo;
            _amtHelper = amtHelper;
            _endpointInfoManager = endpointInfoManager ?? new EndpointInfoManager();
            _powerManager = powerManager ?? new PowerManager();
            _databaseWrapper = databaseWrapper ?? new MeshDatabaseWrapper();
        }

        /// <summary>
        /// Answers from NodeManager's view of live endpoint server connections, not from the
        /// database; GetEndpointByIdAsync uses it for IsConnected, which in turn drives the
        /// shortcut in SetEndpointPowerState.
        /// </summary>
        public bool IsServerConnected(byte[] nodeId)
        {
            return NodeManager.HasEndpointServerConnection(nodeId);
        }

        /// <summary>
        /// Check if Endpoint has CIRA connection
        /// </summary>
        /// <param name="ni"></param>
        /// <returns></returns>
        public bool IsCiraEnabled(NodeInfoBlock ni)
        {
            // An agent tag that starts with the 12-character "*TRANSITIVE-" prefix and is at least
            // 76 characters long (12 + 64) carries 64 hex characters after the prefix. They are
            // converted to 32 bytes and used as the node ID for the link lookup in place of
            // ni.NodeID. Shorter or unprefixed tags fall back to the node's own ID.
            byte[] transitiveNodeId = null;
            if (ni.AgentTag != null && ni.AgentTag.StartsWith("*TRANSITIVE-") && ni.AgentTag.Length >= 76)
            {
                transitiveNodeId = TaldaVel.MeshAgent.MeshUtils.HexToBytes(ni.AgentTag.Substring(12, 64));
            }

            var result = false;
            // The endpoint counts as CIRA-enabled when the AMT link query returns at least one row
            // for the chosen ID; an empty table gives false.
            using (var table = _databaseWrapper.ExecuteDataTableSql("[dbo].[AmtLinks_SelectTopCertHash]", null,
                new List<SqlParameter> { new SqlParameter("@NodeId", transitiveNodeId ?? ni.NodeID) }))
            {
                result |= table.Rows.Count != 0;
            }

            return result;
        }

        /// <summary>
        /// Returns information on a Node
        /// </summary>
        /// <param name="endpointIdBytes">Byte Array representation of the EndpointID</param>
        /// <returns></returns>
        public async Task<NodeInfoBlock> GetNodeInformation(byte[] endpointIdBytes)
        {
            // Reads the serialized policy and node blobs for one endpoint. The node block is
            // returned only when both blobs are present and both deserialize to non-null objects;
            // a missing row, a null column or a failed deserialization gives null.
            using (var table = await MeshDatabase.ExecuteDataTableSqlAsync("[dbo].[Node_SelectBasicInformation]", null,
                    new List<SqlParameter> { new SqlParameter("@NodeId", endpointIdBytes) }))
            {
                if (table == null || table.Rows.Count == 0)
                    return null;

                PolicyInfoBlock mi = null;
                NodeInfoBlock ni = null;

                byte[] bmi = table.Rows[0].IsNull("MeshData") ? null : (byte[])table.Rows[0]["MeshData"];
                byte[] bni = table.Rows[0].IsNull("NodeData") ? null : (byte[])table.Rows[0]["NodeData"];

                // Unserialize the data
                if (bmi != null)
                    mi = MeshInterface.PolicyInfoBlock.Unserialize(bmi);
                if (bni != null)
                    ni = MeshInterface.NodeInfoBlock.Unserialize(bni);

                if (mi != null && ni != null)
                {
                    return ni;
                }
            }

            return null;
        }
        /// <summary>
        /// An endpoint is routable when it has a CIRA connection or at least one neighbor. For
        /// example, no CIRA and 0 neighbors gives false, while no CIRA and 2 neighbors gives true.
        /// </summary>
        public async Task<bool> CheckIfEndpointIsRoutableAsync(byte[] endpointIdBytes)
        {
            var isCiraConnected = MeshDatabase.IsCiraConnected(endpointIdBytes);
            var neighborsCount = await MeshDatabase.GetNeighborsCount(endpointIdBytes);
            if (!isCiraConnected && neighborsCount <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the caller's rights on the endpoint first and returns the failing status with
        /// null info when the check does not succeed. Otherwise it returns whatever tuple the info
        /// manager produces, including that manager's own status.
        /// </summary>
        public async Task<Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>> GetEndpointAmtHardwareInfoAsync(string endpointId, CallerUserInfo callerInfo)
        {
            var endpointOpStatus =
                await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsBasic.ToInt())
                    .ConfigureAwait(false);
            if (endpointOpStatus != EndpointOpStatus.Success)
                return new Tuple<EndpointOpStatus, EndpointAmtHardwareInfo>(endpointOpStatus, null);

            var hardwareInfo =
                _endpointInfoManager.GetHardwareInfo(callerInfo.userId, callerInfo.userName, endpointId);

            return hardwareInfo;
        }

        /// <summary>
        /// After the same rights check, it copies the manager's capability values field by field
        /// into new response objects. A failing status from either the rights check or the manager
        /// is returned with a null response.
        /// </summary>
        public async Task<(EndpointOpStatus, EndpointAmtBootCapabilitiesResponse)> GetEndpointAmtPlatformCapabilitiesAsync(string endpointId, CallerUserInfo callerInfo)
        {
            var endpointOpStatus =
                await _amtHelper.CheckUserAndEndpointAsync(callerInfo.userId, endpointId, _accessRightsBasic.ToInt())
                    .ConfigureAwait(false);
            if (endpointOpStatus != EndpointOpStatus.Success)
                return new ValueTuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse>(endpointOpStatus, null);

            var (opsStatus, platformCapabilities) =
                _endpointInfoManager.GetPlatformCapabilities(callerInfo.userId, callerInfo.userName, endpointId);
            if (opsStatus != EndpointOpStatus.Success)
                return new ValueTuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse>(opsStatus, null);

            var response = new EndpointAmtBootCapabilitiesResponse
            {
                AmtBootCapabilities = new AmtBootCapabilities
                {
                    OneClickRecovery = platformCapabilities.AmtBootCapabilities.OneClickRecovery,
                    PlatformErase = new PlatformEraseCapabilities
                    {
                        BiosReloadConfig = platformCapabilities.AmtBootCapabilities.PlatformErase.BiosReloadConfig,
                        ClearBiosNvmVars = platformCapabilities.AmtBootCapabilities.PlatformErase.ClearBiosNvmVars,
                        CsmeUnconfigure = platformCapabilities.AmtBootCapabilities.PlatformErase.CsmeUnconfigure,
                        PlatformEraseSupported =
                            platformCapabilities.AmtBootCapabilities.PlatformErase.PlatformEraseSupported,
                        SsdErase = platformCapabilities.AmtBootCapabilities.PlatformErase.SsdErase,
                        TpmClear = platformCapabilities.AmtBootCapabilities.PlatformErase.TpmClear
                    },
                    SecureErase = platformCapabilities.AmtBootCapabilities.SecureErase
                },
                AmtManagementInterfaces = new ManagementInterfaces()
                {
                    AmtWebUiEnabled = platformCapabilities.AmtManagementInterfaces.AmtWebUiEnabled,
                    KvmGrayscaleSupported = platformCapabilities.AmtManagementInterfaces.KvmGrayscaleSupported,
                    KvmZlibControlSupported = platformCapabilities.AmtManagementInterfaces.KvmZlibControlSupported
                }
            };

            return new ValueTuple<EndpointOpStatus, EndpointAmtBootCapabilitiesResponse>(opsStatus, response);
        }

        /// <summary>
        /// Returns true when the name breaks a rule, so false means acceptable. A null name is
        /// reported as valid.
        /// </summary>
        public bool IsComputerNameInvalid(string computername, bool fullComputerName)
        {
            if (computername != null)
            {
                // Only full computer names have these checks. For example, "a" or ".host" is
                // invalid as a full name but passes when fullComputerName is false.
                if (fullComputerName)
                {
                    if (computername.Length < 2)
                        return true;
                    if (computername.StartsWith("."))
                        return true;
                }

                // The 64-character limit is checked before trimming, so surrounding spaces count
                // toward the length.
                if (computername.Length > 64)
                    return true;

                // The forbidden characters are backslash, pipe, slash, colon, asterisk, question
                // mark, double quote and angle brackets. Any one of them anywhere in the trimmed
                // name, as in "pc:1", makes it invalid.
                computername = computername.Trim();
                var charList = "\\|/:*?\"<>";
                foreach (var ch in charList)
                {
                    if (computername.Contains(ch))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Asynchronously returns endpoint data.
        /// </summary>
        /// <param name="endpointIdBytes">Byte array representation of the EndpointID</param>
        /// <param name="callerInfo">User performing the operation, when not null certain values is checked against user rights.</param>
        /// <param name="getPrecisePowerState">True if a precise power state should be obtained from the endpoint, false if a general state is enough. Defaults to false. </param>
        /// <returns></returns>
        public async Task<Endpoint> GetEndpointByIdAsync(byte[] endpointIdBytes, CallerUserInfo callerInfo = null, bool getPrecisePowerState = false)
        {
            // WebTools supplies the node and policy blobs, the stored power state and its
            // timestamp, the server state and the brand in one call. A false return or a null node
            // block both end with null, which callers treat as an unknown endpoint.
            if (!WebTools.GetNodeInformationAndPower(endpointIdBytes, out string nodeIdHex, out PolicyInfoBlock mi,
                out NodeInfoBlock ni, out int powerState, out DateTime powerStateUpdated, out int serverState,
                out var brand))
            {
                return null;
            }

            if (ni == null)
            {
                return null; // Unknown node ID
            }

            var endpoint = new Endpoint
            {
                AgentLocalAdminMode = ni.LocalAdminMode,
                AgentVersion = ni.ComputerInfo.AgentVersionString,
                AgentType = ni.ComputerInfo.AgentTypeString,
                ComputerName = nodeIdHex,
                Fqdn = ni.ComputerInfo.Fqdn,
                IsConnected = IsServerConnected(endpointIdBytes),
                EndpointId = ni.NodeIdHex,
                OperatingSystem = WebTools.GetNiceOsStringLong(ni),
                PlatformType = (short)serverState,
                EndpointGroupId = mi.PolicyIdHex,
                EndpointGroupName = mi.Name,
                PowerState = ParseAgentPowerStateToEndpointPowerState((AgentPowerStates)powerState),
                PowerStateUpdate = powerStateUpdated,
                Brand = brand,
                NetworkInterfaces = ParseNetworkInterfaces(ni)
            };

            // Check if we have a Intel AMT MEInfo
            if (ni.MeInfo != null)
            {
                // This must run before the MEInfo object is built: it overwrites ni's provisioning
                // state and, when the blob's value is zero, its firmware build number from the
                // database, and the fields below read those patched values.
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
                endpoint.IsCiraConnected = MeshDatabase.IsCiraConnected(endpointIdBytes);
            }

            // The neighbor count and power state are set after the endpoint is built, whether or
            // not ME info exists. The power step comes last because it may replace the stored
            // power state with a fresher one.
            endpoint.NeighborsCount = await MeshDatabase.GetNeighborsCount(endpointIdBytes);
            SetEndpointPowerState(endpoint, callerInfo, getPrecisePowerState);

            return endpoint;
        }

        /// <summary>
        /// Decides the final power state. A connected endpoint reports PowerOn stamped with the
        /// current UTC time unless a precise state was requested. Without a precise request, or
        /// without caller info, the stored database state is kept. Only the precise request with a
        /// caller queries AMT.
        /// </summary>
        private void SetEndpointPowerState(Endpoint endpoint, CallerUserInfo callerUserInfo, bool getPrecisePowerState)
        {
            if (endpoint.IsConnected && !getPrecisePowerState)
            {
                endpoint.PowerStateUpdate = DateTime.UtcNow;
                endpoint.PowerState = PowerState.PowerOn;
                return;
            }

            if (!getPrecisePowerState)
            {
                return;
            }

            if (callerUserInfo == null)
            {
                return;
            }

            try
            {
                var powerState = _powerManager.GetAmtPowerState(endpoint.EndpointId, callerUserInfo.userId, callerUserInfo.userName);
                // A result of 999 leaves the stored state and timestamp unchanged.
                if (powerState == 999)
                {
                    return;
                }

                endpoint.PowerState = ParseAgentPowerStateToEndpointPowerState((AgentPowerStates)powerState);
                endpoint.PowerStateUpdate = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, ("Exception in _powerManager.GetAmtPowerState -EndpointID: " + endpoint.EndpointId + " -Message: " + e.Message));
            }
        }

        /// <summary>
        /// Maps the agent's power enum onto the API enum; Hibernate becomes Hibernating. Because
        /// callers cast raw integers into AgentPowerStates, any value without a case here, as well
        /// as Unknown, maps to PowerState.Unknown.
        /// </summary>
        private static PowerState ParseAgentPowerStateToEndpointPowerState(AgentPowerStates agentPowerState)
        {
            switch (agentPowerState)
            {
                case AgentPowerStates.PowerOn:
                    return PowerState.PowerOn;
                case AgentPowerStates.PowerOff:
                    return PowerState.PowerOff;
                case AgentPowerStates.Sleep:
                    return PowerState.Sleep;
                case AgentPowerStates.Hibernate:
                    return PowerState.Hibernating;
                case AgentPowerStates.PowerCycle:
                    return PowerState.PowerCycle;
                case AgentPowerStates.ModernStandby:
                    return PowerState.ModernStandby;
                case AgentPowerStates.Unknown:
                default:
                    return PowerState.Unknown;
            }
        }

        /// <summary>
        /// The first character of the agent version is dropped before parsing. Agents at or below
        /// 0.4.89 report no hardware management capability (HwSku.None); newer ones pass the SKU
        /// through. For example, "v0.4.89" gives 0.4.89, which compares equal, so the result is
        /// None, while "v0.4.90" returns the SKU unchanged.
        /// </summary>
        private HwSku GetHardwareManagementCompatibility(string agentVersion, HwSku hwSku)
        {
            agentVersion = agentVersion.Substring(1);
            var releaseThatDoesNotSupport3FulyVersion = new Version("0.4.89");
            var agentThisVersion = new Version(agentVersion);
            if (agentThisVersion.CompareTo(releaseThatDoesNotSupport3FulyVersion) <= 0)
            {
                return HwSku.None;
            }

            return hwSku;
        }

        /// <summary>
        /// Builds lightweight summaries from the node DTO list. The optional group filter is
        /// applied in memory after all nodes of the domains are loaded, by exact string match on
        /// MeshID.
        /// </summary>
        public async Task<List<EndpointSummary>> GetEndpointSummariesAsync(string domainEntities, string endpointGroupId)
        {
            var endpoints = await GetNodeDTOsAsync(domainEntities);
            if (endpointGroupId != null)
            {
                endpoints = endpoints.Where(x => x.MeshID == endpointGroupId);
            }

            var endpointList = new List<EndpointSummary>();
            foreach (var endpoint in endpoints)
            {
                // Each endpoint is mapped in its own try block, so one bad record is logged and
                // skipped instead of failing the whole list.
                try
                {
                    var endpointSummary = new EndpointSummary
                    {
                        AgentIdentifier = endpoint.AgentIdentifier,
                        AgentVersion = endpoint.AgentVersion,
                        ComputerName = string.IsNullOrWhiteSpace(endpoint.ComputerName) ? null : endpoint.ComputerName.Trim(),
                        Fqdn = endpoint.Fqdn,
                        IsConnected = endpoint.ConnectionState > 0,
                        EndpointId = endpoint.NodeID,
                        LastUpdate = endpoint.LastUpdate,
                        MEFWBuildNumber = endpoint.MEFWBuildNumber,
                        MEVersion = string.IsNullOrWhiteSpace(endpoint.MEVersion) ? null : endpoint.MEVersion.Trim(),
                        NodeIdentity = endpoint.NodeIdentity,
                        PlatformType = endpoint.PlatformType,
                        EndpointGroupId = endpoint.MeshID,
                        EndpointGroupName = endpoint.Name,
                        PowerState = ParseAgentPowerStateToEndpointPowerState((AgentPowerStates)endpoint.PowerState),
                        PowerStateUpdate = endpoint.PowerStateUpdate,
                        IsAmtVersionValid = IsAmtVersionValid(endpoint.MEVersion, endpoint.MEFWBuildNumber),
                        AmtProvisioningMode = (IntelAmtProvisioningMode?)endpoint.ProvisioningMode,
                        AmtProvisioningState = (IntelAmtProvisioningState?)endpoint.ProvisioningState,
                        IsCiraConnected = endpoint.AmtLinksCount > 0,
                        Brand = endpoint.Brand,
                    };
                    
                    // Control mode is set only for endpoints with a non-blank ME version; others
                    // keep the model's default value.
                    if (!string.IsNullOrWhiteSpace(endpointSummary.MEVersion))
                    {
                        endpointSummary.AmtControlMode = GetAmtControlModeFromFlags(endpoint.AmtControlMode);
                    }

                    endpointList.Add(endpointSummary);
                }
                catch (Exception e)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, "Unexpected exception, Endpoint skipped -EndpointID: " + endpoint.NodeID + " -Message: " + e.Message);
                }
            }

            return endpointList;
        }

        /// <summary>
        /// Sends all requested IDs in one stored procedure call. Each result row carries a Status
        /// that decides its bucket: Success rows are parsed, with a parse failure listed as an
        /// internal server error, and the two error statuses are listed as forbidden or not found
        /// by NodeID. Rows with any other status appear in no list.
        /// </summary>
        public async Task<EndpointListDto<EndpointSummary>> GetEndpointSummariesAsync(string domainEntities, IEnumerable<byte[]> endpointIds)
        {
            var result = new EndpointListDto<EndpointSummary>();
            using (var table = await _databaseWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_GetEndpointListById]", null,
                new List<SqlParameter>()
                {
                    new SqlParameter("@DomainEntities", domainEntities),
                    new SqlParameter("@EndpointIds", EnumerableOfByteArrayToDataTable(endpointIds))
                }))
            {
                foreach (var row in table.AsEnumerable())
                {
                    switch ((int)row["Status"])
                    {
                        case (int)EndpointOpStatus.Success:
                            var rowResult = ParseDataRowToSummaryModel(row);
                            if (rowResult != null)
                            {
                                result.Accepted.Add(rowResult);
                            }
                            else
                            {
                                result.InternalServerError.Add((string)row["NodeID"]);
                            }
                            break;
                        case (int)EndpointOpStatus.UserNotAssociatedToEndpointError:
                            result.Forbidden.Add((string)row["NodeID"]);
                            break;
                        case (int)EndpointOpStatus.EndpointNotFoundError:
                            result.NotFound.Add((string)row["NodeID"]);
                            break;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Loads every node with its connection data for the given domain entities and maps each
        /// record into a NodeDTO using direct casts on the record's columns. A column whose value
        /// does not match its cast throws out of this method.
        /// </summary>
        public async Task<IEnumerable<NodeDTO>> GetNodeDTOsAsync(string domainEntities)
        {
            // The configured schema version is read and discarded; nothing below uses the value.
            _ = WebApiGlobalConfiguration.Singleton.SchemaVersion;
            var dbNodes = await NodeManager.GetNodesWithConnectionAsync(domainEntities);
            var nodeDTOs = new List<NodeDTO>();
            dbNodes.ForEach(x =>
            {
                nodeDTOs.Add(new NodeDTO()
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
                    Fqdn = (string)x["Fqdn"],
                    Brand = (BrandIdentity)(int)x["Brand"]
                });
            });
            return nodeDTOs;
        }

        /// <summary>
        /// The stored procedure filters by domain and optional group. The three name filters are
        /// applied afterwards in memory and combine with AND. The exact match and the prefix match
        /// ignore case; the substring match is case-sensitive.
        /// </summary>
        public async Task<List<Endpoint>> GetEndpointsDetailsAsync(string domainEntities,
            byte[] endpointGroupId = null,
            string computerName = null,
            string computerNameStartsWith = null,
            string computerNameContains = null)
        {
            using (var table = await _databaseWrapper.ExecuteDataTableSqlAsync(
                "[dbo].[Nodes_SelectDetailedInformationByDomain]", null, new List<SqlParameter>
                {
                    new SqlParameter("@DomainEntities", domainEntities),
                    new SqlParameter("@EndpointGroupId", endpointGroupId)
                }))
            {
                var query = table.AsEnumerable();
                if (!string.IsNullOrWhiteSpace(computerName))
                {
                    query = query.Where(r => r["ComputerName"].ToString().Equals(computerName, StringComparison.InvariantCultureIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(computerNameStartsWith))
                {
                    query = query.Where(r => r["ComputerName"].ToString().StartsWith(computerNameStartsWith, StringComparison.InvariantCultureIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(computerNameContains))
                {
                    query = query.Where(r => r["ComputerName"].ToString().Contains(computerNameContains));
                }

                var endpooints = new List<Endpoint>();
                // The lazy query is enumerated here, inside the using block, because the rows
                // belong to the table that is disposed when the block ends.
                foreach (var row in query)
                {
                    // Rows that fail to parse come back as null and are left out of the list.
                    var end = ParseDataRowToEndpointModel(row);
                    if (end != null)
                        endpooints.Add(end);
                }

                return endpooints;
            }
        }

        /// <summary>
        /// Maps one detailed row into a full Endpoint. Identity, agent and network data come from
        /// the node blob, group data from the policy blob, and connection, power, brand, CIRA and
        /// neighbor data from row columns. Any exception during the mapping is logged with the
        /// whole row's values and turns into null.
        /// </summary>
        private Endpoint ParseDataRowToEndpointModel(DataRow row)
        {
            try
            {
                if (row == null)
                    return null;

                var endpoint = new Endpoint();
                byte[] meshData = row.IsNull("MeshData") ? null : (byte[])row["MeshData"];
                byte[] nodeData = row.IsNull("NodeData") ? null : (byte[])row["NodeData"];

                PolicyInfoBlock mi = PolicyInfoBlock.Unserialize(meshData);
                NodeInfoBlock ni = NodeInfoBlock.Unserialize(nodeData);

                endpoint.AgentLocalAdminMode = ni.LocalAdminMode;
                endpoint.AgentVersion = ni.ComputerInfo.AgentVersionString;
                endpoint.AgentType = ni.ComputerInfo.AgentTypeString;
                endpoint.ComputerName = row["ComputerName"].ToString();
                endpoint.Fqdn = ni.ComputerInfo.Fqdn;
                endpoint.IsConnected = (int)row["ServerConnectionState"] != 0;
                endpoint.EndpointId = ni.NodeIdHex;
                endpoint.OperatingSystem = WebTools.GetNiceOsStringLong(ni);
                endpoint.PlatformType = (short)row["PlatformType"];
                endpoint.EndpointGroupId = mi.PolicyIdHex;
                endpoint.EndpointGroupName = mi.Name;
                endpoint.PowerState = ParseAgentPowerStateToEndpointPowerState((AgentPowerStates)row["PowerState"]);
                endpoint.PowerStateUpdate = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["PowerStateUpdate"]);
                endpoint.LastUpdate = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["LastUpdate"]);
                // A null Brand column maps to BrandIdentity.Unknown; otherwise the value is read
                // as a short and cast.
                endpoint.Brand = row.IsNull("Brand") ? BrandIdentity.Unknown : (BrandIdentity)(short)row["Brand"];
                endpoint.NetworkInterfaces = ParseNetworkInterfaces(ni);

                // Check if we have a Intel AMT MEInfo
                if (ni.MeInfo != null)
                {
                    // The blob's firmware build number is replaced by the row's only when the blob
                    // holds zero and the row has a value.
                    if (ni.MeInfo.FwBuildNumber == 0 && !row.IsNull("FwBuildNumber"))
                    {
                        ni.MeInfo.FwBuildNumber = (uint?)row["FwBuildNumber"] ?? 0;
                    }

                    var meInfo = new MEInfo
                    {
                        CiraEnabled = (int)row["CiraConnectionState"] != 0,
                        IsEHBC = ni.MeInfo.IsEhbc(),
                        MEFWBuildNumber = (int)ni.MeInfo.FwBuildNumber,
                        AmtProvisioningMode = ni.MeInfo.ProvisioningMode,
                        AmtProvisioningState = row.IsNull("ProvisioningState")
                            ? ni.MeInfo.ProvisioningState
                            : (IntelAmtProvisioningState)(short)row["ProvisioningState"],
                        AmtControlMode = GetAmtControlModeFromFlags(ni.MeInfo.Flags),
                        VersionString = ni.MeInfo.VersionString,
                        IsAmtEnabled = ni.MeInfo.IsAmtEnabled(),
                        MEVersion = $"{ni.MeInfo.VersionString}.{ni.MeInfo.FwBuildNumber}",
                        IsAmtVersionValid = ni.IsIntelFwValid(),
                        Version = ni.MeInfo.Version,
                        HardwareManagementCompatibility = GetHardwareManagementCompatibility(endpoint.AgentVersion, ni.MeInfo.Sku)
                    };

                    endpoint.MEInfo = meInfo;
                    // Both CiraEnabled and IsCiraConnected come from the same CiraConnectionState
                    // column here, while GetEndpointByIdAsync derives them from two separate
                    // lookups.
                    endpoint.IsCiraConnected = (int)row["CiraConnectionState"] != 0;
                }

                endpoint.NeighborsCount = (int)row["NeighborsCount"];

                return endpoint;
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"Could not parse the database record, Endpoint skipped - Data row: {{ {string.Join(", ", row.ItemArray)} }} - Message: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Maps one row into an EndpointSummary and returns null, after logging, when either blob
        /// does not deserialize or any step throws. Fields under ME info are left unset for nodes
        /// without ME info.
        /// </summary>
        private EndpointSummary ParseDataRowToSummaryModel(DataRow row)
        {
            try
            {
                if (row == null)
                    return null;

                var endpoint = new EndpointSummary();
                byte[] meshData = row.IsNull("MeshData") ? null : (byte[])row["MeshData"];
                byte[] nodeData = row.IsNull("NodeData") ? null : (byte[])row["NodeData"];

                PolicyInfoBlock mi = PolicyInfoBlock.Unserialize(meshData);
                NodeInfoBlock ni = NodeInfoBlock.Unserialize(nodeData);

                if (mi == null || ni == null)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $"Could not unserialize endpoint data - NodeData or MeshData is null");
                    return null;
                }

                endpoint.AgentVersion = (int?)row["AgentVersion"];
                endpoint.AgentIdentifier = (int?)row["AgentIdentifier"];
                endpoint.ComputerName = row["ComputerName"].ToString().Trim();
                endpoint.Fqdn = ni.ComputerInfo.Fqdn;
                endpoint.IsConnected = (int)row["ServerConnectionState"] != 0;

                // A null MEVersion becomes an empty string rather than null, unlike the DTO-based
                // summary overload, which uses null.
                endpoint.MEVersion = row.IsNull("MEVersion") ? "" : ((string)row["MEVersion"]).Trim();
                endpoint.NodeIdentity = (int)row["NodeIdentity"];
                endpoint.IsAmtVersionValid = ni.IsIntelFwValid();
                endpoint.EndpointId = ni.NodeIdHex;

                endpoint.PlatformType = (short)row["PlatformType"];
                endpoint.EndpointGroupId = mi.PolicyIdHex;
                endpoint.EndpointGroupName = mi.Name;
                endpoint.PowerState = ParseAgentPowerStateToEndpointPowerState((AgentPowerStates)row["PowerState"]);
                endpoint.PowerStateUpdate = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["PowerStateUpdate"]);
                endpoint.LastUpdate = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["LastUpdate"]);

                // AmtControlMode
                if (int.TryParse(row["AmtControlMode"].ToString(), out var actrm))
                    endpoint.AmtControlMode = GetAmtControlModeFromFlags((uint)actrm);
                endpoint.Brand = row.IsNull("Brand") ? BrandIdentity.Unknown : (BrandIdentity)(short)row["Brand"];

                // Check if we have a Intel AMT MEInfo
                if (ni.MeInfo == null)
                {
                    return endpoint;
                }

                // The same fallback as in the detailed parser: the row's build number is used only
                // when the blob reports zero.
                if (ni.MeInfo.FwBuildNumber == 0 && !row.IsNull("FwBuildNumber"))
                {
                    ni.MeInfo.FwBuildNumber = (uint?)row["FwBuildNumber"] ?? 0;
                }

                endpoint.MEFWBuildNumber = (int)ni.MeInfo.FwBuildNumber;
                endpoint.AmtProvisioningMode = ni.MeInfo.ProvisioningMode;
                endpoint.AmtProvisioningState = row.IsNull("ProvisioningState")
                    ? ni.MeInfo.ProvisioningState
                    : (IntelAmtProvisioningState)(short)row["ProvisioningState"];

                return endpoint;
            }
            catch (Exception e)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"Could not parse the database record, Endpoint skipped - Data row: {{ {string.Join(", ", row.ItemArray)} }} - Message: {e.Message}");
                return null;
            }
        }

        private static List<NetworkInterface> ParseNetworkInterfaces(NodeInfoBlock nodeInfoBlock)
        {
            var networkInterface = new List<NetworkInterface>();
            nodeInfoBlock.LocalInterfaces.ToList().ForEach(x => networkInterface.Add(new NetworkInterface
            {
                DnsSuffix = string.IsNullOrWhiteSpace(x.Fqdn) ? null : x.Fqdn,
                Gateway = x.Gateway.ToString(),
                IPv4Address = x.Address.ToString() == "0.0.0.0" ? null : x.Address.ToString(),
                IPv6Address = x.Address6.ToString() == "::" ? null : x.Address6.ToString(),
                Mac = TaldaVel.MeshAgent.MeshUtils.BytesToHex(x.Mac),
                GatewayMac = TaldaVel.MeshAgent.MeshUtils.BytesToHex(x.GatewayMac),
                Subnet = x.Subnet.ToString() == "0.0.0.0" ? null : x.Subnet.ToString()
            }));

            return networkInterface;
        }

        /// <summary>
        /// Same batching and status sorting as the summary overload taking endpoint IDs, but each
        /// Success row is parsed into a full Endpoint.
        /// </summary>
        public async Task<EndpointListDto<Endpoint>> GetEndpointDetailsAsync(string domainEntities, IEnumerable<byte[]> endpointIds)
        {
            var result = new EndpointListDto<Endpoint>();
            using (var table = await _databaseWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_GetEndpointListById]", null,
                new List<SqlParameter>()
                {
                    new SqlParameter("@DomainEntities", domainEntities),
                    new SqlParameter("@EndpointIds", EnumerableOfByteArrayToDataTable(endpointIds))
                }))
            {
                foreach (var row in table.AsEnumerable())
                {
                    switch ((int)row["Status"])
                    {
                        case (int)EndpointOpStatus.Success:
                            var rowResult = ParseDataRowToEndpointModel(row);
                            if (rowResult != null)
                            {
                                result.Accepted.Add(rowResult);
                            }
                            else
                            {
                                result.InternalServerError.Add((string)row["NodeID"]);
                            }
                            break;
                        case (int)EndpointOpStatus.UserNotAssociatedToEndpointError:
                            result.Forbidden.Add((string)row["NodeID"]);
                            break;
                        case (int)EndpointOpStatus.EndpointNotFoundError:
                            result.NotFound.Add((string)row["NodeID"]);
                            break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the one-column table that the ID-list stored procedure receives as a table-valued
        /// parameter. Each input array becomes one row in order; duplicates are kept and an empty
        /// input gives an empty table.
        /// </summary>
        private static DataTable EnumerableOfByteArrayToDataTable(IEnumerable<byte[]> byteArrayList)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("ID", typeof(byte[]));
            foreach (var byteArray in byteArrayList)
            {
                dataTable.Rows.Add(byteArray);
            }

            return dataTable;
        }

        /// <summary>
        /// Picks the first session that is either Initialized or Connected and sends a stop signal
        /// naming that session and the acting user. When none matches, nothing is sent; any further
        /// active sessions are not touched.
        /// </summary>
        public async Task StopActiveUsbrSession(byte[] endpointIdBytes, Guid userId)
        {
            var usbrSessions = await _usbrSessionRepo.GetUsbrSessionByEndpointId(endpointIdBytes);
            var activeUsbrSession =
                usbrSessions.Find(session => (session.SessionState == UsbrSessionState.Initialized) ||
                                             (session.SessionState == UsbrSessionState.Connected));
            if (activeUsbrSession != null)
            {
                _usbrSessionWebApiRepo.SendUsbrStopSessionSignal(new UsbrStopData()
                {
                    UsbrSessionId = activeUsbrSession.UsbrSessionId,
                    UserId = userId
                });
            }
        }

        public void DeleteEndpoint(byte[] endpointIdBytes)
        {
            // Runs synchronously through the static database helper, not through the injected
            // wrapper.
            MeshDatabase.ExecuteNonQuerySql("[dbo].[Node_DeleteInformationFromSystem]", null,
                new List<SqlParameter> { new SqlParameter("@EndpointId", endpointIdBytes) });
        }

        /// <summary>
        /// Check if the Intel AMT firmware version is valid
        /// </summary>
        /// <param name="meVersion"></param>
        /// <param name="meFWBuildNumber"></param>
        /// <returns></returns>
        public bool? IsAmtVersionValid(string meVersion, int? meFWBuildNumber)
        {
            // Null means "cannot tell": a blank version or a missing build number gives null
            // instead of false.
            if (string.IsNullOrWhiteSpace(meVersion) || !meFWBuildNumber.HasValue)
            {
                return null;
            }

            return TaldaVel.MeshAgent.MeshUtils.CheckIntelFWValid(meVersion, (int)meFWBuildNumber);
        }

        /// <summary>
        /// Check and update ME Firmware build number and provisioning state from the database if necessary
        /// </summary>
        /// <param name="ni"></param>
        public void EnsureValidFwBuildNumber(ref NodeInfoBlock ni)
        {
            // Patches the node's ME info in place from the AMT table. It does nothing when the
            // node has no ME info or when the query does not return exactly one row.
            if (ni.MeInfo != null)
            {
                using (var table = _databaseWrapper.ExecuteDataTableSql("[dbo].[IntelAmt_SelectMore]", null,
                    new List<SqlParameter> { new SqlParameter("@NodeId", ni.NodeID) }))
                {
                    if ((table.Rows != null) && (table.Rows.Count == 1))
                    {
                        var row = table.Rows[0];

                        // A stored provisioning state always overwrites the blob's value, whether
                        // or not the blob already had one.
                        if (row.Table.Columns.Contains("ProvisioningState") &&
                            row["ProvisioningState"] != DBNull.Value)
                        {
                            var ps = (IntelAmtProvisioningState)(short)row["ProvisioningState"];
                            ni.MeInfo.ProvisioningState = ps;
                        }

                        // The build number is filled only when the blob holds zero, and only with
                        // a non-zero stored value. For example, a blob value of 0 and a stored
                        // 2049 becomes 2049, while a stored 0 leaves it at 0.
                        if (ni.MeInfo.FwBuildNumber == 0 && row.Table.Columns.Contains("FwBuildNumber") &&
                            row["FwBuildNumber"] != DBNull.Value)
                        {
                            var fwBuildNumber = (int)row["FwBuildNumber"];
                            if (fwBuildNumber != 0)
                            {
                                ni.MeInfo.FwBuildNumber = (uint)fwBuildNumber;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check if an Intel® ME (AMT) Firmware is valid for USB Redirect with CIRA
        /// </summary>
        /// <param name="meVersion"></param>
        /// <returns></returns>
        public bool IsValidFirmwareForUsbrWithCira(string meVersion)
        {
            return TaldaVel.MeshAgent.MeshUtils.TryIsIntelFirmwareValidForUsbrCira(meVersion);
        }

        /// <summary>
        /// Returns false when WebTools yields no node block, whatever its own result was. Otherwise
        /// the firmware data are patched before WebTools' result is returned.
        /// </summary>
        public bool GetNodeInformationWrapper(byte[] endpointIdBytes, out PolicyInfoBlock mi, out NodeInfoBlock ni)
        {
            var ret = WebTools.GetNodeInformation(endpointIdBytes, out mi, out ni);

            if (ni == null)
            {
                return false;
            }

            EnsureValidFwBuildNumber(ref ni);
            return ret;
        }

        public IEnumerable<string> GetNodeNameWrapper(List<byte[]> endpointIdBytesList)
        {
            return WebTools.GetNodeNames(endpointIdBytesList);
        }

        /// <summary>
        /// Checks for the node row through the entity model; the context is disposed before the
        /// result is returned.
        /// </summary>
        public async Task<bool> Exists(byte[] endpointId)
        {
            var exists = false;
            using (var dbcontext = new EmaEntityDataModel())
            {
                exists = await dbcontext.Nodes.AnyAsync(n => n.NodeID == endpointId);
            }
            
            return exists;
        }

        /// <summary>
        /// Joins the user's domain identities with commas and no spaces. For example, three
        /// identities give "a,b,c", one gives "a", and none gives an empty string.
        /// </summary>
        public string GetAllDomainIdentitiesToStr(string username)
        {
            var user = IdentityWebTools.GetUser(username);
            var domainIdentities = WebTools.GetAllDomainIdentities(user);

            var sb = new StringBuilder();
            foreach (var domainIdentity in domainIdentities)
            {
                if (sb.Length > 0)
                {
                    sb.Append(",");
                }

                sb.Append(domainIdentity.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Bit 2 is tested before bit 4, so it takes precedence. For example, flags 6 (both bits)
        /// gives Client, 4 gives Admin, and 0 or null gives Notprovisioned.
        /// </summary>
        public IntelAmtControlMode GetAmtControlModeFromFlags(uint? flags)
        {
            var amtControlMode = IntelAmtControlMode.Notprovisioned; // Pre provisioning state, before CCM/ACM are set in the flags
            if ((flags.GetValueOrDefault() & 2) != 0) // Activated in client control mode
            {
                amtControlMode = IntelAmtControlMode.Client;
            }
            else
            {
                if ((flags.GetValueOrDefault() & 4) != 0) // Activated in admin control mode
                {
                    amtControlMode = IntelAmtControlMode.Admin;
                }
            }

            return amtControlMode;
        }

        /// <summary>
        /// Both counts must be present in the returned dictionary; if either key is missing, a
        /// plain Exception is thrown instead of a partial result.
        /// </summary>
        public async Task<EndpointSummaryCount> GetEndpointSummaryCountsAsync(string domainEntities)
        {
            var endpointCountPerDomain = await NodeManager.GetEndpointCountsAsync(domainEntities);
            bool endpointsCountParsed = endpointCountPerDomain.TryGetValue("EndpointsCount", out var endpointsCount);
            bool provisionedEndpointsCountParsed = endpointCountPerDomain.TryGetValue("ProvisionedEndpointsCount", out var provisionedEndpointsCount);
            if (!endpointsCountParsed || !provisionedEndpointsCountParsed)
            {
                throw new Exception("Could not parse endpoint count values");
            }

            return new EndpointSummaryCount
            {
                EndpointsCount = endpointsCount,
                ProvisionedEndpointsCount = provisionedEndpointsCount
            };
        }
    }
}
