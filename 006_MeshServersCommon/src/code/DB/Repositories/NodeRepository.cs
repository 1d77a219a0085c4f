/*
 * Answers two yes or no questions about an endpoint's links through stored procedures. One is
 * whether a CIRA connection to a parent exists. The other is whether peer links with the LinkType
 * and PowerOn values exist. Both methods log exceptions and return false, so a database failure
 * reads the same as no connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace MeshServersCommon.code.DB.Repositories
{
    public class NodeRepository
    {
        private const string GetAmtLinksParentConnectionsSp = "[dbo].[AmtLinks_CheckCiraConnectionToParent]";
        private const int LinkType = 10;
        private const int PowerOn = 0;
        private const string CountPeerLinksByNodeIdAndTypeAndPowerStateSpName = "[dbo].[PeerLinks_SelectCountByNodeIdAndTypeAndPowerState]";

        public bool HasEndpointCiraConnection(byte[] endpointId)
        {
            try
            {
                using (var atlDatatable = MeshDatabase.ExecuteDataTableSql(
                    GetAmtLinksParentConnectionsSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointId)
                    }))
                {
                    // Any returned row counts as a connection; a null table gives false.
                    return atlDatatable != null && atlDatatable.Rows.Count > 0;
                }
            }
            catch (Exception ex)
            {
                var message = "NodeRepository.HasEndpointCiraConnection: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, message);
                return false;
            }
        }

        public bool HasEndpointServerConnection(byte[] endpointId)
        {
            try
            {
                using (DataTable dtbl = MeshDatabase.ExecuteDataTableSql(
                    CountPeerLinksByNodeIdAndTypeAndPowerStateSpName,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", endpointId),
                        new SqlParameter("@Type", LinkType),
                        new SqlParameter("@PowerState", Convert.ToInt32(PowerOn))
                    }))
                {
                    // The first cell is read as the count, so the cast needs an int column. An
                    // empty table throws, and the catch turns that into false.
                    return (int)dtbl.Rows[0][0] > 0;
                }
            }
            catch (Exception ex)
            {
                var message = "NodeRepository.HasEndpointServerConnection: Unexpected exception -Message: " + ex.Message + " StackTrace: " + ex.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, message);
                return false;
            }
        }
    }
}
