/*
 * Reads and writes AMT data for an endpoint: TLS certificate hashes, connection info, endpoints
 * sharing a hardware id, provisioning records and the stored admin password. Most methods call a
 * named stored procedure through MeshDatabase with the endpoint's byte-array id and map the first
 * row or all rows. GetAmtAdminCredential goes through AMTProvision instead and decrypts with
 * EmaUtils, and IsTlsOnly reads the nodes table directly through DBCore and unserializes the
 * stored block. No method here catches exceptions, so database errors reach the caller.
 */
using MeshServersCommon.Manageability.AMT.Provision;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.Manageability.AMT.Model;
using Newtonsoft.Json;
using MeshInterface;

namespace MeshServersCommon.code.DB.Repositories
{
    public class AmtDataRepository : IAmtDataRepository
    {
        private const string GetAmtTlsServerCertificateHashSpName = "[dbo].[usp_EndpointConnectInfo_GetCertHash]";
        private const string GetEndpointConnectInfoSpName = "[dbo].[USP_GetEndpointConnectInfo]";
        private const string GetDuplicatedEndpointsSpName = "[dbo].[USP_GetDuplicatedEndpointsByHwid]";
        private const string SetAmtTlsServerCertificateHashSpName = "[dbo].[usp_EndpointConnectInfo_StoreCertHash]";
        private const string AmtSetupCopySpName = "[dbo].[USP_AmtSetup_Copy]";
        /// <summary>
        /// Kept in one constant because the column is read twice, once for the DBNull check and
        /// once for the cast.
        /// </summary>
        private const string RomCaHashColumnName = "RomCaHash";
        private const string SelectProvisioningRecordSpName = "[dbo].[USP_SelectProvisioningRecord]";

        /// <summary>
        /// Decrypts the admin password taken from the provisioning settings.
        /// </summary>
        private readonly EmaUtils _emaUtils = new EmaUtils();

        /// <summary>
        /// Null when the endpoint has no row; a DBNull hash becomes an empty string through
        /// ToString.
        /// </summary>
        public string GetAmtTlsServerCertificateHash(byte[] endpointId)
        {
            using (var atchDatatable = MeshDatabase.ExecuteDataTableSql(
                GetAmtTlsServerCertificateHashSpName,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@NodeId", endpointId)
                }))
            {
                return atchDatatable.Rows.Count > 0 ? atchDatatable.Rows[0]["CertHash"].ToString() : null;
            }
        }

        /// <summary>
        /// An empty string stands for no credential, both when no provisioning record is found and
        /// when its state is neither Completed nor PendingAgentPush.
        /// </summary>
        public string GetAmtAdminCredential(byte[] endpointId)
        {
            string amtPwd = null;

            if (!AMTProvision.GetAmtProvisioningRecord(ref amtPwd, endpointId,
                out var state, out var settings,out var profileId, out var _))
            {
                return string.Empty;
            }

            if (state != AmtProvisioningKeyState.Completed && state != AmtProvisioningKeyState.PendingAgentPush)
            {
                return string.Empty;
            }

            // The password is taken from the "AP" entry of the parsed settings and is stored
            // encrypted.
            var keys = AMTProvision.ParseSettings(settings);
            return _emaUtils.DecryptPassword((string)keys["AP"]);
        }

        /// <summary>
        /// Null when no row matches; Realm and CertHash become empty strings on DBNull, while
        /// RomCaHash becomes null.
        /// </summary>
        public EndpointConnectInfo GetEndpointConnectInfo(byte[] endpointId)
        {
            EndpointConnectInfo endpointConnectInfo = null;
            using (var connectInfoDataTable = MeshDatabase.ExecuteDataTableSql(
                GetEndpointConnectInfoSpName,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@NodeId", endpointId)
                }
            ))
            {
                if (connectInfoDataTable.Rows.Count > 0)
                {
                    endpointConnectInfo = new EndpointConnectInfo
                    {
                        NodeId = (byte[])connectInfoDataTable.Rows[0]["NodeID"],
                        Realm = connectInfoDataTable.Rows[0]["Realm"].ToString(),
                        CertHash = connectInfoDataTable.Rows[0]["CertHash"].ToString(),
                        RomCaHash = connectInfoDataTable.Rows[0][RomCaHashColumnName] == DBNull.Value ? null : (byte[])connectInfoDataTable.Rows[0][RomCaHashColumnName]
                    };
                }
            }

