/*
 * Stores and reads AD group records through stored procedures in the Security schema, each run by
 * the injected database wrapper, which returns a DataTable. Write operations pass that table to
 * MeshDatabase.CheckAndProcessDbResult and turn its status into a DbOperationResult. Most
 * operations use DbReturn.Added as their success code, while Update reports DbReturn.Updated.
 * Reads map rows into AdGroup or ADGroupResponse objects, and ParseQueryResultIntoGroup folds
 * consecutive rows of one group into a single response that carries a list of endpoint groups.
 * Every public method catches exceptions and returns the result produced by
 * IEmaUtils.HandleExceptionWithLogger instead of throwing.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Wrappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class AdGroupRepository : IAdGroupRepository
    {
        /// <summary>
        /// Stored procedure names, each run by exactly one public method; a name must match the
        /// procedure defined in the database.
        /// </summary>
        private const string GetAdGroupsSp = "[Security].[AdGroups_GetAdGroups]";
        private const string GetAdGroupByIdSp = "[Security].[AdGroups_GetAdGroupById]";
        private const string GetAdGroupByNameSp = "[Security].[AdGroups_GetAdGroupByName]";
        private const string AddAdGroupSp = "[Security].[AdGroups_AddAdGroup]";
        private const string UpdateAdGroupSp = "[Security].[AdGroups_UpdateAdGroup]";
        private const string RemoveAdGroupSp = "[Security].[AdGroups_RemoveById]";
        private const string HandleAdGroupUserMembership = "[Security].[AdGroups_HandleUserMembership]";

        private readonly IEmaUtils _emaUtils;
        private readonly IDBCoreWrapper _meshDbCoreWrapper;

        public AdGroupRepository(IEmaUtils emaUtils, IDBCoreWrapper meshDbCoreWrapper)
        {
            _emaUtils = emaUtils;
            _meshDbCoreWrapper = meshDbCoreWrapper;
        }

        /// <summary>
        /// Sends every field of the group, including access rights and endpoint groups, as
        /// procedure parameters. On success it reports Added with a response built from the input
        /// object, not from anything read back from the database.
        /// </summary>
        public DbOperationResult<ADGroupResponse> Add(AdGroup adGroup)
        {
            try
            {
                // The throw happens inside the try block, so the caller receives the logged error
                // result rather than an ArgumentNullException.
                if (adGroup == null)
                {
                    throw new ArgumentNullException(nameof(adGroup));
                }

                using var dt = _meshDbCoreWrapper.ExecuteDataTableSql(AddAdGroupSp,
                    parameters: new List<SqlParameter>()
                    {
                        new SqlParameter("@Id", adGroup.Id),
                        new SqlParameter("@Name",adGroup.Name),
                        new SqlParameter("@EmaGroupName",adGroup.EmaSecurityGroupName),
                        new SqlParameter("@Description",adGroup.EmaSecurityGroupDescription),
                        new SqlParameter("@RoleId",adGroup.RoleId),
                        new SqlParameter("@TenantId",adGroup.TenantId),
                        new SqlParameter("@UserId",adGroup.CreatedBy),
                        new SqlParameter("@CreatedOn",adGroup.CreatedOn),
                        new SqlParameter("@AccessRights",adGroup.AccessRights),
                        new SqlParameter("@EndpointGroups",adGroup.EndpointGroups)
                        });

                var statusResult = MeshDatabase.CheckAndProcessDbResult(dt);

                if (statusResult.Success)
                {
                    return new DbOperationResult<ADGroupResponse>()
                    {
                        ResultCode = DbReturn.Added,
                        Result = adGroup.ToResponse<ADGroupResponse>()
                    };
                }

                // On failure, the numeric status from the procedure is cast straight to DbReturn,
                // and its message is passed through.
                return new DbOperationResult<ADGroupResponse>()
                {
                    ResultCode = (DbReturn)statusResult.Result,
                    Message = statusResult.Message
                };
            }
            catch (Exception ex)
            {
                return _emaUtils.HandleExceptionWithLogger<ADGroupResponse>($"{nameof(AdGroupRepository)}.AddAdGroup: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Only modifiable fields and the modification audit values are sent; Name and the creation
        /// fields are not passed.
        /// </summary>
        public DbOperationResult<ADGroupUpdateResponse> Update(AdGroup adGroup)
        {
            try
            {
                if (adGroup == null)
                {
                    throw new ArgumentNullException(nameof(adGroup));
                }

                using var dt = _meshDbCoreWrapper.ExecuteDataTableSql(UpdateAdGroupSp,
                    parameters: new List<SqlParameter>()
                    {
                        new SqlParameter("@AdGroupId", adGroup.Id),
                        new SqlParameter("@EmaGroupName",adGroup.EmaSecurityGroupName),
                        new SqlParameter("@Description",adGroup.EmaSecurityGroupDescription),
                        new SqlParameter("@RoleId",adGroup.RoleId),
                        new SqlParameter("@TenantId",adGroup.TenantId),
                        new SqlParameter("@ModifiedBy",adGroup.ModifiedBy),
                        new SqlParameter("@ModifiedOn",adGroup.ModifiedOn),
                        new SqlParameter("@AccessRights",adGroup.AccessRights),
                        new SqlParameter("@EndpointGroups",adGroup.EndpointGroups)
                        });

                var statusResult = MeshDatabase.CheckAndProcessDbResult(dt);
                if (statusResult.Success)
                {
                    // A successful status carrying either Updated or Added counts as a completed
                    // update and is reported as Updated. A successful status with any other code
                    // falls through to the result below, returned as that code.
                    if ((int)statusResult.Result == (int)DbReturn.Updated ||
                        (int)statusResult.Result == (int)DbReturn.Added)
                    {
                        return new DbOperationResult<ADGroupUpdateResponse>()
                        {
                            ResultCode = DbReturn.Updated,
                            Result = adGroup.ToResponse<ADGroupUpdateResponse>()
                        };
                    }
                }

                return new DbOperationResult<ADGroupUpdateResponse>()
                {
                    ResultCode = (DbReturn)statusResult.Result,
                    Message = statusResult.Message
                };

            }
            catch (Exception ex)
            {
                return _emaUtils.HandleExceptionWithLogger<ADGroupUpdateResponse>($"{nameof(AdGroupRepository)}.UpdateGroup: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Reads only the first returned row and fills the identity, tenant, role and creation
        /// fields, leaving access rights and endpoint groups unset. A found group is reported with
        /// DbReturn.Added.
        /// </summary>
        public DbOperationResult<AdGroup> GetAdGroupByName(string name)
        {
            try
            {
                using var dataTable = _meshDbCoreWrapper.ExecuteDataTableSql(GetAdGroupByNameSp,
                parameters: new List<SqlParameter>
                { new SqlParameter("@Name", name) });

                if (dataTable.Rows.Count > 0)
                {
                    return new DbOperationResult<AdGroup>()
                    {
                        ResultCode = DbReturn.Added,
                        Result = new AdGroup()
                        {
                            Id = (Guid)dataTable.Rows[0]["Id"],
                            Name = dataTable.Rows[0]["Name"].ToString(),
                            TenantId = dataTable.Rows[0]["TenantId"] != DBNull.Value ? (Guid?)dataTable.Rows[0]["TenantId"] : null,
                            RoleId = (int)dataTable.Rows[0]["RoleId"],
                            CreatedOn = (DateTime)dataTable.Rows[0]["CreatedOn"],
                            CreatedBy = (Guid)dataTable.Rows[0]["CreatedBy"],
                        }
                    };
                }
                else
                {
                    // An empty result set is not an error: the caller gets Nothing with an
                    // explanatory message.
                    return new DbOperationResult<AdGroup>()
                    {
                        ResultCode = DbReturn.Nothing,
                        Message = "No group found with provided name."
                    };
                }
            }
            catch (Exception ex)
            {
                return _emaUtils.HandleExceptionWithLogger<AdGroup>($"{nameof(AdGroupRepository)}.{nameof(GetAdGroupByName)}: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Always reports Added when the query runs, even if the list is empty.
        /// </summary>
        public DbOperationResult<List<ADGroupResponse>> GetAdGroups()
        {
            try
            {
                using var dt = _meshDbCoreWrapper.ExecuteDataTableSql(GetAdGroupsSp);
                return new DbOperationResult<List<ADGroupResponse>>()
                {
                    ResultCode = DbReturn.Added,
                    Result = ParseQueryResultIntoGroup(dt)
                };
            }
            catch (Exception ex)
            {
                return _emaUtils.HandleExceptionWithLogger<List<ADGroupResponse>>($"{nameof(AdGroupRepository)}.GetAdGroup: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }
        }

        public DbOperationResult<ADGroupResponse> GetAdGroupById(Guid adGroupId)
        {
            try
            {
                using var dt = _meshDbCoreWrapper.ExecuteDataTableSql(GetAdGroupByIdSp,
                    parameters: new List<SqlParameter>() { new SqlParameter("@Id", adGroupId) } );

                if (dt.Rows.Count > 0)
                {
                   return new DbOperationResult<ADGroupResponse>()
                   {
                       ResultCode = DbReturn.Added,
                       Result = ParseQueryResultIntoGroup(dt).First()
                   };
                }

                return new DbOperationResult<ADGroupResponse>()
                { 
                    ResultCode = DbReturn.Nothing,
                    Message = "No group found with provided id."
                };
            }
            catch (Exception ex)
            {
                return _emaUtils.HandleExceptionWithLogger<ADGroupResponse>($"{nameof(AdGroupRepository)}.GetAdGroup: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Only a successful status whose code is Added counts as a removal. A success with any
        /// other code is returned as that code.
        /// </summary>
        public DbOperationResult<ADGroupResponse> DeleteAdGroup(Guid adGroupId)
        {
            try
            {
                using var dt = _meshDbCoreWrapper.ExecuteDataTableSql(RemoveAdGroupSp,
                     parameters: new List<SqlParameter>() { new SqlParameter("@Id", adGroupId) });

                var statusResult = MeshDatabase.CheckAndProcessDbResult(dt);
                if (statusResult.Success && (int)statusResult.Result == (int)DbReturn.Added)
                {
                    return new DbOperationResult<ADGroupResponse>()
                    {
                        ResultCode = DbReturn.Added,
                    };
                }

                return new DbOperationResult<ADGroupResponse>()
                {
                    ResultCode = (DbReturn)statusResult.Result,
                    Message = statusResult.Message
                };
            }
            catch (Exception ex)
            {
                return _emaUtils.HandleExceptionWithLogger<ADGroupResponse>($"{nameof(AdGroupRepository)}.RemoveADGroup: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }
        }
        /// <summary>
        /// Sends the group ids as a table-valued parameter together with the user id and the
        /// cleanupOnly flag. What the flag changes is decided by the stored procedure; here it is
        /// only passed through.
        /// </summary>
        public DbOperationResult<ADGroupResponse> HandleAdGroupMembership(List<Guid> adGroups, Guid userId, bool cleanupOnly)
        {
            try
            {
                // An empty list throws ArgumentNullException, and a null list throws from Any().
                // Both are caught below and turned into the logged error result.
                if (!adGroups.Any())
                {
                    throw new ArgumentNullException(nameof(adGroups));
                }

                using var adGroupsDataTable = CreateAdGroupsDataTable(adGroups);
                // A structured parameter must name the table type on the server, and the
                // DataTable's single Guid column has to line up with that type's definition.
                var prmAdGroups = new SqlParameter("@AdGroups", SqlDbType.Structured)
                {
                    TypeName = "[dbo].[UniqueIdentifierList_TVP]",
                    Value = adGroupsDataTable
                };
                using var dt = _meshDbCoreWrapper.ExecuteDataTableSql(HandleAdGroupUserMembership,
                    parameters: new List<SqlParameter>()
                    {
                        prmAdGroups,
                        new SqlParameter("@UserId", userId),
                        new SqlParameter("@CleanupOnly", cleanupOnly)
                    });

                var statusResult = MeshDatabase.CheckAndProcessDbResult(dt); 

                if (statusResult.Success && (int)statusResult.Result == (int)DbReturn.Added)
                {
                    return new DbOperationResult<ADGroupResponse>()
                    {
                        ResultCode = DbReturn.Added,
                    };
                }

                return new DbOperationResult<ADGroupResponse>()
                {
                    ResultCode = (DbReturn)statusResult.Result,
                    Message = statusResult.Message
                };
            }
            catch (Exception ex)
            {
                return _emaUtils.HandleExceptionWithLogger<ADGroupResponse>($"{nameof(AdGroupRepository)}.{nameof(HandleAdGroupMembership)}: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");

            }
        }

        /// <summary>
        /// Builds a one-column DataTable named Value with one row per id, in list order. Duplicate
        /// ids are kept.
        /// </summary>
        private DataTable CreateAdGroupsDataTable(List<Guid> groups)
        {
            var adGroupsDataTable = new DataTable();
            adGroupsDataTable.Columns.Add("Value", typeof(Guid));
            foreach (var adGroup in groups)
            {
                var dataRow = adGroupsDataTable.NewRow();
                dataRow["Value"] = adGroup;
                adGroupsDataTable.Rows.Add(dataRow);
            }

            return adGroupsDataTable;
        }

        /// <summary>
        /// Expects rows ordered so that all rows of one group are adjacent. A new Id starts a new
        /// response, and a repeated Id only appends that row's MeshId as hex to the previous
        /// response. Example: rows (A, m1), (A, m2), (B, null) give A with endpoint groups
        /// [hex(m1), hex(m2)] and B with a null GroupConfiguration. If A's rows are not adjacent, A
        /// appears twice.
        /// </summary>
        private List<ADGroupResponse> ParseQueryResultIntoGroup(DataTable queryResult)
        {
            if (queryResult == null)
            {
                throw new ArgumentNullException(nameof(queryResult));
            }

            var listToGetPopulated = new List<ADGroupResponse>();

            // Guid.Empty marks "no previous group". A first row whose Id is Guid.Empty would be
            // treated as a repeat with no previous response to extend.
            var lastAdGroupId = Guid.Empty;
            for (int iter = 0; iter < queryResult.Rows.Count; iter++)
            {
                var row = queryResult.Rows[iter];
                if ((Guid)row["Id"] != lastAdGroupId)
                {
                    listToGetPopulated.Add(new ADGroupResponse()
                    {
                        Id = (Guid)row["Id"],
                        Name = row["Name"].ToString(),
                        TenantId = row["TenantId"] != DBNull.Value ? (Guid?)row["TenantId"] : null,
                        RoleId = (int)row["RoleId"],
                        GroupConfiguration = row["MeshId"] != DBNull.Value ?
                        new GroupConfiguration()
                        {
                            AccessRights = ((int)row["AccessRights"]).ToObject(),
                            EndpointGroups = new List<string>() { _emaUtils.ByteArrayToHex((byte[])row["MeshId"]) } 
                        }
                        : null,
                        CreatedOn = ((DateTime)row["CreatedOn"]).ToUniversalTime(),
                        CreatedBy = (Guid)row["CreatedBy"],
                    });
                    lastAdGroupId = (Guid)row["Id"];
                } 
                else
                {
                    var resp = listToGetPopulated[listToGetPopulated.Count - 1];
                    // If the group's first row had no MeshId, GroupConfiguration is null and later
                    // rows of that group add nothing.
                    resp.GroupConfiguration?.EndpointGroups.Add(_emaUtils.ByteArrayToHex((byte[])row["MeshId"]));
                }
            }

            return listToGetPopulated;
        }
    }
}
