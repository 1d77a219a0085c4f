/*
 * Looks up an endpoint's group policy id. It runs a stored procedure with the node id,
 * unserializes the MeshData column of the first row, and returns the policy id as hex text.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MeshInterface;

namespace MeshServersCommon.code.Endpoint
{
    public class EndpointData : IEndpointData
    {
        private const string SelectNodeBasicInformationSpName = "[dbo].[Node_SelectBasicInformation]";

        /// <summary>
        /// Returns null when no row comes back, when MeshData is a database null, or when
        /// unserializing yields null; any later rows are ignored.
        /// </summary>
        public async Task<string> GetEndpointGroupIdUsingEndpointIdAsync(byte[] endpointIdBytes)
        {
            PolicyInfoBlock endpointGroupPolicyInfo = null;

            var list = new List<SqlParameter>
            {
                new SqlParameter("@NodeId", endpointIdBytes),
            };

            using (var dt = await MeshDatabase.ExecuteDataTableSqlAsync(SelectNodeBasicInformationSpName, null, list))
            {
                if (dt == null || dt.Rows.Count == 0)
                {
                    return null;
                }
                // IsNull catches DBNull, which a direct cast to byte[] would reject with an
                // exception.
                byte[] meshDataBytes = dt.Rows[0].IsNull("MeshData") ? null : (byte[])dt.Rows[0]["MeshData"];
                if (meshDataBytes != null)
                {
                    endpointGroupPolicyInfo = PolicyInfoBlock.Unserialize(meshDataBytes);
                }
            }

            return endpointGroupPolicyInfo?.PolicyIdHex;
        }
    }
}
