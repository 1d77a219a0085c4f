/*
 * Runs a fixed set of database cleanup stored procedures one after another through the injected
 * database wrapper. PerformCleanup builds a table mapping each procedure name to a flag that says
 * whether it takes the retention period. It then runs each procedure and disposes the result
 * without reading it.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using MeshServersCommon.code.DB.Wrappers;

namespace MeshServersCommon.code.DB
{
    public class GeneralDbUtils : IGeneralDbUtils
    {
        private const string SpCleanUpNodeHistory = "USP_CleanUpEndpointHistory";
        private const string SpCleanUpServerEvents = "USP_CleanUpServerEvents";
        private const string SpCleanUpServerEventsForSwarmServerLogout = "USP_CleanUpServerEventsForSwarmServerLogout";
        private const string SpCleanUpUsbrSessions = "USP_CleanUpUsbrSessions";
        private const int EndpointIdByteLength = 32;
        
        private readonly IDBCoreWrapper _dbCoreWrapper;

        public GeneralDbUtils(IDBCoreWrapper dbCoreWrapper)
        {
            this._dbCoreWrapper = dbCoreWrapper;
        }

        public void PerformCleanup(int auditLogRetentionPeriodInDays)
        {
            // Procedures flagged true receive @RetentionPeriod in days; the swarm-logout and
            // session cleanups are called with no parameters.
            Dictionary<string, bool> storedProcedures = new Dictionary<string, bool>();
            storedProcedures.Add(SpCleanUpNodeHistory, true);
            storedProcedures.Add(SpCleanUpServerEvents, true);
            storedProcedures.Add(SpCleanUpServerEventsForSwarmServerLogout, false);
            storedProcedures.Add(SpCleanUpUsbrSessions, false);
            
            foreach (KeyValuePair<string, bool> sp in storedProcedures)
            {
                using (SqlCommand sqlCmd = new SqlCommand(sp.Key))
                {
                    sqlCmd.CommandType = CommandType.StoredProcedure;
                    if (sp.Value)
                        sqlCmd.Parameters.Add(new SqlParameter("@RetentionPeriod", auditLogRetentionPeriodInDays));

                    // Reading .Result blocks until each procedure finishes, so the procedures run
                    // strictly in turn; the returned object is disposed at once because nothing is
                    // read from it.
                    using (_dbCoreWrapper.ExecuteQuerySafe(sqlCmd).Result)
                    {
                    }
                }
            }
        }
    }
}