            return endpointConnectInfo;
        }

        /// <summary>
        /// One entry per returned row, and an empty list when none match; a DBNull Hwid maps to
        /// null, but LastUpdate is cast directly.
        /// </summary>
        public List<EndpointIds> GetEndpointIdsList(byte[] endpointId)
        {
            var endpointsList = new List<EndpointIds>();
            using (var endpointsView = MeshDatabase.ExecuteDataTableSql(
                GetDuplicatedEndpointsSpName,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@NodeId", endpointId)
                }
            ))
            {
                for (var idx = 0; idx < endpointsView.Rows.Count; ++idx)
                {
                    var endpoint = new EndpointIds {
                        NodeId = (byte[]) endpointsView.Rows[idx]["NodeID"],
                        Hwid = endpointsView.Rows[idx]["Hwid"] != DBNull.Value
                            ? (Guid?)endpointsView.Rows[idx]["Hwid"]
                            : null,
                        LastUpdate = (DateTime) endpointsView.Rows[idx]["LastUpdate"]
                    };
                    endpointsList.Add(endpoint);
                }
            }

            return endpointsList;
        }

        public void SetEndpointConnectTlsHash(byte[] endpointIdBytes, string hash)
        {
            MeshDatabase.ExecuteNonQuerySql(
                SetAmtTlsServerCertificateHashSpName,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@nodeId", endpointIdBytes),
                    new SqlParameter("@hash", hash)
                }
            );
        }

        /// <summary>
        /// The copied record always gets the CleanupNeeded adoption state, while the caller
        /// supplies the record state.
        /// </summary>
        public void CopyProvisioningRecord(byte[] oldEndpointId, byte[] newEndpointId, int? amtProfileId,
            AmtProvisioningKeyState amtSetupRecordState)
        {
            // A missing profile id is sent as DBNull.Value so the parameter carries SQL NULL; the
            // cast to object lets both branches share a type. Example: null gives DBNull, and 5
            // gives a boxed 5.
            object profileDbValue = amtProfileId.HasValue ? (object) amtProfileId : DBNull.Value;

            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@OldEndpointId", oldEndpointId),
                new SqlParameter("@NewEndpointId", newEndpointId),
                new SqlParameter("@ProfileId", profileDbValue),
                new SqlParameter("@RecordState", amtSetupRecordState),
                new SqlParameter("@AdoptionState", AmtSetupRecord.EndpointAdoptionState.CleanupNeeded),
            };

            MeshDatabase.ExecuteNonQuerySql(AmtSetupCopySpName, null, parameters);
        }

        /// <summary>
        /// True when the select returns at least one row for the endpoint.
        /// </summary>
        public bool HasProvisioningRecord(byte[] endpointId)
        {
            using (var dtbl = MeshDatabase.ExecuteDataTableSql(
                SelectProvisioningRecordSpName,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@EndpointId", endpointId)
                }))
            {
                return dtbl.Rows.Count > 0;
            }
        }

        /// <summary>
        /// Waits on the query through Result and returns false for no row, NULL NodeData, or a
        /// block without MeInfo.
        /// </summary>
        public bool IsTlsOnly(byte[] NodeId)
        {
            byte[] bytes = null;

            string query = @"SELECT NodeData FROM nodes WHERE NodeID = @NodeId";
            using (SqlCommand cmd = new SqlCommand(query))
            {
                cmd.Parameters.AddWithValue("@NodeId", NodeId);
                using (var dbc = DBCore.ExecuteQuerySafe(cmd).Result)
                {
                    // Read must succeed before GetSqlBytes, so the HasRows and Read checks guard
                    // against an empty result.
                    if (dbc.DbDataReader == null || !dbc.DbDataReader.HasRows || !dbc.DbDataReader.Read())
                    {
                        return false;
                    }

                    bytes = dbc.DbDataReader.IsDBNull(0) ? null : dbc.DbDataReader.GetSqlBytes(0).Value;

                    dbc.DbDataReader.Close();
                }
            }

            NodeInfoBlock nodeInfoBlock = null;

            // A null block from Unserialize also ends in false through the next check.
            if (bytes != null)
                nodeInfoBlock = NodeInfoBlock.Unserialize(bytes);

            if (nodeInfoBlock != null && nodeInfoBlock.MeInfo != null)
                return nodeInfoBlock.MeInfo.TlsOnly;

            return false;

        }
    }
}
