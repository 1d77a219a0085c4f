/*
 * Declares the database access surface. It covers stored-procedure runners that return a
 * DataTable, DataSet, reader, row count or mapped entity list, and executors that take an already
 * built SqlCommand. It also has connection checks, server id and kill switch reads, and setters
 * for the connection string and retry settings. Every stored-procedure runner takes the procedure
 * name plus an optional timeout and an optional parameter list, both defaulting to null.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Wrappers
{
    public interface IDBCoreWrapper
    {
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

        int ExecuteNonQuerySql(
            string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null
        );

        /// <summary>
        /// This is the only stored-procedure runner that also takes an array of table names along
        /// with the shared name, timeout and parameters.
        /// </summary>
        DataSet ExecuteDataSetSql(
            string storedProcedureName,
            string[] tableNames,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null
        );

        Task<int> ExecuteNonQuerySafeAsync(
            SqlCommand cmd,
            bool blocking = false,
            string extraWarning = ""
        );

        /// <summary>
        /// Returns a Task like ExecuteNonQuerySafeAsync even though its name has no Async suffix,
        /// so callers must await it to get the count.
        /// </summary>
        Task<int> ExecuteNonQuerySafe(
            SqlCommand c,
            bool blocking = false,
            string extraWarning = ""
        );

        int ExecuteNonQuery(
            SqlCommand sqlCmd
        );

        Task<DBCore.DBWrap> ExecuteQuerySafeAsync(
            SqlCommand cmd
        );

        Task<DBCore.DBWrap> ExecuteQuerySafe(
            SqlCommand c
        );

        bool IsDatabaseConnectable(
            string databaseName,
            bool isPoolsToBeCleared = false
        );

        bool IsDatabaseConnectableNoCatch(
            string databaseName,
            bool isPoolsToBeCleared = false
        );

        bool IsDatabaseOnRecordConnectable(
            bool isPoolsToBeCleared = false
        );

        bool IsDbSet();

        ushort ResetServerId();

        bool TestDatabaseConnection(
            bool clearPools = false,
            bool forDroppingDb = false
        );

        bool TestDefaultDbConnection(
            bool clearPools = false
        );

        int GetKillSwitch();

        void SetDbConnectionString(
            string connString
        );

        /// <summary>
        /// The units are in the parameter names: milliseconds for the retry hold, seconds for the
        /// lock timeout and minutes for the connection wait. Passing 30 meant as seconds into the
        /// minutes slot would wait 60 times longer.
        /// </summary>
        void SetDbSettings(
            int maxConnectionCount,
            int retryAttempts,
            int retryHoldTimeInMilliseconds,
            int lockTimeoutInSeconds,
            int connectionWaitTimeInMinutes
        );

        int ExecuteScalarCount(
            SqlCommand sqlCmd
        );

        /// <summary>
        /// Takes a whole list of commands and returns a single Task&lt;int&gt;, not one count per
        /// command.
        /// </summary>
        Task<int> ExecuteNonQuerySafeTransact(
            List<SqlCommand> commands
        );

        /// <summary>
        /// The constraint requires IDbEntityMapper and a parameterless constructor, so the
        /// implementation can create each T itself. The parameter list here is named dbParameters
        /// rather than parameters.
        /// </summary>
        List<T> GetEntitiesFromSqlDb<T>(
            string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> dbParameters = null
        ) where T : IDbEntityMapper, new();

        IDataReader ExecuteReaderSql(
            string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null
        );

        /// <summary>
        /// Returns the concrete SqlDataReader, while the synchronous ExecuteReaderSql returns only
        /// IDataReader.
        /// </summary>
        Task<SqlDataReader> ExecuteReaderSqlAsync(
            string storedProcedureName,
            int? commandTimeout = null,
            List<SqlParameter> parameters = null
        );

        bool GetConnStrLowerVersion(
            out string dSource,
            out string iCatalog,
            out string uId,
            out string pass
        );

        /// <summary>
        /// Like GetConnStrLowerVersion, it hands back source, catalog, user id and password through
        /// out parameters. It also takes a connection type that defaults to ServiceSqlServer, and
        /// it returns a string instead of a bool.
        /// </summary>
        string GetConnStrSettings(
            out string dSource,
            out string iCatalog,
            out string uId,
            out string pass,
            DBCore.ConnectionType connectionType = DBCore.ConnectionType.ServiceSqlServer
        );
    }
}
