/*
 * Reads a user's roles and assigns users to roles through two stored procedures in the Security
 * schema. Role rows are turned into Role objects by a RolesRepository instance, and both methods
 * return an OperationResult, with exceptions caught and logged through _sydalixUtils.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public class UserRolesRepository : IUserRolesRepository
    {
        #region private members/objects

        private const string AddEditUserInRoleSp = "[Security].[UsersInRoles_AddEdit]";
        private const string GetTenantsUserInRolesSp = "[Security].[UsersInRoles_GetTenantRolesForUser]";

        private readonly IEmaUtils _sydalixUtils = new EmaUtils();

        /// <summary>
        /// Supplies ParseQueryResultIntoRole; each instance creates its own.
        /// </summary>
        private readonly IRolesRepository _rolesRepository = new RolesRepository();

        #endregion

        #region Public methods

        /// <summary>
        /// A null tenantId is sent as DBNull; the object cast lets both branches of the conditional
        /// share one type. Each row becomes a Role via ParseQueryResultIntoRole. Unlike GetTenants,
        /// an empty answer is reported as Success false with a message.
        /// </summary>
        public OperationResult GetTenantRolesForUser(Guid userId, Guid? tenantId)
        {
            OperationResult result = new OperationResult();

            try
            {
                List<Role> roles = new List<Role>();

                using (var result1 = MeshDatabase.ExecuteDataTableSql(GetTenantsUserInRolesSp, null, new List<SqlParameter>()
                {
                    new SqlParameter("@UserId", userId),
                    new SqlParameter("@TenantId", tenantId == null ? (object)DBNull.Value : tenantId)
                }))
                {
                    foreach (DataRow dataRow in result1.Rows)
                    {
                        var role = _rolesRepository.ParseQueryResultIntoRole(dataRow);

                        roles.Add(role);
                    }
                }

                if (roles.Any())
                {
                    result.Success = true;
                    result.Result = roles;
                }
                else
                {
                    result.Success = false;
                    result.Message = "No roles found with provided id.";
                }
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserRolesRepository.GetTenantRolesForUser: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        public OperationResult UpdateUsersInRoles(Dictionary<int, List<Guid>> usersInRoles)
        {
            OperationResult result = new OperationResult();

            try
            {
                // Loops on Keys (Roles)
                foreach (int roleId in usersInRoles.Keys)
                {
                    // Loops on Users
                    foreach (Guid userid in usersInRoles[roleId])
                    {
                        List<SqlParameter> sqlParam = new List<SqlParameter>()
                        {
                            new SqlParameter("@UserId", userid),
                            new SqlParameter("@RoleId", roleId),
                            new SqlParameter("@Valid", true),
                        };
                        using (var result1 =
                                 MeshDatabase.ExecuteDataTableSql(AddEditUserInRoleSp, null, sqlParam))
                        {
                            // An exception at any pair stops the loop, leaving the earlier
                            // assignments in place.
                            result = MeshDatabase.CheckAndProcessDbResult(result1);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserRolesRepository.UpdateUsersInRoles: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        #endregion
    }
}
