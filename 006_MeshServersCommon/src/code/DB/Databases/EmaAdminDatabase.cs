using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;

namespace MeshServersCommon.code.DB.Databases
{
    /// <summary>
    /// Runs the administration stored procedures of the EMA database.
    /// </summary>
    public class EmaAdminDatabase
    {
        /// <summary>
        /// The @Filter values of [dbo].[IntelAmtSetup_SelectProvisioningRecord]: 0 matches by PID
        /// and endpoint, 1 by endpoint, 2 by PID.
        /// </summary>
        public enum FilterIntelAmtSetup
        {
            BYENDPOINTID = 1
        }

        /// <summary>
        /// The rows the stored procedure returns.
        /// </summary>
        public DataTable ExecuteRowsSPRs(string storedProcedureName, List<DbParameter> parameters)
        {
            return MeshDatabase.ExecuteDataTableSql(storedProcedureName, null, parameters.Cast<SqlParameter>().ToList());
        }
    }
}
