/*
 * Reads and changes endpoint-group rights, peer links and endpoint listings by calling named
 * stored procedures through an IDBCoreWrapper. Most public methods build SqlParameter lists, run
 * the procedure through ExecuteDataTableSql or its async twin, which copy the reader into a
 * DataTable the caller disposes, then map rows to values or dictionaries inside an
 * OperationResult. Those methods catch exceptions, log them through MeshLogger and return Success
 * false with the message and stack trace. CanUserInteractWithEndpointGroup lets exceptions escape,
 * the single-group lookup throws for an empty id before its try block, and GetEndpointCounts
 * returns a dictionary. Four peer-link lookups share GetPeerLinkByUserId and differ only in
 * procedure and the optional @NewSchema parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB.Models;
using static MeshServersCommon.code.DB.UDT.TableTypes;
using MeshServersCommon.code.DB.Wrappers;

namespace MeshServersCommon.code.AccessRight.Repository
{
    public class EndpointGroupRepository : IEndpointGroupRepository
    {
        /// <summary>
        /// Stored procedure names run by the methods below; each is passed as the command text to
        /// the DB wrapper.
        /// </summary>
        public const string AddRemoveAccessSp = "[dbo].[MeshRights_AddRemoveAccess]";
        public const string GetEndpointGroupListByUserIdSp = "[dbo].[MeshRights_ListByUserId]";

        public const string GetEndpointGroupListByUserIdAndEndpointGroupIdSp =
            "[dbo].[MeshRights_ListByUserIdAndMeshId]";

        public const string GetEndpointGroupListByMultipleUserIdSp = "[dbo].[MeshRights_ListByDomainEntities]";
        public const string CanUserInteractWithEndpointGroupSp = "[dbo].[MeshRights_SelectByUserAndMeshId]";
        public const string GetRightByUserIdAndEndpointIdSp = "[dbo].[MeshRights_GetNodePermissionsByUseridAndNodeId]";
        public const string GetRightByDomainEntitiesAndEndpointIdSp = "[dbo].[MeshRights_GetNodePermissionsByDomainEntitiesAndNodeId]";
        public const string GetPeerLinkByUserIdAndNotEndpointIdSp = "[dbo].[MeshRights_SelectTopPeerLinkByUserIdAndNotNodeId]";
        public const string GetPeerLinkByUserIdAndTargetEndpointIdSp = "[dbo].[MeshRights_SelectTopPeerLinkByUserIdAndTargetNodeId]";
        public const string GetPeerLinkByExactSwarmServerSp = "[dbo].[MeshRights_SelectTopPeerLinkByExactSwarmServer]";
        public const string GetPeerLinkByUserIdAndEndpointIdSp = "[dbo].[MeshRights_SelectTopPeerLinkByUserIdAndNodeId]";

        public const string GetPeerLinkByUserIdAndEndpointIdAndServerIdSp =
            "[dbo].[MeshRights_SelectTopPeerLinkByUserIdAndNodeIdAndServerId]";

        public const string GetPeerLinkLeadersByUserIdSp = "[dbo].[PeerLinks_SelectLeaders]";
        public const string GetEndpointListSp = "[dbo].[USP_GetEndpointList]";
        public const string GetEndpointCountSp = "[dbo].[USP_GetEndpointCount]";

        private readonly IDBCoreWrapper _dbCoreWrapper;
        /// <summary>
        /// Always a fresh DataCastUtils; unlike the DB wrapper it cannot be supplied by the caller.
        /// Used for the UTC date parsing of endpoint rows.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        /// <summary>
        /// A null wrapper makes the repository create its own DBCoreWrapper; passing one in lets
        /// the database layer be substituted.
        /// </summary>
        public EndpointGroupRepository(IDBCoreWrapper dbCoreWrapper = null)
        {
            _dbCoreWrapper = dbCoreWrapper ?? new DBCoreWrapper();
        }

        /// <summary>
        /// Sends all add/remove items as one table-valued parameter in a single procedure call. An
        /// empty list makes First() throw, and a null list also throws; both are caught and
        /// reported as Success false.
        /// </summary>
        public OperationResult AddRemoveAccess(List<AddRemoveItem> addRemoveItems, Guid callingUser)
        {
            var success = new OperationResult();

            try
            {
                // The column layout of the table-valued parameter is taken from the first item's
                // GetDbTypes, so every item is sent with that layout.
                var addRemoveItemList =
                    new SqlDataCollection<AddRemoveItem>(addRemoveItems.First().GetDbTypes());
                addRemoveItemList.AddRange(addRemoveItems);

                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@GroupsAddRemoveList", SqlDbType.Structured)
                    {
                        TypeName = "[Security].[AddRemoveList_TVP]",
                        Value = addRemoveItemList
                    },
                    new SqlParameter("@CallingUser", callingUser)
                };

                var result = _dbCoreWrapper.ExecuteDataTableSql(AddRemoveAccessSp, null, parameters);

                // A result of four or fewer columns is handed to MeshDatabase.ProcessDbResult to
                // build the outcome; a wider table is returned whole as the result with Success
                // true.
                if (result.Columns.Count <= 4)
                {
                    success = MeshDatabase.ProcessDbResult(result);
                }
                else
                {
                    success.Success = true;
                    success.Result = result;
                }

            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message =
                    "AddRemoveAccess: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// Result holds whatever GetEntitiesFromSqlDb returns for the user, mapped to Mesh; an
        /// empty set still reports Success true.
        /// </summary>
        public OperationResult GetEndpointGroupListByUserId(Guid userId)
        {
            var success = new OperationResult();
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@UserId", userId)
                };

                success.Result =
                    _dbCoreWrapper.GetEntitiesFromSqlDb<Mesh>(GetEndpointGroupListByUserIdSp, null, parameters);
                success.Success = true;
            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message = "GetEndpointGroupListByUserId: Unexpected exception -Message: " + e.Message +
                                  " StackTrace: " + e.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// The id check sits outside the try block, so a null or empty id throws ArgumentException
        /// to the caller instead of returning a failed result.
        /// </summary>
        public OperationResult GetEndpointGroupListByUserIdAndEndpointGroupId(Guid userId, byte[] endpointGroupId)
        {
            if (endpointGroupId == null || endpointGroupId.Length == 0)
            {
                throw new ArgumentException("Endpoint group ID can't be null or empty", nameof(endpointGroupId));
            }

            var success = new OperationResult();
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@UserId", userId),
                    new SqlParameter("@MeshId", endpointGroupId)
                };

                // Only the first matching Mesh is kept; with no rows Result is null while Success
                // stays true, so callers must test Result as well.
                success.Result = _dbCoreWrapper
                    .GetEntitiesFromSqlDb<Mesh>(GetEndpointGroupListByUserIdAndEndpointGroupIdSp, null, parameters)
                    .FirstOrDefault();

                success.Success = true;
            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message =
                    $"GetEndpointGroupListByUserIdAndMeshId('{userId}', '{endpointGroupId}'): Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// Lists groups visible to the given domain entities as dictionaries with MeshID (byte[]),
        /// Name and NodeCount. Zero rows gives Success false with a message, not an empty list.
        /// </summary>
        public OperationResult GetEndpointGroupListByMultipleUserId(string domainEntities)
        {
            var success = new OperationResult();
            try
            {
                var endpointGroupList = new List<Dictionary<string, object>>();

                using(var queryResult = ExecuteDataTableSql(
                    GetEndpointGroupListByMultipleUserIdSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@DomainEntities", domainEntities)
                    }))
                {
                    foreach (DataRow dataRow in queryResult.Rows)
                    {
                        // Direct casts need the exact column types; a DBNull or different type
                        // throws InvalidCastException, caught below, which fails the whole call
                        // rather than skipping the row.
                        var dictionary = new Dictionary<string, object>
                        {
                            {"MeshID", (byte[]) dataRow["MeshID"]},
                            {"Name", (string) dataRow["Name"]},
                            {"NodeCount", (int) dataRow["NodeCount"]}
                        };
                        endpointGroupList.Add(dictionary);
                    }
                }

                if (endpointGroupList.Any())
                {
                    success.Success = true;
                    success.Result = endpointGroupList;
                }
                else
                {
                    success.Success = false;
                    success.Message = "No endpoint group found with provided tenant id.";
                }
            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message = "GetEndpointGroupListByMultipleUserId: Unexpected exception -Message: " +
                                  e.Message + " StackTrace: " + e.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// Returns true only when the first returned row has a non-null MeshID. No try block here,
        /// so database errors reach the caller.
        /// </summary>
        public bool CanUserInteractWithEndpointGroup(string domainEntities, byte[] endpointGroupId)
        {
            // Get endpoint group device entities through domain entities records (users and user groups)
            // The operation will be successful if there are more than 0 records with the provided entities 
            using (var queryResult = ExecuteDataTableSql(
                CanUserInteractWithEndpointGroupSp,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@MeshId", endpointGroupId),
                    new SqlParameter("@DomainEntities", domainEntities)
                })
            )
            {
                return queryResult != null && queryResult.Rows.Count != 0 && !queryResult.Rows[0].IsNull("MeshID");
            }
        }

        /// <summary>
        /// Rights on one endpoint for one user id, mapped to Mesh entities; an empty set still
        /// counts as success.
        /// </summary>
        public OperationResult GetRightByUserIdAndEndpointId(Guid userId, byte[] endpointId)
        {
            var success = new OperationResult();
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@UserId", userId),
                    new SqlParameter("@NodeId", endpointId)
                };

                success.Result =
                    _dbCoreWrapper.GetEntitiesFromSqlDb<Mesh>(GetRightByUserIdAndEndpointIdSp, null, parameters);
                success.Success = true;
            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message = "GetRightByUserIdAndEndpointId: Unexpected exception -Message: " + e.Message +
                                  " StackTrace: " + e.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// Same method name as the user-id overload, but filters by a domain-entities string and
        /// calls the domain-entities procedure.
        /// </summary>
        public OperationResult GetRightByUserIdAndEndpointId(string domainEntities, byte[] endpointId)
        {
            var success = new OperationResult();
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@NodeId", endpointId),
                    new SqlParameter("@DomainEntities", domainEntities)
                };

                success.Result =
                    _dbCoreWrapper.GetEntitiesFromSqlDb<Mesh>(GetRightByDomainEntitiesAndEndpointIdSp, null,
                        parameters);
                success.Success = true;
            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message = "GetRightByUserIdAndEndpointId: Unexpected exception -Message: " + e.Message +
                                  " StackTrace: " + e.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        public OperationResult GetPeerLinkByUserIdAndNotEndpointId(byte[] endpointId, Guid userId, bool newSchema)
        {
            return GetPeerLinkByUserId(GetPeerLinkByUserIdAndNotEndpointIdSp, endpointId, userId, newSchema, true);
        }

        public OperationResult GetPeerLinkByUserIdAndTargetEndpointId(byte[] endpointId, Guid userId, bool newSchema)
        {
            return GetPeerLinkByUserId(GetPeerLinkByUserIdAndTargetEndpointIdSp, endpointId, userId, newSchema, true);
        }

        public OperationResult GetPeerLinkByExactSwarmServer(byte[] endpointId, Guid userId, bool newSchema)
        {
            return GetPeerLinkByUserId(GetPeerLinkByExactSwarmServerSp, endpointId, userId, newSchema, true);
        }

        public OperationResult GetPeerLinkByUserIdAndEndpointId(byte[] endpointId, Guid userId)
        {
            return GetPeerLinkByUserId(GetPeerLinkByUserIdAndEndpointIdSp, endpointId, userId, false, false);
        }

        public OperationResult GetPeerLinkByUserIdAndEndpointIdAndServerId(
            byte[] endpointId,
            Guid userId,
            ushort serverId,
            bool top)
        {
            var success = new OperationResult();
            try
            {
                using (var queryResult = ExecuteDataTableSql(
                    GetPeerLinkByUserIdAndEndpointIdAndServerIdSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@NodeID", endpointId),
                        new SqlParameter("@UserId", userId),
                        new SqlParameter("@ServerId", (int) serverId),
                        new SqlParameter("@Top", top)
                    })
                )
                {
                    if (queryResult.Rows.Count >= 1)
                    {
                        success.Success = true;
                        // Result is the table's whole row collection, not a single server number.
                        success.Result = queryResult.Rows;
                    }
                    else
                    {
                        success.Success = false;
                        success.Message = "No Server with provided endpoint id and user id.";
                    }
                }
            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message = "GetPeerLinkByUserIdAndEndpointIdAndServerId: Unexpected exception -Message: " +
                                  e.Message + " StackTrace: " + e.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// Collects the NodeID byte arrays of all leader rows for the user; no rows gives Success
        /// false.
        /// </summary>
        public OperationResult GetPeerLinkLeadersByUserId(Guid userId)
        {
            var success = new OperationResult();
            try
            {
                var serversList = new List<byte[]>();

                using (var queryResult = ExecuteDataTableSql(
                    GetPeerLinkLeadersByUserIdSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@UserId", userId)
                    })
                )
                {
                    if (queryResult.Rows.Count >= 1)
                    {
                        foreach (DataRow dataRow in queryResult.Rows)
                        {
                            serversList.Add((byte[]) dataRow["NodeID"]);
                        }

                        success.Success = true;
                        success.Result = serversList;
                    }
                    else
                    {
                        success.Success = false;
                        success.Message = "No peer link endpoints found for the provided user id.";
                    }
                }
            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message = "GetPeerLinkLeadersByUserId. Unexpected exception. -Message: " +
                                  e.Message + " -StackTrace: " + e.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// Loads the endpoint list for the domain entities asynchronously and converts it with
        /// ConvertEndpointsWithConnectionStateWithMeVerSpQueryResultToOpsResult; failures while
        /// loading or converting become Success false.
        /// </summary>
        public async Task<OperationResult> GetEndpointsWithConnectionStateWithMeVerAsync(string domainEntities)
        {
            OperationResult success;
            try
            {
                using (var queryResult = await ExecuteDataTableSqlAsync(
                    GetEndpointListSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@DomainEntities", domainEntities)
                    }))
                {
                    success = ConvertEndpointsWithConnectionStateWithMeVerSpQueryResultToOpsResult(
                        queryResult);
                }
            }
            catch (Exception e)
            {
                success = new OperationResult
                {
                    Success = false,
                    Message = "GetEndpointsWithConnectionStateWithMeVerAsync: Unexpected exception -Message: " +
                              e.Message + " StackTrace: " + e.StackTrace
                };
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// Returns dictionary containing count of all tenant enrolled endpoints and count of all endpoints that are provisioned equal or above 1
        /// </summary>
        /// <param name="domainEntities"></param>
        /// <returns>Dictionary containing below key names</returns>
        /// - EndpointsCount
        /// - ProvisionedEndpointsCount
        public async Task<Dictionary<string, int>> GetEndpointCounts(string domainEntities)
        {
            // Starts empty, so a query with no rows, or one that throws before any row is read,
            // returns an empty dictionary.
            var summaryDictionary = new Dictionary<string, int>();

            try
            {
                using (var queryResult = await ExecuteDataTableSqlAsync(
                    GetEndpointCountSp,
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@DomainEntities", domainEntities)
                    }))
                {
                    // Each row replaces the dictionary, so with several rows only the last row's
                    // counts are returned, e.g. rows (10,4) then (12,6) give EndpointsCount 12 and
                    // ProvisionedEndpointsCount 6.
                    foreach (DataRow dataRow in queryResult.Rows)
                    {
                        summaryDictionary = new Dictionary<string, int>
                        {
                            { "EndpointsCount", Convert.ToInt32(dataRow["EndpointsCount"]) },
                            { "ProvisionedEndpointsCount", Convert.ToInt32(dataRow["ProvisionedEndpointsCount"]) }
                        };
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; callers cannot tell a failure from an empty result other
                // than by the missing keys.
                MeshLogger.Log(MeshLogger.Message.Exception,
                    "GetEndpointCounts: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }

            return summaryDictionary;
        }

        /// <summary>
        /// Public so a DataTable can be converted on its own; a null table throws
        /// ArgumentNullException.
        /// </summary>
        public OperationResult ConvertEndpointsWithConnectionStateWithMeVerSpQueryResultToOpsResult(DataTable queryResult)
        {
            if (queryResult == null) throw new ArgumentNullException(nameof(queryResult));

            var success = new OperationResult
            {
                Success = false,
                Message = "No endpoint found with provided tenant id."
            };
            var endpointsList = new List<Dictionary<string, object>>();

            foreach (DataRow dataRow in queryResult.Rows)
            {
                // Rows are parsed one by one; a row that fails is logged and skipped, so one bad
                // row does not drop the rest.
                try
                {
                    endpointsList.Add(ParseEndpointDataFromQueryResult(dataRow));
                }
                catch (Exception e)
                {
                    var errorMessage =
                        "ConvertEndpointsWithConnectionStateWithMeVerSpQueryResultToOpsResult: Unexpected exception -Message: " +
                        e.Message + " StackTrace: " + e.StackTrace;
                    MeshLogger.Log(MeshLogger.Message.Exception, errorMessage);
                }
            }

            // If every row failed or there were none, the prefilled failure result with its
            // message is returned.
            if (!endpointsList.Any())
            {
                return success;
            }

            success.Success = true;
            success.Result = endpointsList;
            return success;
        }

        private OperationResult GetPeerLinkByUserId(
            string storedProcedure,
            byte[] endpointId,
            Guid userId,
            bool newSchema,
            bool useNewSchema)
        {
            var success = new OperationResult();
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@NodeID", endpointId),
                    new SqlParameter("@UserId", userId)
                };

                if (useNewSchema)
                {
                    parameters.Add(new SqlParameter("@NewSchema", newSchema));
                }

                using (var queryResult = ExecuteDataTableSql(
                    storedProcedure,
                    null,
                    parameters)
                )
                {
                    if (queryResult.Rows.Count >= 1)
                    {
                        // The boxed value must be an Int32 for the unbox to succeed; the ushort
                        // conversion keeps the low 16 bits.
                        var server = (ushort) (int) queryResult.Rows[0]["Server"];

                        success.Success = true;
                        success.Result = server;
                    }
                    else
                    {
                        success.Success = false;
                        success.Message = "No Server with provided endpoint id and user id.";
                    }
                }
            }
            catch (Exception e)
            {
                success.Success = false;
                success.Message = "GetPeerLinkByUserId for " + storedProcedure + ": Unexpected exception -Message: " +
                                  e.Message + " StackTrace: " + e.StackTrace;
                MeshLogger.Log(MeshLogger.Message.Exception, success.Message);
            }

            return success;
        }

        /// <summary>
        /// Executes stored procedure
        /// </summary>
        /// <param name="storedProcedureName">Store procedure name.</param>
        /// <param name="commandTimeout">Command timeout duration.</param>
        /// <param name="parameters">Store procedure parameter.</param>
        private DataTable ExecuteDataTableSql(string storedProcedureName, int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            var results = new DataTable();

            try
            {
                using (var dataReader = _dbCoreWrapper.ExecuteReaderSql(storedProcedureName, commandTimeout, parameters))
                {
                    results.Load(dataReader);
                    dataReader.Close();
                }
            }
            catch (Exception)
            {
                // The table is disposed before rethrowing, so on failure the caller gets only the
                // exception and never a half-filled table.
                results.Dispose();
                throw;
            }

            return results;
        }

        /// <summary>
        /// Async twin of ExecuteDataTableSql: only the reader is awaited, while loading rows into
        /// the table runs synchronously.
        /// </summary>
        private async Task<DataTable> ExecuteDataTableSqlAsync(string storedProcedureName, int? commandTimeout = null,
            List<SqlParameter> parameters = null)
        {
            var results = new DataTable();

            try
            {
                using (var dataReader = await _dbCoreWrapper.ExecuteReaderSqlAsync(storedProcedureName, commandTimeout,
                    parameters))
                {
                    results.Load(dataReader);
                    dataReader.Close();
                }
            }
            catch (Exception)
            {
                results.Dispose();
                throw;
            }

            return results;
        }

        /// <summary>
        /// Builds one endpoint dictionary from a row. MeshID and NodeID are cast directly to
        /// string, so a null or non-string value throws and the caller skips the row.
        /// </summary>
        private Dictionary<string, object> ParseEndpointDataFromQueryResult(DataRow dataRow)
        {
            var endpointData = new Dictionary<string, object>
            {
                { "MeshID", (string) dataRow["MeshID"] },
                { "Name", dataRow["Name"].ToString().Trim() },
                { "NodeID", (string) dataRow["NodeID"] },
                { "LastUpdate", !dataRow.IsNull("LastUpdate") ? 
                    _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["LastUpdate"]) :
                    (DateTime?) null },
                {"ComputerName", dataRow["ComputerName"].ToString().Trim()},
                {"PlatformType", GetShortWithNullChecking(dataRow, "PlatformType")},
                {"PowerState", GetIntWithNullChecking(dataRow, "PowerState")},
                {"NodeIdentity", GetIntWithNullChecking(dataRow, "NodeIdentity")},
                {"AgentVersion", Convert.ToInt32(dataRow["AgentVersion"])},
                {"AgentIdentifier", Convert.ToInt32(dataRow["AgentIdentifier"])},
                {"PowerStateUpdate", _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["PowerStateUpdate"])},
                {"ConnectionState", Convert.ToInt32(dataRow["ConnectionState"])},
                {"MEVersion", GetStringWithNullChecking(dataRow, "MEVersion")},
                {"MEFWBuildNumber", GetIntWithNullChecking(dataRow, "MEFWBuildNumber")},
                {"ProvisioningMode", GetShortWithNullChecking(dataRow, "ProvisioningMode")},
                {"ProvisioningState", GetShortWithNullChecking(dataRow, "ProvisioningState")},
                {"AmtControlMode", dataRow.IsNull("AmtControlMode") ? 0 : Convert.ToUInt32(dataRow["AmtControlMode"])},
                {"AmtLinksCount", Convert.ToInt32(dataRow["AmtLinksCount"]) },
                {"Fqdn", dataRow.IsNull("Fqdn") ? "" : (string)dataRow["Fqdn"] },
                {"Brand", dataRow.IsNull("Brand") ? 0 : Convert.ToInt32(dataRow["Brand"])}
            };

            return endpointData;
        }

        /// <summary>
        /// Returns null for DBNull and otherwise converts the value, so a string such as "12"
        /// becomes 12.
        /// </summary>
        private static int? GetIntWithNullChecking(DataRow dataRow, string columnName)
        {
            return dataRow.IsNull(columnName) ? (int?)null : Convert.ToInt32(dataRow[columnName]);
        }

        /// <summary>
        /// Values outside the short range make Convert.ToInt16 throw OverflowException, which fails
        /// the row.
        /// </summary>
        private static short? GetShortWithNullChecking(DataRow dataRow, string columnName)
        {
            return dataRow.IsNull(columnName) ? (short?)null : Convert.ToInt16(dataRow[columnName]);
        }

        /// <summary>
        /// Non-null values are converted to text and trimmed, e.g. " 16.1 " becomes "16.1"; DBNull
        /// stays null.
        /// </summary>
        private static string GetStringWithNullChecking(DataRow dataRow, string columnName)
        {
            return dataRow.IsNull(columnName) ? null : dataRow[columnName].ToString().Trim();
        }
    }
}
