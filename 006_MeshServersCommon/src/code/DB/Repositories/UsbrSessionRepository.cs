/*
 * Stores and reads USBR session records through stored procedures and maps the returned rows onto
 * UsbrSession objects. Each method binds its arguments as SqlParameters, sending null optional
 * values as DBNull, and runs the procedure through MeshDatabase. Insert, update, disconnect and
 * tenant queries treat a DbReturn column in the result as a failure and throw with the first row's
 * ErrorMessage. Other results are mapped through GetUsbrSessionDataRow, except in the tenant
 * query, which maps its own columns. A separate method builds, without running, a T-SQL batch that
 * seeds the session state lookup table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.Logging;

namespace MeshServersCommon.code.DB.Repositories
{
    public class UsbrSessionRepository : IUsbrSessionRepository
    {
        /// <summary>
        /// Converts the StartTime and LastUpdate column values to DateTime for every mapped
        /// session.
        /// </summary>
        readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        /// <summary>
        /// GetUsbrSessionSp serves both the by-id read and the all-sessions read through
        /// GetUsbrSessionMetadata.
        /// </summary>
        private const string InsertUsbrSessionSp = "[dbo].[USP_InsertUsbrSession]";
        private const string GetUsbrSessionSp = "[dbo].[USP_GetUsbrSession]";
        private const string GetUsbrSessionByStateSp = "[dbo].[USP_GetUsbrSessionByState]";
        private const string GetUsbrSessionByEndpointIdSp = "[dbo].[USP_GetUsbrSessionByEndpointId]";
        private const string UpdateUsbrSessionSp = "[dbo].[USP_UpdateUsbrSession]";
        private const string UpdateUsbrSessionStateToDisconnectedDueToErrorSp = "[dbo].[USP_UpdateUsbrSessionStateToDisconnectedDueToError]";
        private const string GetUsbrSessionsByTenantIdSp = "[dbo].[USP_GetUsbrSessionsByTenantId]";
        /// <summary>
        /// Inserts a session and returns the row the procedure sends back, mapped to a new object,
        /// or null when it returns no rows; a null StartTime is sent as DBNull.
        /// </summary>
        public async Task<UsbrSession> CreateUsbrSession(UsbrSession usbrSession)
        {
            UsbrSession usbrSessionCreated = null;

            using (DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(InsertUsbrSessionSp,
                parameters: new List<SqlParameter>
                {
                    new SqlParameter("@UsbrSessionId", usbrSession.UsbrSessionId),
                    new SqlParameter("@StartTime", usbrSession.StartTime ?? (object)DBNull.Value),
                    new SqlParameter("@State", usbrSession.SessionState),
                    new SqlParameter("@LastImrResult", usbrSession.LastImrResult),
                    new SqlParameter("@EndpointId", usbrSession.EndpointId),
                    new SqlParameter("@UserId", usbrSession.UserId),
                    new SqlParameter("@UsbrImageIdIso", usbrSession.UsbrImageIdIso),
                    new SqlParameter("@UsbrImageIdImg", usbrSession.UsbrImageIdImg),
                    new SqlParameter("@IsIdle", usbrSession.IsIdle)
                }))
            {
                // A DbReturn column marks the procedure's error result; its first row's
                // ErrorMessage becomes the exception text, so an error table needs at least one
                // row with a string message.
                if (dt.Columns.Contains("DbReturn"))
                {
                    throw new Exception((string)dt.Rows[0]["ErrorMessage"]);
                }
                else if (dt.Rows.Count > 0)
                {
                    usbrSessionCreated = GetUsbrSessionDataRow(dt.Rows[0]);
                }
            }

            return usbrSessionCreated;
        }

        /// <summary>
        /// Passes a non-null id, so the result is the session when exactly one row matches and null
        /// when none or several do.
        /// </summary>
        public async Task<UsbrSession> GetUsbrSessionById(Guid usbrSessionId)
        {
            return await GetUsbrSessionMetadata(usbrSessionId, false);
        }

        /// <summary>
        /// Forces the list case, so the result is a list even with zero or one row.
        /// </summary>
        public async Task<List<UsbrSession>> GetUsbrSession()
        {
            return await GetUsbrSessionMetadata(null, true);
        }

        /// <summary>
        /// This method can be:
        ///     returns a list (forceReturnList = true); or
        ///     returns a single item (usbrSessionId != Guid.Empty, forceReturnList = false); or
        ///     returns a list (usbrSessionId == Guid.Empty, forceReturnList = false).
        /// </summary>
        /// <param name="forceReturnList"></param>
        private async Task<dynamic> GetUsbrSessionMetadata(Guid? usbrSessionId = null, bool forceReturnList = false)
        {
            List<UsbrSession> usbrSessions = new List<UsbrSession>();

            using (DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(GetUsbrSessionSp,
                parameters: new List<SqlParameter>
                {
                     new SqlParameter("@UsbrSessionId", usbrSessionId ?? (object)DBNull.Value),
                }))
            {
                if (dt.Rows.Count > 0)
                {
                    usbrSessions.AddRange(dt.Rows.Cast<DataRow>().Select(dataRow => GetUsbrSessionDataRow(dataRow)));
                }
            }

            // A single row is returned unwrapped unless the caller forced a list.
            if ((usbrSessions.Count == 1) && (forceReturnList == false))
            {
                return usbrSessions[0];
            }

            // Reached with zero rows, several rows or a forced list: a null id yields the list,
            // possibly empty, while any non-null id, Guid.Empty included, yields null; for example
            // an id matching no row gives null, not an empty list.
            return usbrSessionId == null ? usbrSessions : (dynamic)null;
        }

        /// <summary>
        /// Returns every session the state procedure yields, or an empty list; unlike the insert
        /// and update methods it does not look for a DbReturn column.
        /// </summary>
        public async Task<List<UsbrSession>> GetUsbrSessionByState(Globals.UsbrSessionState sessionState)
        {
            List<UsbrSession> usbrSessions = new List<UsbrSession>();

            using (DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(GetUsbrSessionByStateSp,
               parameters: new List<SqlParameter>
               {
                    new SqlParameter("@State", sessionState)
               }))
            {
                if (dt.Rows.Count > 0)
                {
                    usbrSessions.AddRange(dt.Rows.Cast<DataRow>().Select(dataRow => GetUsbrSessionDataRow(dataRow)));
                }
            }

            return usbrSessions;
        }

        /// <summary>
        /// Same pattern as GetUsbrSessionByState, keyed by the endpoint id bytes.
        /// </summary>
        public async Task<List<UsbrSession>> GetUsbrSessionByEndpointId(byte[] endpointId)
        {
            List<UsbrSession> usbrSessions = new List<UsbrSession>();

            using (DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(GetUsbrSessionByEndpointIdSp,
               parameters: new List<SqlParameter>
               {
                    new SqlParameter("@EndpointId", endpointId)
               }))
            {
                if (dt.Rows.Count > 0)
                {
                    usbrSessions.AddRange(dt.Rows.Cast<DataRow>().Select(dataRow => GetUsbrSessionDataRow(dataRow)));
                }
            }

            return usbrSessions;
        }

        /// <summary>
        /// The id and isIdle are always sent, while each null optional argument is sent as DBNull.
        /// Returns the mapped first row, or null when no row comes back.
        /// </summary>
        public async Task<UsbrSession> UpdateUsbrSession(Guid usbrSessionId, bool isIdle, string lastImrResult = null, Globals.UsbrSessionState? sessionState = null, Guid? userId = null, DateTime? startTime = null)
        {
            UsbrSession usbrSessionUpdated = null;

            using (DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(UpdateUsbrSessionSp,
                parameters: new List<SqlParameter>
                {
                     new SqlParameter("@UsbrSessionId", usbrSessionId),
                     new SqlParameter("@StartTime", startTime ?? (object)DBNull.Value),
                     new SqlParameter("@State", sessionState ?? (object)DBNull.Value),
                     new SqlParameter("@LastImrResult", lastImrResult ?? (object)DBNull.Value),
                     new SqlParameter("@UserId", userId ?? (object)DBNull.Value),
                     new SqlParameter("@IsIdle", isIdle)
                }))
            {
                if (dt.Columns.Contains("DbReturn"))
                {
                    throw new Exception((string)dt.Rows[0]["ErrorMessage"]);
                }
                else if (dt.Rows.Count > 0)
                {
                    usbrSessionUpdated = GetUsbrSessionDataRow(dt.Rows[0]);
                }
            }

            return usbrSessionUpdated;
        }

        /// <summary>
        /// Runs the disconnect-due-to-error procedure for a user and reports whether it returned a
        /// Changes count of exactly 1.
        /// </summary>
        public async Task<bool> UpdateUsbrSessionStateToDisconnectedDueToError(Guid userId)
        {
            bool isDisconnected = false;

            using (DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(UpdateUsbrSessionStateToDisconnectedDueToErrorSp,
                parameters: new List<SqlParameter>
                {
                     new SqlParameter("@UserId", userId),
                }))
            {
                if (dt.Columns.Contains("DbReturn"))
                {
                    throw new Exception(dt.Rows[0]["ErrorMessage"].ToString());
                }

                // Requires at least one row with an int Changes column, otherwise the indexer or
                // unboxing throws; a count of 0 or 2 both give false.
                isDisconnected = (int)dt.Rows[0]["Changes"] == 1;
            }
            return isDisconnected;
        }

        /// <summary>
        /// Maps rows inline rather than through GetUsbrSessionDataRow, so StartTime and IsIdle keep
        /// their defaults, and the direct casts throw on a DBNull column, where the shared mapper
        /// would give an empty LastImrResult. An empty result yields an empty list.
        /// </summary>
        public async Task<List<UsbrSession>> GetUsbrSessionsByTenantId(Guid tenantId)
        {
            DataTable dt = await MeshDatabase.ExecuteDataTableSqlAsync(GetUsbrSessionsByTenantIdSp,
                parameters: new List<SqlParameter>
                {
                     new SqlParameter("@TenantId", tenantId),
                });

            if (dt.Columns.Contains("DbReturn"))
            {
                throw new Exception((string)dt.Rows[0]["ErrorMessage"]);
            }

            List<UsbrSession> usbrSessionsOnTenant = new List<UsbrSession>();
            foreach (DataRow dr in dt.Rows)
            {
                UsbrSession session = new UsbrSession
                {
                    UsbrSessionId = (Guid)dr["UsbrSessionId"],
                    LastUpdate = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dr["LastUpdate"]),
                    SessionState = (Globals.UsbrSessionState)dr["State"],
                    LastImrResult = (string)dr["LastImrResult"],
                    EndpointId = (byte[])dr["EndpointId"],
                    UserId = (Guid)dr["UserId"],
                    UsbrImageIdIso = (int)dr["UsbrImageIdIso"],
                    UsbrImageIdImg = (int)dr["UsbrImageIdImg"],
                };
                usbrSessionsOnTenant.Add(session);
            }

            return usbrSessionsOnTenant;
        }

        /// <summary>
        /// Builds one UsbrSession from a row, or returns null for a null row. Id columns go through
        /// their string form to Guid.Parse, so a DBNull id throws a FormatException. A DBNull
        /// LastImrResult becomes an empty string, while the remaining columns are cast directly and
        /// must hold the expected types.
        /// </summary>
        private UsbrSession GetUsbrSessionDataRow(DataRow data)
        {
            UsbrSession usbrSession = null;

            if (data != null)
            {
                usbrSession = new UsbrSession()
                {
                    UsbrSessionId = Guid.Parse(data["UsbrSessionId"].ToString()),
                    StartTime = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(data["StartTime"]),
                    LastUpdate = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(data["LastUpdate"]),
                    SessionState = (Globals.UsbrSessionState)data["State"],
                    LastImrResult = data["LastImrResult"].ToString(),
                    EndpointId = (byte[])data["EndpointId"],
                    UserId = Guid.Parse(data["UserId"].ToString()),
                    UsbrImageIdIso = (int)data["UsbrImageIdIso"],
                    UsbrImageIdImg = (int)data["UsbrImageIdImg"],
                    IsIdle = (bool)data["IsIdle"],
                };
            }

            return usbrSession;
        }

        /// <summary>
        /// Builds one T-SQL batch, without running it, that inserts each of seven session state
        /// names into the lookup table only if that name is not already present, so running the
        /// batch twice adds no duplicates.
        /// </summary>
        public string CreateQueryStringToFillSessionStateTable()
        {
            string query = string.Empty;
            // Both the format string and the interpolation write the enum member's name, so the
            // SELECT compares and the INSERT stores text such as Initialized, not the numeric
            // value; a new state member needs its own block here.
            query +=
               string.Format("IF NOT EXISTS (SELECT {0} FROM {1} WHERE {2} = '{3}') ", "State", "[dbo].[SessionState_UsbrSession]", "State", Globals.UsbrSessionState.Initialized) +
               $"BEGIN INSERT INTO {"[dbo].[SessionState_UsbrSession]"} ({"State"}) VALUES (N'{Globals.UsbrSessionState.Initialized}') END;";

            query +=
              string.Format("IF NOT EXISTS (SELECT {0} FROM {1} WHERE {2} = '{3}') ", "State", "[dbo].[SessionState_UsbrSession]", "State", Globals.UsbrSessionState.Connected) +
              $"BEGIN INSERT INTO {"[dbo].[SessionState_UsbrSession]"} ({"State"}) VALUES (N'{Globals.UsbrSessionState.Connected}') END;";

            query +=
              string.Format("IF NOT EXISTS (SELECT {0} FROM {1} WHERE {2} = '{3}') ", "State", "[dbo].[SessionState_UsbrSession]", "State", Globals.UsbrSessionState.ConnectionDroppedMaxSessions) +
              $"BEGIN INSERT INTO {"[dbo].[SessionState_UsbrSession]"} ({"State"}) VALUES (N'{Globals.UsbrSessionState.ConnectionDroppedMaxSessions}') END;";

            query +=
              string.Format("IF NOT EXISTS (SELECT {0} FROM {1} WHERE {2} = '{3}') ", "State", "[dbo].[SessionState_UsbrSession]", "State", Globals.UsbrSessionState.DisconnectedByUser) +
              $"BEGIN INSERT INTO {"[dbo].[SessionState_UsbrSession]"} ({"State"}) VALUES (N'{Globals.UsbrSessionState.DisconnectedByUser}') END;";

            query +=
              string.Format("IF NOT EXISTS (SELECT {0} FROM {1} WHERE {2} = '{3}') ", "State", "[dbo].[SessionState_UsbrSession]", "State", Globals.UsbrSessionState.DisconnectedDueToError) +
              $"BEGIN INSERT INTO {"[dbo].[SessionState_UsbrSession]"} ({"State"}) VALUES (N'{Globals.UsbrSessionState.DisconnectedDueToError}') END;";

            query +=
              string.Format("IF NOT EXISTS (SELECT {0} FROM {1} WHERE {2} = '{3}') ", "State", "[dbo].[SessionState_UsbrSession]", "State", Globals.UsbrSessionState.DisconnectedDueToIdleTimeout) +
              $"BEGIN INSERT INTO {"[dbo].[SessionState_UsbrSession]"} ({"State"}) VALUES (N'{Globals.UsbrSessionState.DisconnectedDueToIdleTimeout}') END;";

            query +=
              string.Format("IF NOT EXISTS (SELECT {0} FROM {1} WHERE {2} = '{3}') ", "State", "[dbo].[SessionState_UsbrSession]", "State", Globals.UsbrSessionState.DisconnectedDueToUserConsent) +
              $"BEGIN INSERT INTO {"[dbo].[SessionState_UsbrSession]"} ({"State"}) VALUES (N'{Globals.UsbrSessionState.DisconnectedDueToUserConsent}') END;";

            // The blocks are joined with no separator beyond each block's closing semicolon, so
            // the caller gets one batch to execute as a whole.
            return query;
        }
    }
}
