using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using MeshServersCommon;

namespace MeshAjaxServer
{
    /// <summary>
    /// The AJAX server's own queries; the shared ones (logging, node and policy lookups) are
    /// reached through this name from MeshServersCommon.MeshDatabase.
    /// </summary>
    public class MeshDatabase : MeshServersCommon.MeshDatabase
    {
        public static MeshDatabase GetDatabase()
        {
            // Lazily creates one shared instance; the check and the assignment are not locked, so
            // two first callers on different threads can each construct one.
            if (MainDatabase != null) return MainDatabase;
            MainDatabase = new MeshDatabase();
            return MainDatabase;
        }

        /// <summary>
        /// Private so GetDatabase is the only way to get an instance.
        /// </summary>
        private MeshDatabase()
        {

        }

        // Checks the ajax cookie and returns the user id it belongs to, refreshing the cookie when it is close to expiring.
        
        public Guid CheckAjaxCookie(string cookie, int ajaxCookieAutoRefreshRange, int ajaxCookieIdleTimeout, out DateTime expire)
        {
            // Stays MinValue on every early return, so callers can tell a rejected cookie from a
            // valid one by the expiry as well as by Guid.Empty.
            expire = DateTime.MinValue;
            Guid userid;
            bool refresh = false;

            //First, check if the user cookie is valid.
            if (cookie == null || cookie.Length != 32) return Guid.Empty;

            //check if the coookie is for an active user
            if (MeshServersCommon.code.DB.Repositories.AccessTokenRepository.CheckValidUserToken(
                MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByAjaxCookie(cookie)) == false)
            {
                // Rejected before the stored procedure runs, so a cookie whose token is no longer
                // valid is never refreshed.
                return Guid.Empty;
            }

            using (SqlCommand command = new SqlCommand("[dbo].[SecurityCookies_CheckAndDelete]"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@Cookie", cookie);

                using (DBCore.DBWrap result = DBCore.ExecuteQuerySafe(command).Result)
                {
                    // No row means the procedure found no live cookie; Guid.Empty is the only
                    // failure signal returned to the caller.
                    if (result.DbDataReader == null || result.DbDataReader.HasRows == false || result.DbDataReader.Read() == false) return Guid.Empty;
                    userid = result.DbDataReader.GetSqlGuid(0).Value;
                    // Column 1 is read as minutes left; with a refresh range of 5, a cookie with 3
                    // minutes left is extended and one with 20 is not.
                    int mtts = result.DbDataReader.GetSqlInt32(1).Value;
                    if (mtts <= ajaxCookieAutoRefreshRange) { refresh = true; }
                    // Expiry is estimated from the local clock plus the remaining minutes, not
                    // read from the database.
                    expire = DateTime.UtcNow.AddMinutes(mtts);
                }
            }

            // Refresh the cookie
            if (refresh)
            {
                using (SqlCommand command = new SqlCommand("[dbo].[SecurityCookies_Refresh]"))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@Cookie", cookie);
                    command.Parameters.AddWithValue("@MinutesToAdd", ajaxCookieIdleTimeout);
                    // The task is neither awaited nor checked, so the refresh can still be
                    // running, or can fail, after this method returns.
                    MeshServersCommon.DBCore.ExecuteNonQuerySafe(command, false, "").ConfigureAwait(false);
                }
                // Reported expiry assumes the refresh succeeds, e.g. an idle timeout of 60 gives
                // now plus 60 minutes.
                expire = DateTime.UtcNow.AddMinutes(ajaxCookieIdleTimeout);
            }
            return userid;
        }
        
        // Return a list of all of the active nodes for a given meshid given the database wrapper.
        
