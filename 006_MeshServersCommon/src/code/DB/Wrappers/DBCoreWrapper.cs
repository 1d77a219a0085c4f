/*
 * Exposes the static DBCore operations through the IDBCoreWrapper interface, so callers hold an
 * object they can replace instead of calling DBCore directly. Most members forward their arguments
 * unchanged. The exceptions are the synchronous helpers that block on DBCore tasks, a connection
 * test that opens its own SqlConnection, and a settings call that copies only positive values into
 * DBCore. All state lives in static DBCore members, so every instance shares it.
 */
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Wrappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Wrappers
{
    public class DBCoreWrapper : IDBCoreWrapper
    {
        public async Task<DataTable> ExecuteDataTableSqlAsync(string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            return await DBCore.ExecuteDataTableSqlAsync(storedProcedureName, commandTimeout, parameters);
        }

        public DataTable ExecuteDataTableSql(string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            return DBCore.ExecuteDataTableSql(storedProcedureName, commandTimeout, parameters);
        }

        public int ExecuteNonQuerySql(string storedProcedureName, int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            return DBCore.ExecuteNonQuerySql(storedProcedureName, commandTimeout, parameters);
        }

        public async Task<int> ExecuteNonQuerySafeAsync(SqlCommand cmd, bool blocking = false, string extraWarning = "")
        {
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            return await DBCore.ExecuteNonQuerySafe(cmd, blocking, extraWarning).ConfigureAwait(false);
        }

        /// <summary>
        /// Hands back DBCore's task without awaiting it, so any failure shows up when the caller
        /// awaits.
        /// </summary>
        public Task<int> ExecuteNonQuerySafe(SqlCommand c, bool blocking = false, string extraWarning = "")
        {
            return DBCore.ExecuteNonQuerySafe(c, blocking, extraWarning);
        }

        public int ExecuteNonQuery(SqlCommand sqlCmd)
        {
            // Blocks on the task through .Result, so a failure arrives wrapped in an
            // AggregateException.
            return DBCore.ExecuteNonQuerySafe(sqlCmd).Result;
        }

        public DataSet ExecuteDataSetSql(string storedProcedureName,
            string[] tableNames,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            return DBCore.ExecuteDataSetSql(storedProcedureName, tableNames, commandTimeout, parameters);
        }

        public async Task<DBCore.DBWrap> ExecuteQuerySafeAsync(SqlCommand cmd)
        {
            return await DBCore.ExecuteQuerySafe(cmd).ConfigureAwait(false);
        }

        public Task<DBCore.DBWrap> ExecuteQuerySafe(SqlCommand c)
        {
            return DBCore.ExecuteQuerySafe(c);
        }

        public async Task<int> ExecuteNonQuerySafeTransact(List<SqlCommand> commands)
        {
            return await DBCore.ExecuteNonQuerySafeTransact(commands);
        }

        public bool IsDatabaseConnectable(string databaseName, bool isPoolsToBeCleared = false)
        {
            return DBCore.TestDatabaseExistence(databaseName, isPoolsToBeCleared);
        }

        public bool IsDatabaseConnectableNoCatch(string databaseName, bool isPoolsToBeCleared = false)
        {
            return DBCore.TestDatabaseExistenceNoCatch(databaseName, isPoolsToBeCleared);
        }

        public bool IsDatabaseOnRecordConnectable(bool isPoolsToBeCleared = false)
        {
            return DBCore.TestDatabaseConnection(isPoolsToBeCleared);
        }

        public bool IsDbSet()
        {
            return DBCore.IsDbSet();
        }

        public ushort ResetServerId()
        {
            return DBCore.ResetServerId();
        }

        public bool TestDatabaseConnection(bool clearPools = false, bool forDroppingDb = false)
        {
            return DBCore.TestDatabaseConnection();
        }

        /// <summary>
        /// Tests DBCore.DbConnectionString directly. It opens a connection, runs "select 1" and
        /// returns true only when a row is read. Any exception, including a failed Open, yields
        /// false.
        /// </summary>
        public bool TestDefaultDbConnection(bool clearPools = false)
        {
            bool ret = false;

            try
            {
                using (var conn = new SqlConnection(DBCore.DbConnectionString))
                {
                    conn.Open();

                    if (conn.State != ConnectionState.Connecting && conn.State != ConnectionState.Open)
                    {
                        return false;
                    }

                    using (var cmd = new SqlCommand("select 1", conn))
                    {
                        using (var r = cmd.ExecuteReader())
                        {
                            if (r.HasRows && r.Read())
                            {
                                ret = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Catch the Exception and return false
                ret = false;
            }

            // Pool clearing runs after both the success and the exception path; the early return
            // false above leaves the method before reaching it.
            if (clearPools)
            {
                SqlConnection.ClearAllPools();
            }

            return ret;
        }

        public int GetKillSwitch()
        {
            return DBCore.KillSwitch;
        }

        public void SetDbConnectionString(string connString)
        {
            DBCore.SetDbConnectionString(connString);
        }

        /// <summary>
        /// Each value reaches DBCore through a setter that ignores zero or negative input. For
        /// example, SetDbSettings(0, 3, 500, 0, 2) keeps the current max connection count and lock
        /// timeout, and sets 3 retry attempts, a 500 ms hold time and a 2-minute wait time.
        /// </summary>
        public void SetDbSettings(int maxConnectionCount, int retryAttempts, int retryHoldTimeInMilliseconds,
            int lockTimeoutInSeconds, int connectionWaitTimeInMinutes)
        {
            SetDbMaxConnectionCount(maxConnectionCount);
            SetDbRetryAttempts(retryAttempts);
            SetDbRetryHoldTimeInMilliseconds(retryHoldTimeInMilliseconds);
            SetDbLockTimeoutInSeconds(lockTimeoutInSeconds);
            SetDbConnectionWaitTimeInMinutes(connectionWaitTimeInMinutes);
        }

        public int ExecuteScalarCount(SqlCommand sqlCmd)
        {
            // Blocks on the scalar task and unboxes the result to int; a null or a result of any
            // other type makes the cast throw.
            return (int)DBCore.ExecuteScalarSafe(sqlCmd, false).Result;
        }

        /// <summary>
        /// T needs a public parameterless constructor and must implement IDbEntityMapper; DBCore
        /// does the row-to-entity mapping.
        /// </summary>
        public List<T> GetEntitiesFromSqlDb<T>(string storedProcedureName, int? commandTimeout = null,
            List<SqlParameter> dbParameters = null) where T : IDbEntityMapper, new()
        {
            return DBCore.GetEntitiesFromSqlDb<T>(storedProcedureName, commandTimeout, dbParameters);
        }

        public IDataReader ExecuteReaderSql(string storedProcedureName, int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            return DBCore.ExecuteReaderSql(storedProcedureName, commandTimeout, parameters);
        }

        public Task<SqlDataReader> ExecuteReaderSqlAsync(string storedProcedureName, int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            return DBCore.ExecuteReaderSqlAsync(storedProcedureName, commandTimeout, parameters);
        }

        /// <summary>
        /// The connection string parts come back through the out parameters; the bool result is
        /// whatever DBCore returns.
        /// </summary>
        public bool GetConnStrLowerVersion(out string dSource, out string iCatalog, out string uId, out string pass)
        {
            return DBCore.GetConnStrLowerVersion(out dSource, out iCatalog, out uId, out pass);
        }

        public string GetConnStrSettings(out string dSource, out string iCatalog, out string uId, out string pass,
            DBCore.ConnectionType connectionType = DBCore.ConnectionType.ServiceSqlServer)
        {
            return DBCore.GetConnStrSettings(out dSource, out iCatalog, out uId, out pass, connectionType);
        }

        private static void SetDbConnectionWaitTimeInMinutes(int connectionWaitTimeInMinutes)
        {
            // Non-positive input leaves the DBCore field unchanged; the four setters below follow
            // the same rule.
            if (connectionWaitTimeInMinutes <= 0)
            {
                return;
            }

            DBCore.DbConnectionWaitTimeInMinutes = connectionWaitTimeInMinutes;
        }

        private static void SetDbLockTimeoutInSeconds(int lockTimeoutInSeconds)
        {
            if (lockTimeoutInSeconds <= 0)
            {
                return;
            }

            DBCore.DbLockTimeoutInSeconds = lockTimeoutInSeconds;
        }

        private static void SetDbRetryHoldTimeInMilliseconds(int retryHoldTimeInMilliseconds)
        {
            if (retryHoldTimeInMilliseconds <= 0)
            {
                return;
            }

            DBCore.DbRetryHoldTimeInMilliseconds = retryHoldTimeInMilliseconds;
        }

        private static void SetDbRetryAttempts(int retryAttempts)
        {
            if (retryAttempts <= 0)
            {
                return;
            }

            DBCore.DbRetryAttempts = retryAttempts;
        }

        private static void SetDbMaxConnectionCount(int maxConnectionCount)
        {
            if (maxConnectionCount <= 0)
            {
                return;
            }

            DBCore.DbMaxConnectionCount = maxConnectionCount;
        }
    }
}
