/*
 * Forwards CRL retrieval, user lock and unlock, and stored-procedure calls to the static
 * MeshDatabase. It also runs one inline query through DBCore to find a particular user id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Wrappers
{
    public class MeshDatabaseWrapper : IMeshDatabaseWrapper
    {
        public byte[] GetCrl()
        {
            return MeshDatabase.GetCrl();
        }

        /// <summary>
        /// Blocks on DBCore.ExecuteQuerySafe and returns the UserId of the first row read, even
        /// when several rows match. Guid.Empty is returned when no row matches.
        /// </summary>
        public Guid GetRootGlobalAdmin()
        {
            const string cmdGetRootGaId =
                "SELECT UserId FROM [Security].[Users] WHERE CreatedBy = CAST(0x0 AS UNIQUEIDENTIFIER) and UserId <> CAST(0x0 AS UNIQUEIDENTIFIER) and ADGroupId Is Null";

            using (var cmd = new SqlCommand(cmdGetRootGaId))
            {
                using (var dbWrap = DBCore.ExecuteQuerySafe(cmd).Result)
                {
                    if (dbWrap.DbDataReader.Read())
                    {
                        return dbWrap.DbDataReader.GetGuid(0);
                    }
                }
            }

            return Guid.Empty;
        }

        public void UnlockUser(Guid uid)
        {
            MeshDatabase.UnlockUser(uid);
        }

        /// <summary>
        /// The default lockOutEndDateUtc is DateTime.MinValue; MeshDatabase.LockUser decides how
        /// that value is treated.
        /// </summary>
        public void LockUser(Guid uid, DateTime lockOutEndDateUtc = default(DateTime))
        {
            MeshDatabase.LockUser(uid, lockOutEndDateUtc);
        }

        public async Task<DataTable> ExecuteDataTableSqlAsync(string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            // Forwards the procedure name, timeout and parameters to MeshDatabase unchanged; the
            // caller owns and disposes the returned table.
            return await MeshDatabase.ExecuteDataTableSqlAsync(storedProcedureName, commandTimeout, parameters);
        }

        public DataTable ExecuteDataTableSql(string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            return MeshDatabase.ExecuteDataTableSql(storedProcedureName, commandTimeout, parameters);
        }
    }
}
