/*
 * Declares a narrower database surface with a byte-array lookup, a root admin Guid, and user lock
 * and unlock keyed by Guid. It also repeats the DataTable stored-procedure runners from
 * IDBCoreWrapper with the same optional timeout and parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Wrappers
{
    public interface IMeshDatabaseWrapper
    {
        byte[] GetCrl();
        Guid GetRootGlobalAdmin();
        void UnlockUser(Guid uid);
        /// <summary>
        /// The default new DateTime() equals DateTime.MinValue, because C# needs a compile-time
        /// constant for an optional parameter.
        /// </summary>
        void LockUser(Guid uid, DateTime lockOutEndDateUtc = new DateTime());

        Task<DataTable> ExecuteDataTableSqlAsync(
            string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null
        );

        DataTable ExecuteDataTableSql(
            string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null
        );
    }
}
