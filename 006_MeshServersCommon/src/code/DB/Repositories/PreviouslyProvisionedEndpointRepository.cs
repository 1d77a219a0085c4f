/*
 * Reads and deletes previously provisioned endpoint records through stored procedures run by the
 * injected IDBCoreWrapper. Reading maps each result row to a PreviouslyProvisionedEndpoint holding
 * the raw endpoint id bytes and a LastSetup time marked as UTC. Deleting passes the endpoint id as
 * the only parameter.
 */
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DataCast;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Repositories
{
    public class PreviouslyProvisionedEndpointRepository : IPreviouslyProvisionedEndpointRepository
    {
        private const string GetPreviouslyProvisionedEndpointSp = "[dbo].[USP_GetPreviouslyProvisionedEndpoint]";
        private const string DeletePreviouslyProvisionedEndpointProcedureName = "USP_DeletePreviouslyProvisionedEndpointByEndpointId";
        private readonly IDBCoreWrapper _dbCoreWrapper;
        /// <summary>
        /// Created here rather than injected; it is used only to convert LastSetup.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        public PreviouslyProvisionedEndpointRepository(IDBCoreWrapper dbCoreWrapper)
        {
            _dbCoreWrapper = dbCoreWrapper;
        }

        /// <summary>
        /// Returns an empty list when the procedure yields no rows. EndpointId is cast straight to
        /// byte[], so that column must hold binary data or the cast throws.
        /// </summary>
        public async Task<List<PreviouslyProvisionedEndpoint>> GetPreviouslyProvisionedEndpoint()
        {
            List<PreviouslyProvisionedEndpoint> previouslyProvisionedEndpoint = new List<PreviouslyProvisionedEndpoint>();

            using (var dbResultTable = await _dbCoreWrapper.ExecuteDataTableSqlAsync(GetPreviouslyProvisionedEndpointSp))
            {
                if (dbResultTable.Rows.Count > 0)
                {
                    previouslyProvisionedEndpoint.AddRange(dbResultTable.Rows.Cast<DataRow>().Select(dataRow => new PreviouslyProvisionedEndpoint
                    {
                        EndpointId = (byte[])dataRow["EndpointId"],
                        LastSetup = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["LastSetup"])
                    }));
                }
            }

            return previouslyProvisionedEndpoint;
        }

        /// <summary>
        /// Runs the delete through the data-table call and disposes the returned table at once
        /// without reading it.
        /// </summary>
        public void RemovePreviouslyProvisionedEndpoint(byte[] endpointId)
        {
            using (_dbCoreWrapper.ExecuteDataTableSql(DeletePreviouslyProvisionedEndpointProcedureName, parameters: new List<SqlParameter>
            {
                new SqlParameter("@EndpointId", endpointId)
            })) { }
        }
    }
}
