/*
 * Reads and deletes endpoint records through stored procedures, returning tenant ids, CIRA and
 * reachability flags, swarm server ports and the unpacked policy and node info blocks for an
 * endpoint. Every query binds the endpoint id bytes as @NodeId, except the delete, which uses
 * @EndpointId. GetEndpointInformation reads two binary columns, deserializes them in
 * UnpackBinaryData and then overlays AMT provisioning state and firmware build number from a
 * separate query. IsAmtReachableAsync builds on IsCiraConnectedAsync, and FindBestSwarmServer
 * falls back to the endpoint group manager when no AMT link is recorded.
 */
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Repositories
{
    public class EndpointRepository : IEndpointRepository
    {
        /// <summary>
        /// Used only by FindBestSwarmServer for peer link lookups; it is built once per repository
        /// instance with a null constructor argument.
        /// </summary>
        private readonly IEndpointGroupManager _endpointGroupManager = new EndpointGroupManager(null);

        /// <summary>
        /// The basic information procedure serves both GetEndpointInformation and
        /// IsEndpointExistingAsync, and the top cert hash procedure serves both CIRA checks.
        /// </summary>
        private const string SelectTenantIdByEndpointIdSp = "[dbo].[USP_Nodes_SelectTenantByEndpointId]";
        private const string SelectTopCertHashSp = "[dbo].[AmtLinks_SelectTopCertHash]";
        private const string SelectAmtInfoByEndpointIdSp = "[dbo].[IntelAmt_SelectMore]";
        private const string SelectBasicEndpointInfoSp = "[dbo].[Node_SelectBasicInformation]";
        private const string SelectBasicEndpointInfoByIdSp = "[dbo].[Nodes_SelectBasicInformationByNodeId]";
        private const string DeleteNodeInformationFromSystemSpName = "[dbo].[Node_DeleteInformationFromSystem]";

        /// <summary>
        /// Returns the TenantId of the first row, parsed from its string form; Guid.Empty comes
        /// back when no row is returned or the value does not parse, for example a DBNull column,
        /// whose string is empty.
        /// </summary>
        public async Task<Guid> GetTenantFromEndpoint(byte[] endpointId)
        {
            using (DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(SelectTenantIdByEndpointIdSp, 
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointId)
                    }))
            {
                Guid tenantId = Guid.Empty;
                if (dt.Rows.Count > 0)
                {
                    if (!Guid.TryParse(dt.Rows[0]["TenantId"].ToString(), out tenantId))
                    {
                        tenantId = Guid.Empty;
                    }
                }
                return tenantId;
            }
        }

        /// <summary>
        /// True when the top cert hash procedure returns any row for the endpoint; the row contents
        /// are not read.
        /// </summary>
        public async Task<bool> IsCiraConnectedAsync(byte[] endpointId)
        {
            using (DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(SelectTopCertHashSp,
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointId)
                    }))
            {
                return dt.Rows.Count > 0;
            }
        }

        /// <summary>
        /// Blocking twin of IsCiraConnectedAsync with the same procedure and the same any-row rule.
        /// </summary>
        public bool IsCiraConnected(byte[] endpointId)
        {
            using (DataTable dt = MeshDatabase.ExecuteDataTableSql(SelectTopCertHashSp,
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointId)
                    }))
            {
                return dt.Rows.Count > 0;
            }
        }

        /// <summary>
        /// Returns a server port for reaching the endpoint and may set oob to true. A recorded AMT
        /// link is tried first when oob is already set or the port lies in 16992 to 16995
        /// inclusive, and a nonzero link wins and marks the call out of band. Otherwise the manager
        /// picks a peer link, excluding the endpoint when oob is set and targeting it when not.
        /// Example: oob false, port 16993, GetAmtLink returns 0, so oob stays false and the
        /// target-endpoint lookup runs.
        /// </summary>
        public ushort FindBestSwarmServer(Guid userId, string userName, byte[] endpointId, ref bool oob, int port)
        {
            if (oob || (port >= 16992 && port <= 16995))
            {
                ushort localmps = MeshDatabase.GetAmtLink(endpointId, port);

                if (localmps != 0)
                {
                    oob = true;
                    return localmps;
                }
            }

            if (oob)
            {
                return _endpointGroupManager.GetPeerLinkByUserIdAndNotEndpointId(endpointId, userId, true);
            }
            else
            {
                return _endpointGroupManager.GetPeerLinkByUserIdAndTargetEndpointId(endpointId, userId, true);
            }
        }

        /// <summary>
        /// Returns true only when both binary columns were present and both deserialized to
        /// non-null objects; when no row exists both outputs stay null.
        /// </summary>
        public bool GetEndpointInformation(byte[] endpointId, out MeshInterface.PolicyInfoBlock endpointGroupPolicyInfo, out MeshInterface.NodeInfoBlock endpointInfo)
        {
            endpointGroupPolicyInfo = null;
            endpointInfo = null;

            byte[] meshDataBytes;
            byte[] nodeDataBytes;
            using (DataTable dt = DBCore.ExecuteDataTableSql(SelectBasicEndpointInfoSp,
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointId)
                    }))
            {
                //Check if returned rows are valid
                if (dt == null || dt.Rows.Count == 0)
                    return false;

                //Get Policy information
                meshDataBytes = dt.Rows[0].IsNull("MeshData") ? null : (byte[])dt.Rows[0]["MeshData"];
                nodeDataBytes = dt.Rows[0].IsNull("NodeData") ? null : (byte[])dt.Rows[0]["NodeData"];
            }
            (endpointGroupPolicyInfo, endpointInfo) = UnpackBinaryData(meshDataBytes, nodeDataBytes);
            // Runs before the null check, so a node info block with ME info gets the AMT table
            // values even when the policy block is missing.
            FixProvisionStateAndFwBuildNumber(ref endpointInfo);
            if ((endpointGroupPolicyInfo != null) && (endpointInfo != null)) return true;
            
            return false;
        }

        /// <summary>
        /// Both lookups are awaited in turn before combining, so the neighbors query runs even when
        /// CIRA is connected; reachable means a cert hash row exists or at least one neighbor is
        /// counted.
        /// </summary>
        public async Task<bool> IsAmtReachableAsync(byte[] endpointIdBytes)
        {
            bool isCiraConnected = await IsCiraConnectedAsync(endpointIdBytes).ConfigureAwait(false);
            int neighborsCount = await MeshDatabase.GetNeighborsCount(endpointIdBytes).ConfigureAwait(false);

            return isCiraConnected || neighborsCount > 0;
        }

        /// <summary>
        /// Any row from the basic information procedure counts as existing; a null table counts as
        /// absent.
        /// </summary>
        public async Task<bool> IsEndpointExistingAsync(byte[] endpointIdBytes)
        {
            using (DataTable dt = await DBCore.ExecuteDataTableSqlAsync(SelectBasicEndpointInfoSp,
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointIdBytes)
                    }).ConfigureAwait(false))
            {
                return dt != null && dt.Rows.Count != 0;
            }
        }

        /// <summary>
        /// Turns 2 byte arrays, representing the policy and the basic info of the endpoint, into the respective objects
        /// </summary>
        private (MeshInterface.PolicyInfoBlock endpointGroupPolicyInfo, MeshInterface.NodeInfoBlock endpointInfo) UnpackBinaryData(byte[] endpointGroupData, byte[] endpointData)
        {
            // A null input array leaves the matching output null, which GetEndpointInformation
            // then reports as false.
            MeshInterface.PolicyInfoBlock endpointGroupPolicyInfo = null;
            MeshInterface.NodeInfoBlock endpointInfo = null;

            //Get policy information
            if (endpointGroupData != null)
            {
                endpointGroupPolicyInfo = MeshInterface.PolicyInfoBlock.Unserialize(endpointGroupData);
            }

            //Get Node information
            if (endpointData != null)
            {
                endpointInfo = MeshInterface.NodeInfoBlock.Unserialize(endpointData);
            }
            return (endpointGroupPolicyInfo, endpointInfo);
        }

        /// <summary>
        /// Overlays AMT data onto ni.MeInfo only when the AMT query returns exactly one row. A
        /// non-null stored provisioning state always replaces the current one, but the firmware
        /// build number is filled only when MeInfo holds 0 and the stored value is nonzero; for
        /// example 0 with a stored 1234 becomes 1234, while an existing 900 is kept.
        /// </summary>
        private void FixProvisionStateAndFwBuildNumber(ref MeshInterface.NodeInfoBlock ni)
        {
            if (ni?.MeInfo == null) return;

            using (DataTable dt = DBCore.ExecuteDataTableSql(SelectAmtInfoByEndpointIdSp, 
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", ni.NodeID)
                    }))
            {
                if (dt.Rows.Count != 1) return;

                DataRow document = dt.Rows[0];
                if (document.Table.Columns.Contains("ProvisioningState") && document["ProvisioningState"] != DBNull.Value)
                {
                    // The column is unboxed as a short before the enum cast, so a column of
                    // another integer type would throw here.
                    MeshInterface.IntelAmtProvisioningState provisioningState = (MeshInterface.IntelAmtProvisioningState)(short)document["ProvisioningState"];
                    ni.MeInfo.ProvisioningState = provisioningState;
                }

                if (ni.MeInfo.FwBuildNumber != 0) return;
                if (!document.Table.Columns.Contains("FwBuildNumber") || document["FwBuildNumber"] == DBNull.Value) return;
                int fwBuildNumber = (int)document["FwBuildNumber"];
                if (fwBuildNumber != 0)
                {
                    ni.MeInfo.FwBuildNumber = (uint)fwBuildNumber;
                }
            }
        }

        /// <summary>
        /// Same lookup as GetEndpointInformation but through the by-node-id procedure and without
        /// the AMT overlay, so provisioning state and firmware build number stay as serialized.
        /// </summary>
        public bool GetEndpointInformationByNodeId(byte[] endpointId, out MeshInterface.PolicyInfoBlock endpointGroupPolicyInfo, out MeshInterface.NodeInfoBlock endpointInfo)
        {
            endpointGroupPolicyInfo = null;
            endpointInfo = null;

            byte[] meshDataBytes;
            byte[] nodeDataBytes;
            using (DataTable dt = DBCore.ExecuteDataTableSql(SelectBasicEndpointInfoByIdSp,
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointId)
                    }))
            {
                //Check if returned rows are valid
                if (dt == null || dt.Rows.Count == 0)
                    return false;

                //Get Policy information
                meshDataBytes = dt.Rows[0].IsNull("MeshData") ? null : (byte[])dt.Rows[0]["MeshData"];
                nodeDataBytes = dt.Rows[0].IsNull("NodeData") ? null : (byte[])dt.Rows[0]["NodeData"];
            }
            (endpointGroupPolicyInfo, endpointInfo) = UnpackBinaryData(meshDataBytes, nodeDataBytes);
            if ((endpointGroupPolicyInfo != null) && (endpointInfo != null)) return true;

            return false;
        }

        /// <summary>
        /// No result or row count is returned to the caller.
        /// </summary>
        public void DeleteEndpoint(byte[] endpointIdBytes)
        {
            MeshDatabase.ExecuteNonQuerySql(DeleteNodeInformationFromSystemSpName,
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@EndpointId", endpointIdBytes)
                    });
        }
    }
}
