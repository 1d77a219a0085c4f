/*
 * Wraps a set of stored procedures in the Security schema to add, update, read and delete groups
 * and to add or remove a user's group memberships, each through the injected database wrapper. The
 * write methods pass the returned DataTable to MeshDatabase.CheckAndProcessDbResult and turn its
 * Success, Result and Message into a DbOperationResult. The read methods inspect the rows
 * directly, and GetAdGroups and GetAdGroupById share ParseQueryResultIntoGroup to fold several
 * rows into one group. Every public method catches any exception, logs it through _emaUtils with
 * message and stack trace, and returns that call's result instead of throwing.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Wrappers;
using MeshWebCore.WebApi.V13.Models.EntityData;
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace MeshWebCore.WebApi.V13.Models.Repositories {
    /// <summary>
    /// Reports success with DbReturn.Added for reads and deletes as well as inserts, so callers
    /// compare ResultCode against Added rather than a dedicated found or removed code.
    /// </summary>
    public class AdGroupRepository : IAdGroupRepository {
        /// <summary>
        /// Stored procedure names passed to ExecuteDataTableSql, which runs each by name with the
        /// parameter list built in the calling method.
        /// </summary>
        private const string GetAdGroupsSp = "[Security].[AdGroups_GetAdGroups]";
        private const string GetAdGroupByIdSp = "[Security].[AdGroups_GetAdGroupById]";
        private const string GetAdGroupByNameSp = "[Security].[AdGroups_GetAdGroupByName]";
        private const string AddAdGroupSp = "[Security].[AdGroups_AddAdGroup]";
        private const string UpdateAdGroupSp = "[Security].[AdGroups_UpdateAdGroup]";
        private const string RemoveAdGroupSp = "[Security].[AdGroups_RemoveById]";
        private const string HandleAdGroupUserMembership = "[Security].[AdGroups_HandleUserMembership]";

        /// <summary>
        /// Used both to log and wrap caught exceptions and to hex-encode the binary MeshId column
        /// when building endpoint group lists.
        /// </summary>
        private readonly IEmaUtils _emaUtils;
        private readonly IDBCoreWrapper _meshDbCoreWrapper;

        public AdGroupRepository(IEmaUtils emaUtils, IDBCoreWrapper meshDbCoreWrapper) {
            _emaUtils = emaUtils;
            _meshDbCoreWrapper = meshDbCoreWrapper;
        }

        /// <summary>
        /// Adds group object to repository
        /// </summary>
        /// <param name="adGroup">Group object to be added</param>
        /// <returns>Result of the operation</returns>
        public DbOperationResult<ADGroupResponse> Add(AdGroup adGroup) {

            try {
                // Thrown inside the try, so a null group comes back as the logged failure result
                // from the catch block, not as an exception to the caller.
                if (adGroup == null) {
                    throw new ArgumentNullException(nameof(adGroup));
                }
                // The using block disposes the returned DataTable once the result has been read;
                // the creator is sent as @UserId and the configuration values go in unchanged.
                using (var result = _meshDbCoreWrapper.ExecuteDataTableSql(AddAdGroupSp, null,
                         new List<SqlParameter>() {
                                        new SqlParameter("@Id", adGroup.Id),
                                        new SqlParameter("@Name", adGroup.Name),
                                        new SqlParameter("@EmaGroupName", adGroup.EmaSecurityGroupName),
                                        new SqlParameter("@Description", adGroup.EmaSecurityGroupDescription),
                                        new SqlParameter("@RoleId", adGroup.RoleId),
                                        new SqlParameter("@TenantId", adGroup.TenantId),
                                        new SqlParameter("@UserId", adGroup.CreatedBy),
                                        new SqlParameter("@CreatedOn", adGroup.CreatedOn),
                                        new SqlParameter("@AccessRights", adGroup.AccessRights),
                                        new SqlParameter("@EndpointGroups", adGroup.EndpointGroups)
                         })) {
                    // Reads the stored procedure's status row into Success, a numeric Result
                    // castable to DbReturn, and Message.
                    var dbRes = MeshDatabase.CheckAndProcessDbResult(result);
                    if (dbRes.Success) {
                        // The response is built from the input object, not from database output,
                        // so any value the procedure sets itself does not appear in it.
                        return new DbOperationResult<ADGroupResponse> {
                            ResultCode = DbReturn.Added,
                            Result = adGroup.ToResponse<ADGroupResponse>()
                        };
                    }
                    else {
                        // On failure the procedure's own numeric result is passed through as the
                        // DbReturn code along with its message.
                        return new DbOperationResult<ADGroupResponse> {
                            ResultCode = (DbReturn)dbRes.Result,
                            Message = dbRes.Message
                        };
                    }
                }
            }
            catch (Exception e) {
                return _emaUtils.HandleExceptionWithLogger<ADGroupResponse>("AdGroupRepository.AddAdGroup: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);                
            }
        }

        /// <summary>
        /// Updates group object to repository
        /// </summary>
        /// <param name="adGroup">Group object to be updated</param>
        /// <returns>Result of the operation</returns>
        public DbOperationResult<ADGroupUpdateResponse> Update(AdGroup adGroup) {

            try {
                if (adGroup == null) {
                    throw new ArgumentNullException(nameof(adGroup));
                }
                // Unlike Add, no @Name parameter is sent, so the group's name is not changed
                // through this call.
                using (var result = _meshDbCoreWrapper.ExecuteDataTableSql(UpdateAdGroupSp, null,
                         new List<SqlParameter>() {
                                        new SqlParameter("@AdGroupId", adGroup.Id),
                                        new SqlParameter("@EmaGroupName", adGroup.EmaSecurityGroupName),
                                        new SqlParameter("@Description", adGroup.EmaSecurityGroupDescription),
                                        new SqlParameter("@RoleId", adGroup.RoleId),
                                        new SqlParameter("@TenantId", adGroup.TenantId),
                                        new SqlParameter("@ModifiedBy", adGroup.ModifiedBy),
                                        new SqlParameter("@ModifiedOn", adGroup.ModifiedOn),
                                        new SqlParameter("@AccessRights", adGroup.AccessRights),
                                        new SqlParameter("@EndpointGroups", adGroup.EndpointGroups)
                         })) {
                    var dbRes = MeshDatabase.CheckAndProcessDbResult(result);
                    // Accepts either Updated or Added from the procedure and reports both as
                    // Updated; for example a procedure result of Added becomes ResultCode Updated.
                    if (dbRes.Success && ((DbReturn)dbRes.Result == DbReturn.Updated || (DbReturn)dbRes.Result == DbReturn.Added)) {
                        return new DbOperationResult<ADGroupUpdateResponse> {
                            ResultCode = DbReturn.Updated,
                            Result = adGroup.ToResponse<ADGroupUpdateResponse>()
                        };
                    }
                    else {
                        return new DbOperationResult<ADGroupUpdateResponse> {
                            ResultCode = (DbReturn)dbRes.Result,
                            Message = dbRes.Message
                        };
                    }
                }
            }
            catch (Exception e) {
                return _emaUtils.HandleExceptionWithLogger<ADGroupUpdateResponse>("AdGroupRepository.UpdateGroup: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Return group object based on provided name
        /// </summary>
        /// <param name="name">Group name to search for</param>
        /// <returns>Result of the operation with the found group</returns>
        public DbOperationResult<AdGroup> GetAdGroupByName(string name) {
            try {
                // Only the first returned row is read; later rows for the same name are ignored.
                using (var result = _meshDbCoreWrapper.ExecuteDataTableSql(GetAdGroupByNameSp, null,
                    new List<SqlParameter>() {
                        new SqlParameter("@Name", name)
                    })) {

                    // A found group carries only identity, tenant, role and creation fields;
                    // access rights and endpoint groups stay unset, and CreatedOn is not converted
                    // to UTC as it is in ParseQueryResultIntoGroup.
                    if (result.Rows.Count > 0) {
                        return new DbOperationResult<AdGroup> {
                            ResultCode = DbReturn.Added,
                            Result = new AdGroup {
                                Id = (Guid)result.Rows[0]["Id"],
                                Name = result.Rows[0]["Name"].ToString(),
                                TenantId = result.Rows[0]["TenantId"] != DBNull.Value ? (Guid?)result.Rows[0]["TenantId"] : null,
                                RoleId = (int)result.Rows[0]["RoleId"],
                                CreatedOn = (DateTime)result.Rows[0]["CreatedOn"],
                                CreatedBy = (Guid)result.Rows[0]["CreatedBy"],
                            }
                        };
                    }
                }
                // Reached only when the query returns zero rows; the DataTable has already been
                // disposed by then.
                return new DbOperationResult<AdGroup> {
                    ResultCode = DbReturn.Nothing,
                    Message = "No group found with provided name."
                };
            }
            catch (Exception e) {
                return _emaUtils.HandleExceptionWithLogger<AdGroup>("AdGroupRepository.GetAdGroupByName: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Return list of groups
        /// </summary>
        /// <returns>>Result of the operation</returns>
        public DbOperationResult<List<ADGroupResponse>> GetAdGroups() {
            try {
                // Runs without parameters and returns Added even when the table is empty, yielding
                // an empty list rather than a Nothing code.
                using (var result = _meshDbCoreWrapper.ExecuteDataTableSql(GetAdGroupsSp, null, null)) {
                    return new DbOperationResult<List<ADGroupResponse>> {
                        ResultCode = DbReturn.Added,
                        Result = ParseQueryResultIntoGroup(result)
                    };
                }
            }
            catch (Exception e) {
                return _emaUtils.HandleExceptionWithLogger<List<ADGroupResponse>>("AdGroupRepository.GetAdGroup: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Return group with given id
        /// </summary>
        /// <param name="adGroupId">Id of the group to search for.</param>
        /// <returns>>Result of the operation</returns>
        public DbOperationResult<ADGroupResponse> GetAdGroupById(Guid adGroupId) {
            try {
                using (var result = _meshDbCoreWrapper.ExecuteDataTableSql(GetAdGroupByIdSp, null, new List<SqlParameter>() {
                        new SqlParameter("@Id", adGroupId)
                    })) {

                    // Several rows may describe the same group, one per endpoint, so they are
                    // folded first and the first resulting group is returned.
                    if (result.Rows.Count > 0) {
                        return new DbOperationResult<ADGroupResponse> {
                            ResultCode = DbReturn.Added,
                            Result = ParseQueryResultIntoGroup(result).First()
                        };
                    }
                }
                return new DbOperationResult<ADGroupResponse> {
                    ResultCode = DbReturn.Nothing,
                    Message = "No group found with provided id."
                };
            }
            catch (Exception e) {
                return _emaUtils.HandleExceptionWithLogger<ADGroupResponse>("AdGroupRepository.GetAdGroup: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Deletes AdGroup with given id.
        /// </summary>
        /// <param name="adGroupId">Id of the group to be deleted.</param>
        /// <returns>Result of the operation.</returns>
        public DbOperationResult<ADGroupResponse> DeleteAdGroup(Guid adGroupId) {

            try {
                using (var result = _meshDbCoreWrapper.ExecuteDataTableSql(RemoveAdGroupSp, null,
                    new List<SqlParameter>() {
                        new SqlParameter("@Id", adGroupId)
                    })) {
                    var dbResult = MeshDatabase.CheckAndProcessDbResult(result);
                    // Treats removal as successful only when the procedure reports Added; any
                    // other code, including Nothing, is passed through with its message.
                    if (dbResult.Success && (DbReturn)dbResult.Result == DbReturn.Added) {
                        return new DbOperationResult<ADGroupResponse> {
                            ResultCode = DbReturn.Added
                        };
                    }
                    else {
                        return new DbOperationResult<ADGroupResponse> {
                            ResultCode = (DbReturn)dbResult.Result,
                            Message = dbResult.Message
                        };
                    }
                }
            }
            catch (Exception e) {
                return _emaUtils.HandleExceptionWithLogger<ADGroupResponse>("AdGroupRepository.RemoveADGroup: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Performs add or remove user membership based on given groups. 
        /// If CleanupOnly is false mapping to given groups will be added otherwise they will be removed.
        /// </summary>
        /// <param name="adGroups">List of AdGroup Ids.</param>
        /// <param name="userId">User Id.</param>
        /// <param name="cleanupOnly">Indicates whether the operation should perform cleanup only or add operation.</param>
        public DbOperationResult<ADGroupResponse> HandleAdGroupMembership(List<Guid> adGroups, Guid userId, bool cleanupOnly) {
            try {
                // An empty list throws here, and a null list throws from Any; both are caught
                // below and returned as a logged failure.
                if (!adGroups.Any()) {
                    throw new ArgumentNullException(nameof(adGroups));
                }

                // The table of ids is disposed after the call, which is why the procedure call is
                // nested inside this using block.
                using (var sqlParamValue = CreateAdGroupsDataTable(adGroups)) {
                    // Sent as a table-valued parameter; the DataTable's single Value column must
                    // match the columns of the server-side table type named here.
                    var sqlParameter = new SqlParameter("@AdGroups", SqlDbType.Structured) {
                        TypeName = "[dbo].[UniqueIdentifierList_TVP]",
                        Value = sqlParamValue
                    };

                    using (var result = _meshDbCoreWrapper.ExecuteDataTableSql(HandleAdGroupUserMembership, null, new List<SqlParameter>() {
                        sqlParameter,
                        new SqlParameter("@UserId", userId),
                        new SqlParameter("@CleanupOnly", cleanupOnly)
                    })) {
                        var dbResult = MeshDatabase.CheckAndProcessDbResult(result);
                        // Adding and cleanup share one success code, Added, whichever way
                        // cleanupOnly is set.
                        if (dbResult.Success && (DbReturn)dbResult.Result == DbReturn.Added) {
                            return new DbOperationResult<ADGroupResponse> {
                                ResultCode = DbReturn.Added
                            };
                        }
                        else {
                            return new DbOperationResult<ADGroupResponse> {
                                ResultCode = (DbReturn)dbResult.Result,
                                Message = dbResult.Message
                            };
                        }
                    }
                }
            } catch(Exception e) {
                return _emaUtils.HandleExceptionWithLogger<ADGroupResponse>("AdGroupRepository.HandleAdGroupMembership: Unexpected exception -Message: " + e.Message + " StackTrace: " + e.StackTrace);
            }
           
        }

        /// <summary>
        /// Creates DataTable object filled with given list of adGroups to be later used as SP parameter.
        /// </summary>
        /// <param name="groups">List of AdGroups to be added to DataTable.</param>
        /// <returns>DataTable object with all given adGroups.</returns>
        private DataTable CreateAdGroupsDataTable(List<Guid> groups) {
            // Keeps list order and duplicates; an id that appears twice in the list produces two
            // rows in the table.
            var dataTable = new DataTable();
            dataTable.Columns.Add("Value", typeof(Guid));

            foreach (var group in groups) {
                var dataRow = dataTable.NewRow();
                dataRow["Value"] = group;
                dataTable.Rows.Add(dataRow);
            }

            return dataTable;
        }

        /// <summary>
        /// Creates List of ADGroups from repository query.
        /// </summary>
        /// <param name="queryResult">Query result coming from repository.</param>
        private List<ADGroupResponse> ParseQueryResultIntoGroup(DataTable queryResult) {
            // Rows are merged only when consecutive, so the query result must be ordered by Id;
            // the same Id split by another group yields two entries.
            if (queryResult == null) {
                throw new ArgumentNullException(nameof(queryResult));
            }
            var groupResult = new List<ADGroupResponse>();
            // The first row always starts a new group because its Id is compared against
            // Guid.Empty.
            var lastGroupId = Guid.Empty;

            for (int i = 0; i < queryResult.Rows.Count; i++) {
                var queryRow = queryResult.Rows[i];

                //if the row contains new group than the last not empty add it to list
                if ((Guid)queryRow["Id"] != lastGroupId) {

                    //add the group first
                    groupResult.Add(new ADGroupResponse {
                        Id = (Guid)queryRow["Id"],
                        Name = queryRow["Name"].ToString(),
                        TenantId = queryRow["TenantId"] != DBNull.Value ? (Guid?)queryRow["TenantId"] : null,
                        RoleId = (int)queryRow["RoleId"],
                        GroupConfiguration = queryRow["MeshId"] != DBNull.Value ? new GroupConfiguration {
                            AccessRights = ((int)queryRow["AccessRights"]).ToObject(),
                            EndpointGroups = new List<string> {
                                _emaUtils.ByteArrayToHex((byte[])queryRow["MeshId"])
                            }
                        } : null,
                        CreatedOn = ((DateTime)queryRow["CreatedOn"]).ToUniversalTime(),
                        CreatedBy = (Guid)queryRow["CreatedBy"],
                    });
                    // Remembers the current group so that following rows with the same Id add
                    // endpoints instead of new groups.
                    lastGroupId = (Guid)queryRow["Id"];
                }
                else {
                    //add another endpoint to the endpoint list of the group
                    groupResult[groupResult.Count - 1].GroupConfiguration?.EndpointGroups.Add(_emaUtils.ByteArrayToHex((byte[])queryRow["MeshId"]));
                }
            }
            return groupResult;
        }
    }
}
