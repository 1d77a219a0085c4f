/*
 * Reads, writes and removes security groups by calling stored procedures through
 * MeshDatabase.ExecuteDataTableSql and turning each returned DataTable into an OperationResult.
 * Writes pack every group into one table-valued parameter, while deletes make one procedure call
 * per group. Reads map rows either with Group.PerformCustomMapping or by hand into
 * GroupUserMeshAction. Every public method that calls the database catches exceptions and returns
 * the logged result of HandleExceptionWithLogger, so callers test Success instead of catching.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MeshServersCommon.code;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.UserRoleSystem.Models;
using System.Data.SqlClient;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public class GroupsRepository : IGroupsRepository
    {
        /// <summary>
        /// These names are sent as the command text, so they must match the procedures in the
        /// database's Security schema exactly.
        /// </summary>
        private const string AddEditGroupSp = "[Security].[Groups_AddEdit]";
        private const string GetTenantGroupsSp = "[Security].[Groups_GetTenantGroups]";
        private const string GetGroupByIdSp = "[Security].[Groups_GetGroupById]";
        private const string RemoveGroupByIdSp = "[Security].[Groups_RemoveById]";
        private const string GetGroupByNameAndTenantIdSp = "[Security].[Groups_GetGroupByNameAndTenantId]";
        private const string GetGroupsByMeshSp = "[Security].[Groups_GetGroupsByMesh]";
        /// <summary>
        /// Each repository instance creates its own helpers; _dataCastUtils is used only by the
        /// hand-written GroupUserMeshAction mapping.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
        private readonly IEmaUtils _emaUtils = new EmaUtils();

        /// <summary>
        /// Sends all groups in one procedure call, so the whole list is inserted or edited by the
        /// database in a single round trip.
        /// </summary>
        public OperationResult AddGroups(List<Group> groups)
        {
            OperationResult result = new OperationResult();
            try
            {
                #region Adding Group TVP
                using (var groupTVP = new DataTable())
                {
                    // DataRowCollection.Add assigns values by position, so this column order and
                    // these types must line up with both Group.GetPropertiesArray and the
                    // [Security].[GroupList_TVP] table type.
                    groupTVP.Columns.Add("GroupId", typeof(int));
                    groupTVP.Columns.Add("Name", typeof(string));
                    groupTVP.Columns.Add("TenantId", typeof(Guid));
                    groupTVP.Columns.Add("Description", typeof(string));
                    groupTVP.Columns.Add("CreatedOn", typeof(DateTime));
                    groupTVP.Columns.Add("CreatedBy", typeof(Guid));
                    // DataColumn does not accept Nullable<T> as a column type, so the underlying
                    // DateTime is used and a missing value is carried as a null cell instead.
                    groupTVP.Columns.Add("ModifiedOn", Nullable.GetUnderlyingType(typeof(DateTime?)));
                    groupTVP.Columns.Add("ModifiedBy", Nullable.GetUnderlyingType(typeof(Guid?)));
                    groupTVP.Columns.Add("Valid", Nullable.GetUnderlyingType(typeof(bool?)));
                    groupTVP.Columns.Add("AccessRights", typeof(int));
                    groupTVP.Columns.Add("AdGroupId", typeof(Guid));

                    foreach (var group in groups)
                    {
                        groupTVP.Rows.Add(group.GetPropertiesArray());
                    }
                    #endregion
                    #region Setting SP Parameters
                    List<SqlParameter> sqlParameters = new List<SqlParameter>();
                    SqlParameter groupsTVPParam = new SqlParameter("@GroupList", SqlDbType.Structured)
                    {
                        TypeName = "[Security].[GroupList_TVP]",
                        Value = groupTVP
                    };

                    sqlParameters.Add(groupsTVPParam);
                    #endregion

                    // The first row is read unguarded below, so an empty result table makes
                    // Rows[0] throw, and the catch turns that into the logged exception result.
                    using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(AddEditGroupSp, null, sqlParameters))
                    {
                        // Update result based if column dbResult exists in the returned data table
                        // We check number >1 because we return <OutputValue> column anyway as well
                        if (spResult.Columns.Count > 1)
                        {
                            // Only with more than one column is the table treated as carrying a
                            // database status. With a single column, result is still the freshly
                            // constructed OperationResult here.
                            result = MeshDatabase.ProcessDbResult(spResult);
                        }
                        // Set output result if we performed Insert
                        if (result.Success && (DBCore.DbReturn)result.Result == DBCore.DbReturn.Added)
                        {
                            // For an insert, the second column of the first row replaces the
                            // status as the result, for example a table shaped (OutputValue,
                            // newValue) yields newValue.
                            result.Result = spResult.Rows[0][1];
                        }
                        else if (spResult.Columns.Count <= 1 || result.Success)
                        {
                            // Every other outcome that ProcessDbResult did not mark as a failure
                            // is turned into success with the first column as the result.
                            result.Success = true;
                            result.Result = spResult.Rows[0][0];
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // The logged text names the method, then the exception message and stack trace,
                // and the returned result replaces anything set before the throw.
                result = _emaUtils.HandleExceptionWithLogger("GroupsRepository.AddGroups: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Each group is removed by its own procedure call, not in one transaction. The result
        /// holds the first failed call's outcome, or the last call's outcome when none failed, and
        /// an exception stops the loop, leaving earlier removals in place.
        /// </summary>
        public OperationResult DeleteGroups(List<Group> groups)
        {
            // With an empty list no procedure runs, and this freshly constructed OperationResult
            // is returned unchanged.
            OperationResult result = new OperationResult();
            try
            {
                OperationResult failedResult = null;
                // Loop items and remove each individually
                foreach (var item in groups)
                {
                    #region Setting SP Parameters
                    List<SqlParameter> sqlParameters = new List<SqlParameter>
                    {
                        new SqlParameter("@GroupId", item.GroupId)
                    };
                    #endregion

                    using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(RemoveGroupByIdSp, null, sqlParameters))
                    {
                        // Each call overwrites result, so without failedResult a later success
                        // would hide an earlier failure.
                        result = MeshDatabase.CheckAndProcessDbResult(spResult);
                        if (!result.Success && failedResult == null)
                            failedResult = result;
                    }
                }
                if (failedResult != null)
                    result = failedResult;
            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("GroupsRepository.DeleteGroups: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Only the first returned row is used, and an empty table becomes a failure result rather
        /// than an exception.
        /// </summary>
        public OperationResult GetGroupById(int groupId)
        {
            OperationResult result;
            try
            {
                #region Setting SP Parameters
                List<SqlParameter> sqlParameters = new List<SqlParameter>
                {
                    new SqlParameter("@GroupId", groupId)
                };
                #endregion

                using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(GetGroupByIdSp, null, sqlParameters))
                {
                    result = ParseQueryResultIntoGroup(spResult);
                }
            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("GroupsRepository.GetGroupById: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Rows are mapped by hand into GroupUserMeshAction objects and stored in a list of Group.
        /// Any row that fails a cast stops the loop, and the catch returns the exception result
        /// instead of a partial list.
        /// </summary>
        public OperationResult GetGroupsPerMeshWithinASameTenant(byte[] meshId)
        {
            OperationResult result;
            try
            {
                var groups = new List<Group>();
                #region Setting SP Parameters
                var sqlParameters = new List<SqlParameter>
                {
                    new SqlParameter("@MeshId", meshId)
                };
                #endregion

                using (var spResult = MeshDatabase.ExecuteDataTableSql(GetGroupsByMeshSp, null, sqlParameters))
                {
                    foreach (DataRow row in spResult.Rows)
                    {
                        groups.Add(ParseQueryResultIntoGroupUserMeshAction(row));
                    }
                }

                // An empty list becomes a failure result, so callers never receive Success with
                // zero groups.
                result = ParseListIntoOperationResult(groups);
            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("GroupsRepository.GetGroupsPerMesh: " +
                                                             $"Unexpected exception -Message: {ex.Message} " +
                                                             $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        public OperationResult GetTenantGroups(Guid? tenantId)
        {
            OperationResult result;
            //if tenantId is null -> it is defaulted to Guid.Empty
            tenantId = tenantId ?? Guid.Empty;
            try
            {
                #region Setting SP Parameters
                // By this point tenantId always holds a value, so the procedure receives
                // Guid.Empty rather than a database null when no tenant was given.
                List<SqlParameter> sqlParameters = new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId)
                };
                #endregion

                using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(GetTenantGroupsSp, null, sqlParameters))
                {
                    result = ParseQueryResultIntoListOfGroups(spResult);
                }
            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("GroupsRepository.GetGroupById: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Looks up by name and tenant together and returns only the first matching row, as
        /// GetGroupById does.
        /// </summary>
        public OperationResult GetGroupByNameAndTenantId(string groupName, Guid tenantId)
        {
            OperationResult result;
            try
            {
                #region Setting SP Parameters
                List<SqlParameter> sqlParameters = new List<SqlParameter>
                {
                    new SqlParameter("@Name", groupName),
                    new SqlParameter("@TenantId", tenantId)
                };
                #endregion

                using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(GetGroupByNameAndTenantIdSp, null, sqlParameters))
                {
                    result = ParseQueryResultIntoGroup(spResult);
                }
            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("GroupsRepository.GetGroupById: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Starts from a failure result and switches it to success only when at least one row was
        /// mapped. On success the message is cleared to an empty string.
        /// </summary>
        public OperationResult ParseQueryResultIntoListOfGroups(DataTable queryResult)
        {
            OperationResult result = new OperationResult
            {
                Success = false,
                Message = "No groups found with provided id."
            };
            var groups = new List<Group>();
            foreach (DataRow row in queryResult.Rows)
            {
                var group = new Group();
                // PerformCustomMapping fills the new group from the row's columns, so its expected
                // column names must match what the tenant procedure returns.
                group.PerformCustomMapping(row);
                groups.Add(group);
            }
            if (!groups.Any())
                return result;

            result.Success = true;
            result.Result = groups;
            result.Message = string.Empty;
            return result;
        }

        /// <summary>
        /// Any rows after the first are ignored, so a query that matches several groups silently
        /// yields the first one the procedure returned.
        /// </summary>
        private OperationResult ParseQueryResultIntoGroup(DataTable queryResult)
        {
            OperationResult result = new OperationResult();
            if (queryResult.Rows.Count > 0)
            {
                DataRow queryResultFirstRow = queryResult.Rows[0];
                var group = new Group();
                group.PerformCustomMapping(queryResultFirstRow);
                
                result.Success = true;
                result.Result = group;
            }
            else
            {
                result.Success = false;
                result.Message = "No group found with provided id.";
            }

            return result;
        }

        /// <summary>
        /// The direct casts on GroupId, TenantId, AccessRights and CreatedBy throw
        /// InvalidCastException when the cell holds DBNull, which aborts the calling read.
        /// </summary>
        private GroupUserMeshAction ParseQueryResultIntoGroupUserMeshAction(DataRow dataRow)
        {
            var groups = new GroupUserMeshAction();
            groups.GroupId = (int)dataRow["GroupId"];
            groups.Name = dataRow["Name"].ToString().Trim();
            groups.TenantId = (Guid)dataRow["TenantId"];
            // A DBNull description becomes an empty string here, because DBNull.Value.ToString()
            // returns an empty string.
            if (dataRow["Description"] != null)
                groups.Description = dataRow["Description"].ToString().Trim();

            groups.Valid = dataRow.IsNull("Valid") ? null : (bool?)dataRow["Valid"];
            groups.AccessRights = (int)dataRow["AccessRights"];

            // CreatedOn goes through the cast helper so the value is returned with UTC kind.
            groups.CreatedOn = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["CreatedOn"]);
            groups.CreatedBy = (Guid)dataRow["CreatedBy"];
            // The nullable audit columns are tested with IsNull first, because casting DBNull to
            // DateTime or Guid would throw.
            groups.ModifiedOn = dataRow.IsNull("ModifiedOn") ? (DateTime?)null : _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["ModifiedOn"]);
            groups.ModifiedBy = dataRow.IsNull("ModifiedBy") ? null : (Guid?)dataRow["ModifiedBy"];
            return groups;
        }

        /// <summary>
        /// Result holds the passed collection itself, not a copy, and an empty collection yields
        /// the same failure message used for the single-group lookups.
        /// </summary>
        private OperationResult ParseListIntoOperationResult<T>(IReadOnlyCollection<T> groups)
        {
            OperationResult result = new OperationResult();
            if (groups.Any())
            {
                result.Success = true;
                result.Result = groups;
            }
            else
            {
                result.Success = false;
                result.Message = "No group found with provided id.";
            }

            return result;
        }
    }
}
