/*
 * Reads and writes security roles by calling stored procedures through MeshDatabase and mapping
 * the returned rows into Role objects. AddRoles sends every role in one table-valued parameter and
 * leaves the interpretation of the outcome to CheckAndProcessDbResult. All the readers share
 * ParseQueryResultIntoRole, so a change to the row layout affects each of them. The methods that
 * return OperationResult convert exceptions into logged results, while GetTenantRolesBySysRoleId
 * only logs and returns a Role or null.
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
    public class RolesRepository : IRolesRepository
    {
        private const string AddEditRoleSp = "[Security].[Roles_AddEdit]";
        private const string GetRolesSp = "[Security].[Roles_GetRoles]";
        private const string GetTenantRolesSp = "[Security].[Roles_GetTenantRoles]";
        private const string GetRoleByIdSp = "[Security].[Roles_GetRoleById]";
        /// <summary>
        /// Unlike the other procedures, this name carries a USP_ prefix, and it must match the
        /// database exactly.
        /// </summary>
        private const string GetTenantRolesBySysRoleIdSp = "[Security].[USP_Roles_GetTenantRolesBySysRoleId]";
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
        private readonly IEmaUtils _emaUtils = new EmaUtils();

        /// <summary>
        /// The enum is nested in the repository, so it is referred to as RolesRepository.RoleEnum.
        /// None is -1 and the named roles run from 0 to 4.
        /// </summary>
        public enum RoleEnum
        {
            None = -1,
            GlobalAdministrator = 0,
            TenantAdministrator = 1,
            AccountManager = 2,
            EndpointGroupsCreator = 3,
            EndpointGroupsUser = 4,
        };

        public OperationResult AddRoles(List<Role> roles)
        {
            OperationResult result;
            try
            {
                #region Adding Role TVP
                using (var roleTVP = new DataTable())
                {
                    // Values are added by position, so this order and these types must match
                    // Role.GetPropertiesArray and the [Security].[RoleList_TVP] table type. The
                    // CreatedOn and ModifiedOn columns here are typed as string.
                    roleTVP.Columns.Add("RoleId", typeof(int));
                    roleTVP.Columns.Add("Name", typeof(string));
                    roleTVP.Columns.Add("Description", typeof(string));
                    roleTVP.Columns.Add("CreatedOn", typeof(string));
                    roleTVP.Columns.Add("CreatedBy", typeof(Guid));
                    roleTVP.Columns.Add("ModifiedOn", typeof(string));
                    roleTVP.Columns.Add("ModifiedBy", Nullable.GetUnderlyingType(typeof(Guid?)));
                    roleTVP.Columns.Add("Valid", typeof(bool));
                    roleTVP.Columns.Add("TenantId", Nullable.GetUnderlyingType(typeof(Guid?)));
                    // The byte type matches the byte? SysRoleId that ParseQueryResultIntoRole
                    // reads back from the same column name.
                    roleTVP.Columns.Add("Sys_role_id", typeof(byte));
                    roleTVP.Columns.Add("ReadOnly", typeof(bool));
                    foreach (var role in roles)
                    {
                        roleTVP.Rows.Add(role.GetPropertiesArray());
                    }
                    #endregion
                    #region Setting SP Parameters
                    List<SqlParameter> sqlParameters = new List<SqlParameter>();
                    SqlParameter rolesTVPParam = new SqlParameter("@RoleList", SqlDbType.Structured)
                    {
                        TypeName = "[Security].[RoleList_TVP]",
                        Value = roleTVP
                    }; 
                    sqlParameters.Add(rolesTVPParam);
                    #endregion
                    using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(AddEditRoleSp, null, sqlParameters))
                    {
                        // Unlike AddGroups, this method does no handling of its own for inserts,
                        // so the result is whatever CheckAndProcessDbResult derives from the
                        // table.
                        result = MeshDatabase.CheckAndProcessDbResult(spResult);
                    }
                }

            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("RolesRepository.AddRoles: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// The single-row read is done inline, so only the first row is mapped, and an empty table
        /// gives a failure with a message instead of an exception.
        /// </summary>
        public OperationResult GetRoleById(int roleId)
        {
            OperationResult result = new OperationResult();
            try
            {
                #region Setting SP Parameters
                List<SqlParameter> sqlParameters = new List<SqlParameter>
                {
                    new SqlParameter("@RoleId", roleId)
                };
                #endregion

                using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(GetRoleByIdSp, null, sqlParameters))
                {
                    if (spResult.Rows.Count > 0)
                    {
                        Role role = ParseQueryResultIntoRole(spResult.Rows[0]);
                        result.Success = true;
                        result.Result = role;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "No role found with provided id.";
                    }
                }
            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("RolesRepository.GetRoleById: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        public OperationResult GetRoles()
        {
            OperationResult result;
            try
            {
                // The procedure takes no parameters, so a null parameter list is passed.
                using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(GetRolesSp, null, null))
                {
                    result = ParseQueryResultIntoListOfRoles(spResult);
                }
            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("RolesRepository.GetRoles: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        public OperationResult GetTenantRoles(Guid tenantId)
        {
            OperationResult result;
            try
            {
                #region Setting SP Parameters
                var sqlParameters = new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId)
                };
                #endregion

                using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(GetTenantRolesSp, null, sqlParameters))
                {
                    result = ParseQueryResultIntoListOfRoles(spResult);
                }
            }
            catch (Exception ex)
            {
                result = _emaUtils.HandleExceptionWithLogger("RolesRepository.GetTenantRoles: " +
                                                              $"Unexpected exception -Message: {ex.Message} " +
                                                              $"StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Returns null both when no row matches and when an exception occurs, so callers cannot
        /// tell a missing role from a failed query. The int sysRoleId is passed as is, although the
        /// row column maps to a byte.
        /// </summary>
        public Role GetTenantRolesBySysRoleId(Guid tenantId, int sysRoleId)
        {
            Role result = null;
            try
            {
                #region Setting SP Parameters
                List<SqlParameter> sqlParameters = new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@SysRoleId", sysRoleId)
                };
                #endregion

                using (DataTable spResult = MeshDatabase.ExecuteDataTableSql(GetTenantRolesBySysRoleIdSp, null, sqlParameters))
                {
                    if (spResult.Rows.Count > 0)
                    {
                        result = ParseQueryResultIntoRole(spResult.Rows[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logs the exception; unlike the other readers, no OperationResult carries
                // the error back to the caller.
                MeshLogger.Log(MeshLogger.Message.Exception,
                    $"RolesRepository.GetTenantRoles: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// The direct casts on RoleId, Valid, ReadOnly and CreatedBy throw on DBNull. A DBNull
        /// Description becomes an empty string through ToString, and the unboxing to byte? requires
        /// the Sys_role_id cell to hold a boxed byte.
        /// </summary>
        public Role ParseQueryResultIntoRole(DataRow dataRow)
        {
            var role = new Role
            {
                RoleId = (int)dataRow["RoleId"],
                Name = dataRow["Name"].ToString().Trim(),
                Description = dataRow["Description"].ToString().Trim(),
                Valid = (bool)dataRow["Valid"],
                TenantId = dataRow.IsNull("TenantId") ? (Guid?)null : (Guid?)dataRow["TenantId"],
                SysRoleId = dataRow.IsNull("Sys_role_id") ? (byte?)null : (byte?)dataRow["Sys_role_id"],
                ReadOnly = (bool)dataRow["ReadOnly"],
                CreatedOn = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["CreatedOn"]),
                CreatedBy = (Guid)dataRow["CreatedBy"],
                ModifiedOn = dataRow.IsNull("ModifiedOn") ? (DateTime?)null : _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataRow["ModifiedOn"]),
                ModifiedBy = dataRow.IsNull("ModifiedBy") ? (Guid?)null : (Guid?)dataRow["ModifiedBy"]
            };
            return role;
        }

        private OperationResult ParseQueryResultIntoListOfRoles(DataTable queryResult)
        {
            OperationResult result = new OperationResult
            {
                Success = false,
                Message = "No roles found with provided id."
            };

            // The rows are mapped eagerly, so one bad row throws out of this method to the
            // caller's catch and no partial list is returned.
            List<Role> parentRoles = queryResult.Rows.Cast<DataRow>().Select(dr => ParseQueryResultIntoRole(dr)).ToList();

            // An empty table keeps the failure result set above. On success the message is cleared
            // to an empty string.
            if (!parentRoles.Any())
                return result;
            
            result.Success = true;
            result.Result = parentRoles;
            result.Message = string.Empty;
            return result;
        }
    }
}
