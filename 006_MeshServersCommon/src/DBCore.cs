/*
 * Runs SQL Server commands for the mesh servers over a small, hand-managed pool of open
 * connections. It adds retries, a kill switch, optional per-command timing counters, and loading
 * of the connection string from a settings file or an encrypted config. Each retrying execute path
 * builds a DBWrap, whose constructor borrows a connection through GetDb and TryGetSqlConnection,
 * waiting on DbResetEvent while all DbMaxConnectionCount connections are out; its Dispose hands
 * the connection back through RecycleDb. In reader mode the connection is detached instead, so it
 * closes with the reader. Failed attempts go through HandleCommandException, which logs and sleeps
 * a little longer each time; once attempts run out, HandleCommandCriticalFailure raises the
 * registered critical-fail handler and throws. The recycle stack's lock also guards
 * DbConnectionCurrentList and the pool count.
 */
using System.Data.SqlClient;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.AppCache;
using MeshServersCommon.code.Crypto;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeshServersCommon
{
    public class DBCore
    {
        public enum DbReturn
        {
            Error = -1,
            Nothing = 0,
            Added = 1,
            Updated = 2
        }

        /// <summary>
        /// Keys of the decrypted connectionStrings section. GetConnStrConfig prefers the requested
        /// entry and falls back to LocalSqlServer.
        /// </summary>
        public enum ConnectionType
        {
            LocalSqlServer,
            ServiceSqlServer
        }

        public enum AdvancedDbConnStr
        {
            Success,
            Update,
            Fail,
            DbUnusable,
            NoDb,
            NoChange,
            EmptyDb
        }

        /// <summary>
        /// The type of a server side link to Intel AMT, as stored in PeerLinks.Type beside the
        /// agent links (10), one of EmaUtils.PeerLinkType: a swarm server that reaches Intel AMT
        /// at its address is a peer that sees it (100), as the endpoint checks count it.
        /// </summary>
        public enum TargetType
        {
            CIRA = 20,
            SERVER_DIRECT_WSMAN_PORT = 100
        }

        /// <summary>
        /// Stored in KillSwitch as an int. Disabled has no effect. Delayed makes CheckKillSwitch
        /// count KillSwitchCounter down and trip at 1. Immediate makes GetDb refuse every checkout,
        /// and TestDatabaseConnection return false.
        /// </summary>
        public enum KillSwitchType
        {
            Disabled,
            Delayed,
            Immediate
        }

        internal static string DbConnectionString { get; set; } = null;


        public static ushort ServerId { get; set; }
        public static int SchemaVersion { get; set; }
        /// <summary>
        /// Set to false at the start of TestDatabaseConnection (unless it is testing for a drop)
        /// and to true once its connection opens.
        /// </summary>
        public static bool DbExists { get; set; } = false;
        /// <summary>
        /// Each command call adds one to QueryCount and QueryTotalCount, once per call and not once
        /// per attempt. Each failed attempt adds one to both fail counters.
        /// </summary>
        public static int QueryCount { get; set; } = 0;
        public static int QueryFailCount { get; set; } = 0;
        public static int QueryTotalCount { get; set; } = 0;
        public static int QueryTotalFailCount { get; set; } = 0;

        /// <summary>
        /// Signalled by RecycleDb and DetachDb whenever a connection comes back or leaves the pool,
        /// and waited on by GetDb. An AutoResetEvent releases one waiter per Set. A Set with no
        /// waiter stays signalled for the next wait.
        /// </summary>
        private static readonly AutoResetEvent DbResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Idle open connections. Being a stack, the most recently returned connection is lent out
        /// first. Its lock also guards DbConnectionCurrentList and the checks against
        /// DbConnectionCount.
        /// </summary>
        private static readonly Stack<SqlConnection> DbConnectionRecycleList = new Stack<SqlConnection>();
        /// <summary>
        /// Connections opened by the pool for the current connection string, idle or lent out.
        /// Guarded by the lock on DbConnectionRecycleList.
        /// </summary>
        private static readonly HashSet<SqlConnection> DbConnectionCurrentList = new HashSet<SqlConnection>();
        public const int LockTimeoutInSeconds = 2;
        public const int ConnectionWaitTimeInMinutes = 2;
        public const int ConnectionCount = 4;
        public const int RetryAttempts = 5;
        public const int RetryHoldTimeInMilliseconds = 100;
        /// <summary>
        /// Number of connections the pool has opened and not yet dropped. It is changed with
        /// Interlocked but compared against DbMaxConnectionCount under the recycle-list lock.
        /// CloseAllDbConnections resets it to 0 even while connections are lent out.
        /// </summary>
        public static int DbConnectionCount = 0;

        public static int DbRetryAttempts { get; set; } = RetryAttempts;
        public static int DbRetryHoldTimeInMilliseconds { get; set; } = RetryHoldTimeInMilliseconds;
        public static int DbLockTimeoutInSeconds { get; set; } = LockTimeoutInSeconds;
        public static int DbConnectionWaitTimeInMinutes { get; set; } = ConnectionWaitTimeInMinutes;
        /// <summary>
        /// Holds a KillSwitchType value as an int. KillSwitchCounter is only used when this is
        /// Delayed.
        /// </summary>
        public static int KillSwitch { get; set; } = (int)KillSwitchType.Disabled;
        public static int KillSwitchCounter { get; set; } = 0;

        /// <summary>
        /// Upper bound on connections the pool opens at once. TryGetSqlConnection throws
        /// InvalidOperationException, which GetDb turns into a wait, once this many are open and
        /// none is idle.
        /// </summary>
        public static int DbMaxConnectionCount { get; set; } = ConnectionCount;
        /// <summary>
        /// Default SqlCommand.CommandTimeout, in seconds, for the stored-procedure helpers when the
        /// caller passes null.
        /// </summary>
        private const int CommandTimeoutValue = 180;

        private static readonly object KillSwitchLock = new object();

        private static readonly object DbTraceCountersLock = new object();

        /// <summary>
        /// Scope of one borrowed pooled connection. Create it in a using block so Dispose disposes
        /// any attached reader and returns the connection. The constructor can block in GetDb until
        /// a connection frees up or the wait time expires.
        /// </summary>
        public class DBWrap : ISqlServerExecutionHandler, IDisposable
        {
            public SqlConnection DbConnection { get; set; }
            public SqlDataReader DbDataReader { get; set; }

            public DBWrap()
            {
                DbConnection = GetDb();
            }

            /// <summary>
            /// After DetachDb, DbConnection is null, so RecycleDb disposes nothing and only signals
            /// waiters.
            /// </summary>
            public void Dispose()
            {
                DbDataReader?.Dispose();
                RecycleDb(DbConnection);
            }

            /// <summary>
            /// Hands out the same pooled connection the wrapper holds, not a fresh one. It stays
            /// owned by the wrapper and goes back to the pool on Dispose.
            /// </summary>
            public SqlConnection GetNewConnection()
            {
                return DbConnection;
            }
        }

        public static ushort ResetServerId()
        {
            ServerId = MeshSettings.GetServerIdentifier();
            return ServerId;
        }

        private static bool _dbCriticalFailSet = false;
        private static event EventHandler OnDbCriticalFail;
        /// <summary>
        /// Only the first handler ever registered is kept; later calls return without adding
        /// theirs. The event is raised with a null sender when GetNewDb hits a SqlException, when
        /// the delayed kill switch trips, and when a command exhausts its attempts.
        /// </summary>
        public static void SetDbCriticalFail(EventHandler e)
        {
            if (_dbCriticalFailSet) return;
            _dbCriticalFailSet = true;
            OnDbCriticalFail += e;
        }

        public static bool IsDbSet() => DbConnectionString != null;

        /// <summary>
        /// A changed connection string closes the idle pooled connections, so later checkouts open
        /// connections to the new target. Connections already lent out are closed when they are
        /// returned, instead of being pooled again.
        /// </summary>
        public static void SetDbConnectionString(string db)
        {
            if (db == DbConnectionString)
            {
                return;
            }

            DbConnectionString = db;
            CloseAllDbConnections();
        }

        public static string GetDbConnectionString()
        {
            // Loaded lazily on first request. This can block for the retry delays of
            // GetConnectionString and throw if no string is found. The value is assigned directly
            // rather than through SetDbConnectionString.
            if (string.IsNullOrEmpty(DbConnectionString))
            {
                DbConnectionString = GetConnectionString(ConnectionType.ServiceSqlServer);
            }

            return DbConnectionString;
        }

        private static string CommandToString(SqlCommand c, bool includeParameters = false)
        {
            try
            {
                if (c == null || c.CommandText == null)
                {
                    return "(Null)";
                }

                var strBuilder = MeshUtils.GetStringBuilder();
                strBuilder.AppendFormat("{0}(", c.CommandText);
                if (!includeParameters)
                {
                    strBuilder.Append(")");
                    var result = strBuilder.ToString();
                    MeshUtils.RecycleStringBuilder(strBuilder);
                    return result;
                }

                var firstParam = true;
                foreach (SqlParameter p in c.Parameters)
                {
                    if (!firstParam)
                    {
                        strBuilder.Append(", ");
                    }
                    else
                    {
                        firstParam = false;
                    }

                    if (p.Value != null && p.Value.GetType() == typeof(byte[]))
                    {
                        // Byte arrays are hex-encoded because formatting them with {1} would print
                        // only the type name.
                        strBuilder.AppendFormat("{0}=0x{1}", p.ParameterName, MeshUtils.BytesToHex((byte[])p.Value));
                    }
                    else
                    {
                        strBuilder.AppendFormat("{0}={1}", p.ParameterName, p.Value);
                    }
                }

                strBuilder.Append(")");
                var finalResult = strBuilder.ToString();
                MeshUtils.RecycleStringBuilder(strBuilder);
                return finalResult;
            }
            catch (Exception ex)
            {
                return "CommandToString Exception: " + ex;
            }
        }

        /// <summary>
        /// Opens a new pooled connection and registers it. Its only caller, TryGetSqlConnection,
        /// holds the recycle-list lock, which the HashSet and the count check need. The kill switch
        /// is checked first, so a tripped delayed switch stops new connections being opened.
        /// </summary>
        private static SqlConnection GetNewDb()
        {
            var dbLockTimeout = Convert.ToInt32(EmaUtils.ConvertSecondsToMilliseconds(DbLockTimeoutInSeconds));

            try
            {
                CheckKillSwitch();

                if (DbConnectionString == null)
                {
                    DbConnectionString = GetConnectionString(ConnectionType.ServiceSqlServer);
                }

                var conn = new SqlConnection(DbConnectionString);
                conn.Open();
                // SQL Server's SET LOCK_TIMEOUT takes milliseconds and stays in force for the
                // whole session. Any statement later run on this connection fails instead of
                // waiting longer than DbLockTimeoutInSeconds for a lock, and the retry loops then
                // try it again.
                using (var sqlCmd = new SqlCommand(string.Format("SET LOCK_TIMEOUT {0}", dbLockTimeout), conn))
                {
                    sqlCmd.ExecuteNonQuery();
                }

                Interlocked.Increment(ref DbConnectionCount);
                DbConnectionCurrentList.Add(conn);

                return conn;
            }
            catch (SqlException ex)
            {
                MeshLogger.Log(MeshLogger.Message.DbError, ex.ToString());
                // A SqlException while opening is treated as critical: the handler fires and the
                // exception still reaches the caller through GetDb.
                OnDbCriticalFail?.Invoke(null, EventArgs.Empty);
                throw;
            }
        }

        /// <summary>
        /// Example for the delayed mode, starting with KillSwitchCounter = 3. The first call lowers
        /// it to 2 and returns. The second lowers it to 1, raises the critical-fail event and
        /// throws. Every later call finds 1, leaves it there and throws again. A counter of 0 or
        /// below is never decremented and never trips.
        /// </summary>
        private static void CheckKillSwitch()
        {
            if (KillSwitch != (int)KillSwitchType.Delayed)
            {
                return;
            }

            lock (KillSwitchLock)
            {
                if (KillSwitchCounter > 1)
                {
                    KillSwitchCounter--;
                }

                if (KillSwitchCounter != 1)
                {
                    return;
                }

                OnDbCriticalFail?.Invoke(null, EventArgs.Empty);
                throw new Exception("Database kill switch activated");
            }
        }

        /// <summary>
        /// Only idle connections are closed here. Clearing DbConnectionCurrentList makes RecycleDb
        /// dispose lent-out connections when they come back. Resetting the count lets new checkouts
        /// open up to DbMaxConnectionCount fresh connections meanwhile.
        /// </summary>
        public static void CloseAllDbConnections()
        {
            lock (DbConnectionRecycleList)
            {
                foreach (SqlConnection conn in DbConnectionRecycleList)
                {
                    conn.Close();
                    conn.Dispose();
                }

                DbConnectionRecycleList.Clear();
                DbConnectionCurrentList.Clear();
                Interlocked.Exchange(ref DbConnectionCount, 0);
            }
        }

        /// <summary>
        /// Loops until a connection is obtained. When the pool is full (InvalidOperationException),
        /// it waits for a return signal from DbResetEvent and tries again. If a whole
        /// DbConnectionWaitTimeInMinutes passes with no signal, it logs and throws. Other
        /// exceptions, such as a SqlException from opening, propagate at once.
        /// </summary>
        private static SqlConnection GetDb()
        {
            if (KillSwitch == (int)KillSwitchType.Immediate)
            {
                MeshLogger.Log(MeshLogger.Message.DbError, "KillSwitch set: Unable to get database connection, all connections busy.");
                throw new Exception("KillSwitch set: Unable to get database connection, all connections busy.");
            }

            var dbConnectionWaitTime = Convert.ToInt32(EmaUtils.ConvertMinutesToMilliseconds(DbConnectionWaitTimeInMinutes));

            while (true)
            {
                try
                {
                    return TryGetSqlConnection();
                }
                catch (InvalidOperationException)
                {
                    MeshLogger.Trace("Unable to get database connection yet.", SoftwareManager.EventSeverity.Warning);
                }

                if (!DbResetEvent.WaitOne(dbConnectionWaitTime))
                {
                    break;
                }
            }

            MeshLogger.Log(MeshLogger.Message.DbError, "Unable to get database connection, all connections busy.");
            throw new Exception("Unable to get database connection, all connections busy.");
        }


        /// <summary>
        /// Wraps TestDatabaseExistenceNoCatch so any failure (kill switch, unreachable server, bad
        /// string) becomes false. The ADO.NET pools are cleared on that path too when asked.
        /// </summary>
        public static bool TestDatabaseExistence(string databaseName, bool clearPools = false)
        {
            try
            {
                return TestDatabaseExistenceNoCatch(databaseName, clearPools);
            }
            catch (Exception)
            {
                MeshLogger.Trace("TestDatabaseExistence failed.", SoftwareManager.EventSeverity.Error);
            }

            if (clearPools)
            {
                SqlConnection.ClearAllPools();
            }

            return false;
        }

        /// <summary>
        /// Checks sys.databases over a separate ADO.NET connection built from DbConnectionString,
        /// outside the hand-managed pool. It returns true only when a row for the name comes back.
        /// The delayed kill switch can throw here before any connection is made.
        /// </summary>
        public static bool TestDatabaseExistenceNoCatch(string databaseName, bool clearPools = false)
        {
            var result = false;

            CheckKillSwitch();

            using (var sqlConn = new SqlConnection(DbConnectionString))
            {
                sqlConn.Open();

                if (sqlConn.State != ConnectionState.Connecting && sqlConn.State != ConnectionState.Open)
                {
                    return false;
                }

                using (var sqlCmd = new SqlCommand("SELECT 1 FROM sys.databases WHERE name = @DBName", sqlConn))
                {
                    sqlCmd.Parameters.AddWithValue("@DBName", databaseName);
                    using (var dataReader = sqlCmd.ExecuteReader())
                    {
                        if (dataReader.HasRows && dataReader.Read())
                        {
                            result = dataReader.GetSqlInt32(0).Value == 1;
                        }
                    }
                }
            }

            // ClearAllPools drops the provider's own pooled physical connections, so the test
            // leaves no idle connection behind. It does not touch DbConnectionRecycleList.
            if (clearPools)
            {
                SqlConnection.ClearAllPools();
            }

            return result;
        }

        /// <summary>
        /// Returns true when a connection opens and no exception occurs. When forDroppingDb is
        /// false, it also records DbExists and refreshes SchemaVersion. A kill switch in any state
        /// other than Disabled yields false.
        /// </summary>
        public static bool TestDatabaseConnection(bool clearPools = false, bool forDroppingDb = false)
        {
            var result = true;

            if (!forDroppingDb)
            {
                DbExists = false;
            }

            try
            {
                CheckKillSwitch();

                if (KillSwitch != (int)KillSwitchType.Disabled)
                {
                    return false;
                }

                using (var sqlConn = new SqlConnection(DbConnectionString))
                {
                    sqlConn.Open();

                    if (sqlConn.State != ConnectionState.Connecting && sqlConn.State != ConnectionState.Open)
                    {
                        return false;
                    }

                    if (!forDroppingDb)
                    {
                        DbExists = true;

                        // The schema version is read only when the database already has tables, so
                        // an empty or new database leaves SchemaVersion unchanged instead of
                        // querying a ServerSettings table that does not exist yet. A NULL ValueInt
                        // makes SqlInt32.Value throw, which the catch below turns into false.
                        if (GetDatabaseTablesCount(sqlConn) > 0)
                        {
                            SchemaVersion = GetDatabaseSchemaVersion(sqlConn);
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            if (clearPools)
            {
                SqlConnection.ClearAllPools();
            }

            return result;
        }

        private static int GetDatabaseTablesCount(SqlConnection conn)
        {
            string command = "SELECT COUNT(*) FROM sys.tables";
            return ExecuteCommandForConnectionTesting(command, conn);
        }

        private static int GetDatabaseSchemaVersion(SqlConnection conn)
        {
            string command = "SELECT ValueInt FROM ServerSettings WHERE Type = 0 AND Name = 'SchemaVersion'";
            return ExecuteCommandForConnectionTesting(command, conn);
        }

        /// <summary>
        /// Returns the first column of the first row as an int, or 0 when the query returns no
        /// rows. The column must be a SQL int, or GetSqlInt32 throws.
        /// </summary>
        private static int ExecuteCommandForConnectionTesting(string command, SqlConnection conn)
        {
            using (var sqlCmd = new SqlCommand(command, conn))
            {
                using (var dataReader = sqlCmd.ExecuteReader())
                {
                    if (dataReader.HasRows && dataReader.Read())
                    {
                        System.Data.SqlTypes.SqlInt32 result = dataReader.GetSqlInt32(0);
                        return result.Value;
                    }

                    return 0;
                }
            }
        }

        /// <summary>
        /// Like TestDatabaseConnection, but it ignores the kill switch and only proves that a
        /// trivial query returns a row. It does not update DbExists or SchemaVersion.
        /// </summary>
        public static bool TestDefaultDbConnection(bool clearPools = false)
        {
            var result = false;

            try
            {
                using (var sqlConn = new SqlConnection(DbConnectionString))
                {
                    sqlConn.Open();

                    if (sqlConn.State != ConnectionState.Connecting && sqlConn.State != ConnectionState.Open)
                    {
                        return false;
                    }

                    using (var sqlCmd = new SqlCommand("select 1", sqlConn))
                    {
                        using (var dataReader = sqlCmd.ExecuteReader())
                        {
                            if (dataReader.HasRows && dataReader.Read())
                            {
                                result = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                result = false;
            }

            if (clearPools)
            {
                SqlConnection.ClearAllPools();
            }

            return result;
        }

        /// <summary>
        /// Runs an ad-hoc text command on the blocking path. Any failure, including the exception
        /// thrown once retries are exhausted, is logged and turned into -1, the same value the
        /// non-query path uses when it has no result.
        /// </summary>
        public static int ExecuteNonQuerySafe(string commandString)
        {
            var returnVal = -1;

            try
            {
                using (var sqlCommand = new SqlCommand(commandString))
                {
                    returnVal = ExecuteNonQuerySafe(sqlCommand, true).Result;
                }
            }
            catch (Exception)
            {
                MeshLogger.Trace("ExecuteNonQuerySafe failed.", SoftwareManager.EventSeverity.Error);
            }

            return returnVal;
        }

        /// <summary>
        /// blocking = true runs the whole retry loop synchronously on the calling thread and wraps
        /// the row count in a completed task. Otherwise the async loop runs. extraWarning is
        /// appended to each failure log line.
        /// </summary>
        public static Task<int> ExecuteNonQuerySafe(SqlCommand sqlCommand, bool blocking = false, string extraWarning = "")
        {
            return !blocking
                ? ExecuteBaseCommandAsync<int>(sqlCommand, BaseCommandMode.NonQuery, extraWarning)
                : Task.FromResult(ExecuteBaseCommand<int>(sqlCommand, BaseCommandMode.NonQuery, extraWarning));
        }

        [Obsolete("This method is obsolete. Call MeshServersCommon.code.DB.Wrappers.DBCoreWrapper.ExecuteQuerySafeEx instead.")]
        public static Task<int> ExecuteNonQuerySafeEx(SqlCommand sqlCommand)
        {
            // Validation happens before any work starts, so a null command throws at the call
            // rather than inside a task.
            if (sqlCommand == null)
            {
                throw new ArgumentNullException("sqlCommand");
            }

            //this sets-up a return value of type int, which some stored procedures use
            var returnVal = new SqlParameter("@ReturnValue", SqlDbType.Int);
            returnVal.Direction = ParameterDirection.ReturnValue;
            // After the task completes, the procedure's RETURN value can be read from
            // sqlCommand.Parameters["@ReturnValue"].Value. The task itself yields the affected-row
            // count.
            sqlCommand.Parameters.Add(returnVal);

            return ExecuteBaseCommandAsync<int>(sqlCommand, BaseCommandMode.NonQuery);
        }
        
        /// <summary>
        /// All commands run on one pooled connection inside one transaction. The result is the sum
        /// of their affected-row counts. The null check runs before the async work, so it throws at
        /// the call.
        /// </summary>
        public static Task<int> ExecuteNonQuerySafeTransact(List<SqlCommand> commands)
        {
            if (commands == null) throw new ArgumentNullException(nameof(commands));

            return ExecuteNonQuerySafeTransactAsync(commands);
        }

        /// <summary>
        /// Executes an SQL command as a data reader on a pooled connection, retrying on failure.
        /// </summary>
        /// <param name="sqlCommand">SQL command to be run on the connection.</param>
        /// <returns>The connection wrapper holding the open data reader.</returns>
        [Obsolete("This method is obsolete. Call MeshServersCommon.code.DB.Wrappers.DBCoreWrapper.ExecuteQuerySafe instead.")]
        public static Task<DBWrap> ExecuteQuerySafe(SqlCommand sqlCommand)
        {
            if (sqlCommand == null)
            {
                throw new ArgumentNullException(nameof(sqlCommand));
            }

            // Unlike the reader mode of ExecuteBaseCommand, the connection stays in the pool and
            // belongs to the returned DBWrap. The caller must dispose the wrapper to dispose the
            // reader and return the connection.
            return ExecuteQuerySafeInternalAsync(sqlCommand);
        }

        /// <summary>
        /// Returns the first column of the first row. A missing row gives null, and SQL NULL gives
        /// DBNull.Value, both passed through as object.
        /// </summary>
        public static Task<object> ExecuteScalarSafe(SqlCommand sqlCommand, bool blocking = false)
        {
            return !blocking
                ? ExecuteBaseCommandAsync<object>(sqlCommand, BaseCommandMode.Scalar)
                : Task.FromResult(ExecuteBaseCommand<object>(sqlCommand, BaseCommandMode.Scalar));
        }

        /// <summary>
        /// The caller must close or dispose the reader, or the connection stays open outside the
        /// pool.
        /// </summary>
        public static SqlDataReader ExecuteReaderSql(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            using (var cmd = new SqlCommand(storedProcedureName))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = commandTimeout ?? CommandTimeoutValue;
                cmd.Parameters.Clear();
                if (parameters != null)
                {
                    foreach (SqlParameter s in parameters)
                    {
                        cmd.Parameters.Add(s);
                    }
                }

                // The reader owns the connection it ran on. That connection leaves the pool and is
                // closed when the reader is closed.
                return ExecuteBaseCommand<SqlDataReader>(cmd, BaseCommandMode.Reader);
            }
        }

        public static Task<SqlDataReader> ExecuteReaderSqlAsync(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            using (var cmd = new SqlCommand(storedProcedureName))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = commandTimeout ?? CommandTimeoutValue;
                cmd.Parameters.Clear();
                if (parameters != null)
                {
                    foreach (SqlParameter s in parameters)
                    {
                        cmd.Parameters.Add(s);
                    }
                }

                return ExecuteBaseCommandAsync<SqlDataReader>(cmd, BaseCommandMode.Reader);
            }
        }

        /// <summary>
        /// tableNames names the result sets in order as DataSet.Load fills them. Disposing the
        /// reader after loading also closes its connection. On failure the partly filled DataSet is
        /// disposed before the exception is rethrown.
        /// </summary>
        public static DataSet ExecuteDataSetSql(string storedProcedureName, string[] tableNames, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            var dataSet = new DataSet();
            try
            {
                using (IDataReader reader = ExecuteReaderSql(storedProcedureName, commandTimeout, parameters))
                {
                    dataSet.Load(reader, LoadOption.OverwriteChanges, tableNames);
                }
            }
            catch (Exception)
            {
                dataSet.Dispose();
                throw;
            }

            return dataSet;
        }

        /// <summary>
        /// Fills a DataTable from the reader and disposes the reader, which closes the connection
        /// the reader owned.
        /// </summary>
        public static DataTable ExecuteDataTableSql(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            var dataTable = new DataTable();
            using (IDataReader reader = ExecuteReaderSql(storedProcedureName, commandTimeout, parameters))
            {
                dataTable.Load(reader);
            }
            return dataTable;
        }

        public static int ExecuteNonQuerySql(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            SqlCommand command = null;

            try
            {
                // Runs a stored procedure with the default or given timeout and returns its
                // affected-row count. This blocks on the async non-query path.
                using (command = new SqlCommand(storedProcedureName))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandTimeout = commandTimeout ?? CommandTimeoutValue;
                    command.Parameters.Clear();
                    if (parameters != null)
                    {
                        foreach (SqlParameter s in parameters)
                        {
                            command.Parameters.Add(s);
                        }
                    }

                    return ExecuteNonQuerySafe(command).Result;
                }
            }
            finally
            {
                // A SqlParameter can belong to only one command at a time. Clearing the collection
                // releases the caller's parameters so the same list can be passed to another
                // command.
                command?.Parameters.Clear();
            }
        }

        public static async Task<DataTable> ExecuteDataTableSqlAsync(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> parameters = null)
        {
            var results = new DataTable();
            using (IDataReader dbDataReader = await ExecuteReaderSqlAsync(storedProcedureName, commandTimeout, parameters))
            {
                results.Load(dbDataReader);
            }

            return results;
        }

        /// <summary>
        /// Records one call of a command under its CommandText. Calls with different parameters
        /// share one entry. A null command records nothing.
        /// </summary>
        private static void LogDbTraceCounters(SqlCommand c, DateTime queryStart, bool fail)
        {
            if (c == null)
            {
                return;
            }

            LogDbTraceCounters(c.CommandText, queryStart, fail);
        }

        /// <summary>
        /// The first null test skips the lock when tracing is off. The second repeats it under the
        /// lock because LogDbTraceCounterStop or LogDbTraceCounterSave may clear the table in
        /// between.
        /// </summary>
        private static void LogDbTraceCounters(string command, DateTime queryStart, bool fail)
        {
            if (_dbTraceCounters == null)
            {
                return;
            }

            lock (DbTraceCountersLock)
            {
                if (_dbTraceCounters == null)
                {
                    return;
                }

                DbPerformanceStruct p;
                if (_dbTraceCounters.ContainsKey(command))
                {
                    p = (DbPerformanceStruct)_dbTraceCounters[command];
                }
                else
                {
                    p = new DbPerformanceStruct();
                }

                // Time is measured from the command's start, so later records of a retried command
                // include earlier attempts and back-off sleeps. Example: an attempt failing after
                // 50 ms, then success at 200 ms, adds 2 calls, 1 error and 250 ms.
                var queryTime = DateTime.Now.Subtract(queryStart);
                p.Time = p.Time + queryTime.TotalMilliseconds;
                p.Counter++;
                if (fail)
                {
                    p.Errors++;
                }

                // DbPerformanceStruct is a value type, so the updated copy must be stored back or
                // the change is lost.
                _dbTraceCounters[command] = p;
            }
        }

        /// <summary>
        /// Starts a fresh counter table. Returns false and keeps the running table when tracing is
        /// already on.
        /// </summary>
        public static bool LogDbTraceCounterStart()
        {
            lock (DbTraceCountersLock)
            {
                if (_dbTraceCounters != null)
                {
                    return false;
                }

                _dbTraceCounters = new Hashtable();
                _dbTraceCountersStartTime = DateTime.Now;
                return true;
            }
        }

        public static bool LogDbTraceCounterStop()
        {
            lock (DbTraceCountersLock)
            {
                if (_dbTraceCounters == null)
                {
                    return false;
                }

                _dbTraceCounters = null;
            }

            return true;
        }

        /// <summary>
        /// Takes the current table under the lock, then writes it to a file outside the lock. With
        /// stop = false, a new table and start time begin at once. If the log directory is missing,
        /// the taken counters are dropped and false is returned.
        /// </summary>
        public static bool LogDbTraceCounterSave(string serverName, bool stop)
        {
            Hashtable h;
            lock (DbTraceCountersLock)
            {
                if (_dbTraceCounters == null)
                {
                    return false;
                }

                h = _dbTraceCounters;

                if (stop)
                {
                    _dbTraceCounters = null;
                }
                else
                {
                    _dbTraceCounters = new Hashtable();
                    _dbTraceCountersStartTime = DateTime.Now;
                }
            }

            if (MeshUtils.LogFilePath == null || !Directory.Exists(MeshUtils.LogFilePath))
            {
                return false;
            }

            // The timestamp's path and time separators are replaced with dashes so the name is a
            // valid file name.
            var fileName = DateTime.Now.ToString(CultureInfo.InvariantCulture).Replace("\\", "-").Replace("/", "-").Replace(":", "-");
            var fs = File.Open(Path.Combine(MeshUtils.LogFilePath, "MeshDbTrace-" + serverName + "-" + fileName + ".txt"), FileMode.Create, FileAccess.Write);
            var output = string.Format("{0} - {1} mins", _dbTraceCountersStartTime.ToString(CultureInfo.InvariantCulture), Math.Floor(DateTime.Now.Subtract(_dbTraceCountersStartTime).TotalMinutes)) +
                         string.Format(" - {0} secs - {1} conns\r\n", Math.Floor(DateTime.Now.Subtract(_dbTraceCountersStartTime).TotalSeconds), DbConnectionCount);
            byte[] tmp = Encoding.UTF8.GetBytes(output);
            fs.Write(tmp, 0, tmp.Length);
            DbPerformanceStruct p;
            foreach (string k in h.Keys)
            {
                p = (DbPerformanceStruct)h[k];
                // Each line shows calls right-aligned in 7 characters, errors in 3, and total
                // milliseconds in 10 with two decimals, then the command text. For example, 12
                // calls, 1 error and 345.6 ms gives "     12   1     345.60 " followed by the
                // command.
                output = string.Format("{0,7} {1,3} {2,10:0.00} {3}\r\n", p.Counter, p.Errors, p.Time, k);
                tmp = Encoding.UTF8.GetBytes(output);
                fs.Write(tmp, 0, tmp.Length);
            }

            fs.Close();

            return true;
        }

        /// <summary>
        /// Builds the same report as LogDbTraceCounterSave but returns it instead of writing a
        /// file. It leaves tracing running. The lines are formatted under the lock and sorted as
        /// strings afterwards.
        /// </summary>
        public static string LogDbTraceCounterGet()
        {
            var entries = new List<string>();
            var strBuilder = MeshUtils.GetStringBuilder();

            lock (DbTraceCountersLock)
            {
                if (_dbTraceCounters == null)
                {
                    return "No entries\r\n";
                }

                strBuilder.AppendFormat("{0} - {1} mins - {2} secs - {3} conns\r\n", _dbTraceCountersStartTime.ToString(CultureInfo.InvariantCulture),
                    Math.Floor(DateTime.Now.Subtract(_dbTraceCountersStartTime).TotalMinutes), Math.Floor(DateTime.Now.Subtract(_dbTraceCountersStartTime).TotalSeconds), DbConnectionCount);
                foreach (string k in _dbTraceCounters.Keys)
                {
                    DbPerformanceStruct p = (DbPerformanceStruct)_dbTraceCounters[k];
                    entries.Add(string.Format("{0,7} {1,3} {2,10:0.00} {3}\r\n", p.Counter, p.Errors, p.Time, k));
                }
            }

            entries.Sort();
            foreach (string s in entries)
            {
                strBuilder.Append(s);
            }

            var finalResult = strBuilder.ToString();
            MeshUtils.RecycleStringBuilder(strBuilder);

            return finalResult;
        }

        private static DateTime _dbTraceCountersStartTime = DateTime.MinValue;
        private static Hashtable _dbTraceCounters;

        /// <summary>
        /// Read without the lock. This is only a snapshot of whether a table exists at that moment.
        /// </summary>
        public static bool LogDbTraceCounterIsTracing => _dbTraceCounters != null;

        public static int LogDbTraceCounterEntries
        {
            get
            {
                if (_dbTraceCounters == null)
                {
                    return 0;
                }

                lock (DbTraceCountersLock)
                {
                    if (_dbTraceCounters == null)
                    {
                        return 0;
                    }

                    return _dbTraceCounters.Count;
                }
            }
        }

        /// <summary>
        /// Runs a stored procedure into a DataTable and maps each row into a new T through its
        /// PerformCustomMapping. An empty result gives an empty list.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleInvalidOperationException")]
        public static List<T> GetEntitiesFromSqlDb<T>(string storedProcedureName, int? commandTimeout = null, List<SqlParameter> dbParameters = null) where T : IDbEntityMapper, new()
        {
            List<T> results;
            using (var dataTable = ExecuteDataTableSql(storedProcedureName, commandTimeout, dbParameters))
            {
                results = [];

                foreach (DataRow dr in dataTable.Rows)
                {
                    var newRes = new T();
                    newRes.PerformCustomMapping(dr);
                    results.Add(newRes);
                }
            }

            return results.ToList();
        }


        /// <summary>
        /// Returns the first line of settings.txt with every "db=" removed, or null when the file
        /// does not exist. An empty file makes the [0] index throw IndexOutOfRangeException.
        /// </summary>
        public static string GetSettingsFileConnStr()
        {
            string result = null;
            var settingsFilePath = Path.Combine(MeshSettings.EMAPlatformManagerRunTimeSettingPath, "settings.txt");
            if (File.Exists(settingsFilePath))
            {
                result = File.ReadAllLines(settingsFilePath, Encoding.UTF8)[0].Replace("db=", "");
            }

            return result;
        }

        /// <summary>
        /// Returns true when settings.txt gave no connection string, meaning the caller should fall
        /// back to the config file; the outs are then all null. Returns false after parsing the
        /// settings-file string into the outs.
        /// </summary>
        public static bool GetConnStrLowerVersion(out string dSource, out string iCatalog, out string uId, out string pass)
        {
            var tryConf = true;
            string dataSource = null;
            string initialCatalog = null;
            string userId = null;
            string password = null;

            var connStr = GetSettingsFileConnStr();

            if (!string.IsNullOrEmpty(connStr))
            {
                ParseConnString(connStr, out dataSource, out initialCatalog, out userId, out password);
                tryConf = false;
            }

            dSource = dataSource;
            iCatalog = initialCatalog;
            uId = userId;
            pass = password;

            return tryConf;
        }

        /// <summary>
        /// Order of precedence: settings.txt first, then the encrypted connectionStrings section of
        /// configPath for the requested type, then its LocalSqlServer entry. Returns null or empty
        /// when none applies, including when the config file is absent.
        /// </summary>
        private static string GetConnStrConfig(string configPath, ConnectionType connectionType)
        {
            string result = GetSettingsFileConnStr();

            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            if (!File.Exists(configPath))
            {
                return result;
            }

            var connectionConfig = ProtectedConfigProvider.DecryptConfigSection("connectionStrings", configPath);

            if (connectionConfig.ContainsKey(connectionType))
            {
                return GetConnStrBasedOnConnectionType(result, connectionType, connectionConfig);
            }

            //failback
            return connectionConfig.ContainsKey(ConnectionType.LocalSqlServer) ? GetConnStrBasedOnConnectionType(result, ConnectionType.LocalSqlServer, connectionConfig) : result;
        }

        /// <summary>
        /// Tries up to RetryAttempts times, sleeping 2000 ms times the attempt number between
        /// tries. With 5 attempts that is 2, 4, 6 and 8 s (20 s in all) before the exception is
        /// thrown. It uses the constant, not DbRetryAttempts.
        /// </summary>
        public static string GetConnectionString(ConnectionType connectionType = ConnectionType.ServiceSqlServer)
        {
            var pathToConfig = Path.Combine(MeshSettings.EMAPlatformManagerRunTimeSettingPath, "app.config");

            string result = null;
            int retries = 0;
            while (retries < RetryAttempts)
            {
                result = GetConnStrConfig(pathToConfig, connectionType);
                if (!string.IsNullOrEmpty(result)) break;

                retries++;
                if (retries == RetryAttempts) break;

                MeshLogger.Log(MeshLogger.Message.Information, data: "Cannot get decrypted connection string yet.");
                Thread.Sleep(2000 * retries);
            }

            if (string.IsNullOrEmpty(result))
            {
                throw new Exception("Cannot get decrypted connection string after retries.");
            }

            return result;
        }

        /// <summary>
        /// Splits a connection string with SqlConnectionStringBuilder. Initial Catalog, User Id and
        /// Password come back as null when missing or blank. Data Source is taken as it is.
        /// </summary>
        public static void ParseConnString(string connStr, out string dSource, out string iCatalog, out string uId, out string pass)
        {
            string dataSource = null;
            string initialCatalog = null;
            string userId = null;
            string password = null;

            var builder = new SqlConnectionStringBuilder(connStr);

            dataSource = builder["Data Source"].ToString();
            if (builder.ContainsKey("Initial Catalog") && !string.IsNullOrWhiteSpace(builder["Initial Catalog"].ToString()))
            {
                initialCatalog = builder["Initial Catalog"].ToString();
            }
            else
            {
                initialCatalog = null;
            }

            if (builder.ContainsKey("User Id") && !string.IsNullOrWhiteSpace(builder["User Id"].ToString()))
            {
                userId = builder["User Id"].ToString();
            }
            else
            {
                userId = null;
            }

            if (builder.ContainsKey("Password") && !string.IsNullOrWhiteSpace(builder["Password"].ToString()))
            {
                password = builder["Password"].ToString();
            }
            else
            {
                password = null;
            }

            dSource = dataSource;
            iCatalog = initialCatalog;
            uId = userId;
            pass = password;
        }

        /// <summary>
        /// Resolves the connection string as GetConnectionString does, including its retries and
        /// exception, and returns both the whole string and its parsed parts.
        /// </summary>
        public static string GetConnStrSettings(out string dSource, out string iCatalog, out string uId, out string pass, ConnectionType connectionType = ConnectionType.ServiceSqlServer)
        {
            var connStr = GetConnectionString(connectionType);
            ParseConnString(connStr, out dSource, out iCatalog, out uId, out pass);

            return connStr;
        }

        #region Private Methods

        /// <summary>
        /// With DbRetryAttempts at 5, the pre-increment test allows attempts 1 to 4. A failed
        /// transaction is rolled back and retried on a fresh checkout. Running out leaves retry
        /// equal to DbRetryAttempts, which reports the failure by command count and throws.
        /// </summary>
        private static async Task<int> ExecuteNonQuerySafeTransactAsync(List<SqlCommand> commands)
        {
            Exception exception = null;
            var retry = 0;
            var result = 0;
            var commandStartTime = DateTime.Now;

            HandleCommandStartSetup();

            while (++retry < DbRetryAttempts)
            {
                try
                {
                    CheckKillSwitch();

                    // Disposing at the end of each attempt returns the connection to the pool
                    // before the next attempt borrows one.
                    using var dbWrap = new DBWrap();
                    var (failed, total, transactionException) = await ExecuteTransactionForCommands(commands, dbWrap, commandStartTime, retry, result);
                    result = total;
                    exception = transactionException;

                    if (!failed)
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                    // This catch handles failures outside the transaction itself, such as a
                    // connection checkout timing out or BeginTransaction failing. The fixed text
                    // stands in for the command string because no single command is involved.
                    HandleCommandException("Multiple SQL Commands", null, ex, string.Empty, commandStartTime, retry);
                }
            }

            if (retry == DbRetryAttempts && exception != null)
            {
                HandleCommandCriticalFailureBasic($"{commands.Count}", exception, commandStartTime);
            }

            TraceLogSlowCommand(null, commandStartTime);

            return result;
        }

        /// <summary>
        /// Every command is bound to the borrowed connection and the new transaction, because
        /// SqlClient refuses a command on a connection with a pending transaction unless it carries
        /// that transaction. Failures are logged and back-off slept through HandleCommandException
        /// here, then reported to the caller as Failed with the exception.
        /// </summary>
        private static async Task<(bool Failed, int Result, Exception Error)> ExecuteTransactionForCommands(List<SqlCommand> commands, DBWrap dbWrap, DateTime commandStartTime, int retry, int result)
        {
            // this begins the transaction on the connection grabbed.
            using var transaction = dbWrap.DbConnection.BeginTransaction();

            // we establish a currentCommand variable so it can be used in the exception handler
            SqlCommand currentCommand = null;

            // any failure in the 'foreach' will throw an exception, this will keep all the commands in the transaction set atomic
            try
            {
                foreach (var c in commands)
                {
                    currentCommand = c;
                    //we associate the command with the connection
                    c.Connection = dbWrap.DbConnection;
                    //we associate the command with the transaction
                    c.Transaction = transaction;
                    result += await c.ExecuteNonQueryAsync().ConfigureAwait(false);
                    LogDbTraceCounters(c, commandStartTime, false);
                }

                // we commit the transaction so the commands hit the database as intended
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                HandleCommandException(string.Empty, currentCommand, ex, string.Empty, commandStartTime, retry);
                return (true, result, ex);
            }

            return (false, result, null);
        }

        private enum BaseCommandMode
        {
            Reader,
            NonQuery,
            Scalar
        }

        /// <summary>
        /// With DbRetryAttempts at 5, there are four attempts, sleeping 100, 200, 300 and 400 ms
        /// after failures. A success breaks out with retryCount below the limit, so the final check
        /// only logs. Four failures leave retryCount at 5 and the final check throws. A limit of 1
        /// makes no attempt and throws a bare Exception.
        /// </summary>
        private static T ExecuteBaseCommand<T>(SqlCommand sqlCommand, BaseCommandMode baseCommandMode, string extraWarning = "")
        {
            Exception exception = null;
            var retryCount = 0;
            var commandStr = string.Empty;
            var commandStartTime = DateTime.Now;

            var extraMessage = GetBaseCommandBlockExtraMessage(extraWarning);
            object result = GetBaseCommandBlockDefaultResult(baseCommandMode);

            HandleCommandStartSetup();

            while (++retryCount < DbRetryAttempts)
            {
                try
                {
                    CheckKillSwitch();

                    // Disposing the wrapper at the end of each attempt returns the connection to
                    // the recycle stack, whether the attempt succeeded or threw, except after a
                    // successful reader, which takes its connection out of the pool.
                    using var dbWrap = new DBWrap();
                    sqlCommand.Connection = dbWrap.DbConnection;

                    //Please make sure these Execute methods do not have async counterparts
                    switch (baseCommandMode)
                    {
                        case BaseCommandMode.Reader:
                            result = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);
                            DetachDb(dbWrap);
                            break;
                        case BaseCommandMode.NonQuery:
                            result = sqlCommand.ExecuteNonQuery();
                            break;
                        default:
                            result = sqlCommand.ExecuteScalar();
                            break;
                    }

                    break;
                }
                catch (Exception ex)
                {
                    exception = ex;
                    commandStr = HandleCommandException(commandStr, sqlCommand, ex, extraMessage, commandStartTime, retryCount);
                }
            }

            HandleBaseCommandBlockFinalCheck(commandStr, sqlCommand, exception, commandStartTime, retryCount);

            // The NonQuery default of -1 and row counts are already int. Scalar and Reader use T =
            // object or SqlDataReader and match directly; only a null result reaches ChangeType.
            return result is T typedResult ? typedResult : (T)Convert.ChangeType(result, typeof(T));
        }

        /// <summary>
        /// Same attempt counting, back-off, detach and final check as ExecuteBaseCommand, but
        /// awaiting the async SqlClient calls.
        /// </summary>
        private static async Task<T> ExecuteBaseCommandAsync<T>(SqlCommand sqlCommand, BaseCommandMode baseCommandMode, string extraWarning = "")
        {
            Exception exception = null;
            var currentRetryCount = 0;
            var commandStr = string.Empty;
            var commandStartTime = DateTime.Now;

            var extraMessage = GetBaseCommandBlockExtraMessage(extraWarning);
            object result = GetBaseCommandBlockDefaultResult(baseCommandMode);

            HandleCommandStartSetup();

            while (++currentRetryCount < DbRetryAttempts)
            {
                try
                {
                    CheckKillSwitch();

                    using var dbWrap = new DBWrap();
                    sqlCommand.Connection = dbWrap.DbConnection;

                    //Please make sure these Execute methods have async counterparts
                    switch (baseCommandMode)
                    {
                        case BaseCommandMode.Reader:
                            result = await sqlCommand.ExecuteReaderAsync(CommandBehavior.CloseConnection);
                            DetachDb(dbWrap);
                            break;
                        case BaseCommandMode.NonQuery:
                            result = await sqlCommand.ExecuteNonQueryAsync().ConfigureAwait(false);
                            break;
                        default:
                            result = await sqlCommand.ExecuteScalarAsync().ConfigureAwait(false);
                            break;
                    }

                    break;
                }
                catch (Exception ex)
                {
                    exception = ex;
                    commandStr = HandleCommandException(commandStr, sqlCommand, ex, extraMessage, commandStartTime, currentRetryCount);
                }
            }

            HandleBaseCommandBlockFinalCheck(commandStr, sqlCommand, exception, commandStartTime, currentRetryCount);

            // The value is converted the same way as in the blocking path. A data reader returned
            // here owns its connection, which was taken out of the pool and closes with the
            // reader.
            return result is T typedResult ? typedResult : (T)Convert.ChangeType(result, typeof(T));
        }

        private static string GetBaseCommandBlockExtraMessage(string extraWarning)
        {
            var s = string.Empty;
            if (!string.IsNullOrWhiteSpace(extraWarning))
            {
                s = " - " + extraWarning;
            }

            return s;
        }

        /// <summary>
        /// What a call returns if no attempt stored a result: -1 for non-queries, null for scalar
        /// and reader modes.
        /// </summary>
        private static object GetBaseCommandBlockDefaultResult(BaseCommandMode baseCommandMode)
        {
            return baseCommandMode switch
            {
                BaseCommandMode.NonQuery => -1,
                _ => null
            };
        }

        /// <summary>
        /// Runs after every loop, successful or not. HandleCommandCriticalFailure throws when
        /// attempts ran out, so the counters and slow-command trace after it run on success or in
        /// the IIS app-pool case.
        /// </summary>
        private static void HandleBaseCommandBlockFinalCheck(string commandStr, SqlCommand sqlCommand, Exception e, DateTime startTime, int currentRetryCount)
        {
            MeshLogger.Trace(CommandToString(sqlCommand), SoftwareManager.EventSeverity.Console);
            HandleCommandCriticalFailure(commandStr, sqlCommand, e, startTime, currentRetryCount);
            LogDbTraceCounters(sqlCommand, startTime, false);
            TraceLogSlowCommand(sqlCommand, startTime);
        }

        private static void HandleCommandStartSetup()
        {
            QueryCount++;
            QueryTotalCount++;
        }

        /// <summary>
        /// Formats the command once per call and passes it back, so later failures reuse the text.
        /// The sleep grows linearly with the attempt number: with a 100 ms hold, attempt 3 sleeps
        /// 300 ms.
        /// </summary>
        private static string HandleCommandException(string commandStr, SqlCommand sqlCommand, Exception e, string extraMessage, DateTime startTime, int currentRetryCount)
        {
            if (string.IsNullOrEmpty(commandStr))
            {
                commandStr = CommandToString(sqlCommand);
            }

            e ??= new Exception();
            MeshLogger.Log(MeshLogger.Message.DbWarning, $"Sql command failed: {commandStr} - {e}{extraMessage} - {DateTime.Now.Subtract(startTime).TotalMilliseconds}ms\r\n");
            QueryFailCount++;
            QueryTotalFailCount++;
            LogDbTraceCounters(sqlCommand, startTime, true);
            Thread.Sleep(currentRetryCount * DbRetryHoldTimeInMilliseconds);

            return commandStr;
        }

        /// <summary>
        /// Acts only when the attempt counter reached DbRetryAttempts, which the loops reach only
        /// when every attempt failed. A failed command mentioning the IIS default app-pool account
        /// is logged as a warning and does not throw, so the caller gets the mode's default result.
        /// </summary>
        private static void HandleCommandCriticalFailure(string commandStr, SqlCommand sqlCommand, Exception e, DateTime startTime, int currentRetryCount)
        {
            if (currentRetryCount < DbRetryAttempts)
            {
                return;
            }

            if (string.IsNullOrEmpty(commandStr))
            {
                commandStr = CommandToString(sqlCommand);
            }

            if (commandStr.Contains("APPPOOL\\DefaultAppPool"))
            {
                MeshLogger.Log(MeshLogger.Message.Warning, "The IIS APPPOOL\\DefaultAppPool user could not be created on the SQL server. If you are using a remote SQL server, this is not an issue. Otherwise, make sure that the account is set up to allow your IIS Default Application Pool to connect.");
                return;
            }

            HandleCommandCriticalFailureBasic(commandStr, e, startTime);
        }

        /// <summary>
        /// Logs to the console trace and the error log, fires the critical-fail handler, then
        /// throws the last exception. A null exception becomes a plain Exception.
        /// </summary>
        private static void HandleCommandCriticalFailureBasic(string commandStr, Exception e, DateTime startTime)
        {
            var analyzedCommandStr = string.IsNullOrWhiteSpace(commandStr) ? "default command" : commandStr;
            var analyzedException = e ?? new Exception();
            var exceptionLog = $"Sql command failed: {analyzedCommandStr} - {analyzedException} - {DateTime.Now.Subtract(startTime).TotalMilliseconds}ms\r\n";

            MeshLogger.Trace(exceptionLog, SoftwareManager.EventSeverity.Console);
            MeshLogger.Log(MeshLogger.Message.DbError, exceptionLog);
            OnDbCriticalFail?.Invoke(null, EventArgs.Empty);
            throw analyzedException;
        }

        /// <summary>
        /// Anything over 4000 ms from the command's start is traced, counting retries, back-off
        /// sleeps and waits for a connection. A null command is reported as "Sql commands".
        /// </summary>
        private static void TraceLogSlowCommand(SqlCommand sqlCommand, DateTime startTime)
        {
            if (DateTime.Now.Subtract(startTime).TotalMilliseconds <= 4000d)
            {
                return;
            }

            var analyzedCommandStr = sqlCommand == null ? "Sql commands" : CommandToString(sqlCommand);
            MeshLogger.Trace($"Slow command: {analyzedCommandStr} - {DateTime.Now.Subtract(startTime).TotalMilliseconds}ms", SoftwareManager.EventSeverity.Warning);
        }
        /// <summary>
        /// A connection dropped from DbConnectionCurrentList, by CloseAllDbConnections or a change
        /// of connection string, is disposed instead of pooled. Returning a null connection only
        /// signals waiters. The signal lets one thread waiting in GetDb try again.
        /// </summary>
        private static void RecycleDb(SqlConnection obj)
        {
            lock (DbConnectionRecycleList)
            {
                if (DbConnectionCurrentList.Contains(obj))
                {
                    DbConnectionRecycleList.Push(obj);
                }
                else
                {
                    obj?.Dispose();
                }

                DbResetEvent.Set();
            }
        }

        private static void DetachDb(DBWrap dbWrap)
        {
            // The reader closes the connection itself, so it no longer counts toward the pool.
            lock (DbConnectionRecycleList)
            {
                if (DbConnectionCurrentList.Remove(dbWrap.DbConnection))
                {
                    Interlocked.Decrement(ref DbConnectionCount);
                }

                // Clearing the wrapper's reference makes its Dispose pass null to RecycleDb, so
                // the reader's connection is never pushed back onto the stack.
                dbWrap.DbConnection = null;
                DbResetEvent.Set();
            }
        }

        /// <summary>
        /// Pops the most recent idle connection. An open one is returned as it is. A closed or
        /// broken one is disposed, uncounted and replaced by a new connection. One in any other
        /// state is set aside while GetDb finds another, then pushed back. With no idle connection,
        /// it opens a new one below the cap, or throws InvalidOperationException for GetDb to wait
        /// on.
        /// </summary>
        private static SqlConnection TryGetSqlConnection()
        {
            lock (DbConnectionRecycleList)
            {
                if (DbConnectionRecycleList.Count == 0)
                {
                    if (DbConnectionCount < DbMaxConnectionCount)
                    {
                        return GetNewDb();
                    }

                    throw new InvalidOperationException("Cannot get any exception");
                }

                var conn = DbConnectionRecycleList.Pop();
                if (conn.State == ConnectionState.Open)
                {
                    return conn;
                }

                if (conn.State == ConnectionState.Closed || conn.State == ConnectionState.Broken)
                {
                    conn.Dispose();
                    Interlocked.Decrement(ref DbConnectionCount);
                    DbConnectionCurrentList.Remove(conn);
                    return GetNewDb();
                }

                var otherConn = GetDb();
                DbConnectionRecycleList.Push(conn);
                return otherConn;
            }
        }

        /// <summary>
        /// A non-empty string from settings.txt is returned unchanged. Otherwise the config entry
        /// for the type is used, except that a LocalSqlServer entry without an Initial Catalog is
        /// rejected as null.
        /// </summary>
        private static string GetConnStrBasedOnConnectionType(string connectionString, ConnectionType connectionType, IReadOnlyDictionary<ConnectionType, string> connectionConfig)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                if (connectionType == ConnectionType.LocalSqlServer)
                {
                    var tmpString = connectionConfig[connectionType];
                    if (!tmpString.Contains("Initial Catalog"))
                    {
                        tmpString = null;
                    }

                    return tmpString;
                }

                if (connectionType == ConnectionType.ServiceSqlServer)
                {
                    return connectionConfig[connectionType];
                }
            }

            return connectionString;
        }

        /// <summary>
        /// On failure, the wrapper of the failed attempt is disposed at once so its connection goes
        /// back to the pool before the retry. On success, the open reader is attached to the
        /// wrapper, which keeps its pooled connection, and the caller owns both.
        /// </summary>
        private static async Task<DBWrap> ExecuteQuerySafeInternalAsync(SqlCommand sqlCommand)
        {
            Exception commandException = null;
            var currentRetryCount = 0;
            var commandStr = string.Empty;
            var commandStartTime = DateTime.Now;
            SqlDataReader dataReader = null;
            DBWrap connectionManager = null;

            HandleCommandStartSetup();

            while (++currentRetryCount < DbRetryAttempts)
            {
                try
                {
                    CheckKillSwitch();

                    connectionManager = new DBWrap();
                    sqlCommand.Connection = connectionManager.DbConnection;

                    //Please make sure these Execute methods have async counterparts
                    dataReader = await sqlCommand.ExecuteReaderAsync().ConfigureAwait(false);

                    break;
                }
                catch (Exception e)
                {
                    if (connectionManager != null)
                    {
                        connectionManager.Dispose();
                        connectionManager = null;
                    }

                    commandException = e;
                    commandStr = HandleCommandException(commandStr, sqlCommand, e, string.Empty, commandStartTime, currentRetryCount);
                }
            }
            
            if (currentRetryCount == DbRetryAttempts)
            {
                connectionManager?.Dispose();
                connectionManager = null;
            }

            HandleCommandCriticalFailure(commandStr, sqlCommand, commandException, commandStartTime, currentRetryCount);

            LogDbTraceCounters(sqlCommand, commandStartTime, false);

            // This is reached with a null wrapper only when the critical check returned without
            // throwing, the IIS app-pool case. That path still throws, so callers never receive a
            // null wrapper.
            if (connectionManager == null)
            {
                commandException = new NullReferenceException("connection is null");
                HandleCommandCriticalFailureBasic(commandStr, commandException, commandStartTime);
            }
            else
            {
                connectionManager.DbDataReader = dataReader;
            }

            TraceLogSlowCommand(sqlCommand, commandStartTime);

            return connectionManager;
        }
        #endregion

        /// <summary>
        /// Per-command trace totals: calls recorded, failed attempts among them, and summed elapsed
        /// milliseconds.
        /// </summary>
        private struct DbPerformanceStruct
        {
            public int Counter { get; set; }
            public int Errors { get; set; }
            public double Time { get; set; }
        }

        /// <summary>
        /// Supplies the second and minute to millisecond conversions used for the lock timeout and
        /// the connection wait.
        /// </summary>
        private static readonly IEmaUtils EmaUtils = new EmaUtils();
    }
}