        public List<byte[]> GetMeshNodes(byte[] MeshId)
        {
            // Returns null, not an empty list, when no rows match; an empty list only when every
            // returned id was all zeros.
            List<byte[]> nodeids = new List<byte[]>();
            using (SqlCommand command = new SqlCommand("SELECT Nodes.NodeId FROM Nodes WITH (NOLOCK) WHERE Nodes.MeshID = @MeshId AND Nodes.PowerState != -1 AND Nodes.PowerState IS NOT NULL"))
            {
                command.Parameters.AddWithValue("@MeshId", MeshId);
                using (DBCore.DBWrap result = DBCore.ExecuteQuerySafe(command).Result)
                {
                    // Callers must handle null as "no active nodes".
                    if (result.DbDataReader == null || result.DbDataReader.HasRows == false) return null;
                    while (result.DbDataReader.Read())
                    {
                        byte[] nodeid = result.DbDataReader.GetSqlBinary(0).Value;
                        // An all-zero 32-byte id is skipped, so it is never handed to callers as a
                        // node.
                        if (MeshInterface.MeshUtils.ByteArrayCompare(nodeid, new byte[32]) == false)
                        {
                            nodeids.Add(nodeid);
                        }
                    }
                }
            }
            return nodeids;
        }

        // Returns true if the node exists and the name and type of node is returned.  Else, returns false
        
        public bool GetNodeNameAndType(byte[] NodeId, out string name, out int type)
        {
            // Defaults stay in place when false is returned.
            type = 0;
            name = null;
            using (SqlCommand command = new SqlCommand("SELECT ComputerName, PlatformType FROM Nodes WITH (NOLOCK) WHERE NodeId = @NodeId"))
            {
                command.Parameters.AddWithValue("@NodeId", NodeId);
                using (DBCore.DBWrap result = DBCore.ExecuteQuerySafe(command).Result)
                {
                    if (result.DbDataReader == null || result.DbDataReader.HasRows == false || result.DbDataReader.Read() == false) return false;
                    name = result.DbDataReader.GetSqlString(0).Value;
                    // PlatformType is read as a 16-bit value and widened to int.
                    type = result.DbDataReader.GetSqlInt16(1).Value;
                }
            }
            return true;
        }

        #region System Time

        // The offset between the local UTC time and the database UTC time is computed once and kept,
        // so the database time can be estimated locally without querying the database every time.

        private static MeshDatabase MainDatabase = null;
        /// <summary>
        /// Int32.MaxValue is a sentinel, not a real offset; any stored delta is a whole number of
        /// seconds.
        /// </summary>
        private static int DatabaseUtcDelta = Int32.MaxValue; // Special time value that will force a resync

        /// <summary>
        /// Forces the next GetDatabaseUtcTime call to query the database again.
        /// </summary>
        public static void SystemTimeReset() { DatabaseUtcDelta = Int32.MaxValue; }

        // Return the estimated database UTC time, using the stored offset to the local UTC time.
        public DateTime GetDatabaseUtcTime()
        {
            // If the value is not set, compute it.
            if(DatabaseUtcDelta == Int32.MaxValue) { DatabaseUtcDelta = (int)GetDatabaseUtcTimeEx().Subtract(DateTime.UtcNow).TotalSeconds; }
            // The offset is truncated to whole seconds, so the estimate can be up to a second off;
            // if GetDatabaseUtcTimeEx fell back to local time, the delta is zero until reset.
            return DateTime.UtcNow.AddSeconds(DatabaseUtcDelta);
        }

        // Return the database UTC time, or the local UTC time if the database does not answer.
        public DateTime GetDatabaseUtcTimeEx()
        {
            using (SqlCommand command = new SqlCommand("SELECT GETUTCDATE()"))
            {
                using (DBCore.DBWrap result = DBCore.ExecuteQuerySafe(command).Result)
                {
                    // Falls back to local UTC time, so a caller cannot tell a database answer from
                    // the fallback.
                    if (result.DbDataReader == null || result.DbDataReader.HasRows == false || result.DbDataReader.Read() == false) return DateTime.UtcNow;
                    return result.DbDataReader.GetSqlDateTime(0).Value;
                }
            }
        }

        // Return the database UTC time, or DateTime.MinValue if the database does not answer.
        public DateTime GetDatabaseTime()
        {
            using (SqlCommand command = new SqlCommand("SELECT GETUTCDATE()"))
            {
                using (DBCore.DBWrap result = DBCore.ExecuteQuerySafe(command).Result)
                {
                    // Unlike GetDatabaseUtcTimeEx, failure is reported as DateTime.MinValue so
                    // callers can detect it.
                    if (result.DbDataReader == null || result.DbDataReader.HasRows == false || result.DbDataReader.Read() == false) return DateTime.MinValue;
                    return result.DbDataReader.GetSqlDateTime(0).Value;
                }
            }
        }
    

        #endregion
    }
}
