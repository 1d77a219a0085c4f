/*
 * Looks up user names, user info and roles, and creates or updates the root account user.
 * GetUserNameByUserId is async over ExecuteDataTableSqlAsync, while the others run synchronously.
 * The info lookup forwards to MeshDatabase, and the role lookup goes through a new
 * UserRolesRepository. SetupUserForAzureRootAccount hashes the password before it reaches the
 * stored procedure.
 */
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using User = MeshServersCommon.UserRoleSystem.Models.User;

namespace MeshServersCommon.code.DB.Repositories
{
    public class UserRepository : IUserRepository
    {
        private const string SelectUserNameByUserId = "[dbo].[USP_AspNetUsers_SelectUserNameByUserId]";
        private const string AddEditUserForAzureRootAccount = "[Security].[USP_AddEditUser_AzureRootAccount]";
        /// <summary>
        /// Returns an empty string when no row matches, and the first row's UserName otherwise.
        /// </summary>
        public async Task<string> GetUserNameByUserId(Guid userId)
        {
            using (var dtbl = await MeshDatabase.ExecuteDataTableSqlAsync(
                SelectUserNameByUserId,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@UserId", userId)
                }))
            {
                var userName = string.Empty;
                var count = dtbl.Rows.Count;
                if (count > 0)
                {
                    userName = dtbl.Rows[0]["UserName"].ToString();
                }
                return userName;
            }
        }
        /// <summary>
        /// Returns user info by specific user name
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public MeshDatabase.UserAspAndInternalInfo GetUserAspAndInternalInfoByName(string username)
        {
            return MeshDatabase.GetUserAspAndInternalInfo(username);
        }
        /// <summary>
        /// Gets the role for the given userId.
        /// Only one role per user is currently supported.
        /// </summary>
        /// <param name="userId">The user id.</param>
        /// <returns>Role</returns>
        public Role GetUserRoleById(Guid userId)
        {
            // Tenant roles are fetched with a null second argument, and only the first role is
            // returned. An unsuccessful or null result throws InvalidOperationException, and First
            // throws on an empty list.
            var userRolesRepository = new UserRolesRepository();
            var result = userRolesRepository.GetTenantRolesForUser(userId, null);
            if (result.Success && result.Result != null)
            {
                return ((List<Role>)result.Result).First();
            }

            throw new InvalidOperationException("Cannot get user role.");
        }
        public void SetupUserForAzureRootAccount(string userName, string password)
        {
            // Only the hash reaches the database; a new security stamp in "D" form, 36 characters
            // with hyphens, is made on every call.
            var mph = new MeshPasswordHasher();
            var hashedPassword = mph.HashPassword(password);
            var securityStamp = Guid.NewGuid().ToString("D");
            var dbCoreWrapper = new Wrappers.DBCoreWrapper();

            using (var cmd = new SqlCommand(AddEditUserForAzureRootAccount))
            {
                // Needed because the command text is the procedure name rather than a SQL
                // statement.
                cmd.CommandType = System.Data.CommandType.StoredProcedure;
                cmd.Parameters.Add("@UserName", System.Data.SqlDbType.NVarChar).Value = userName;
                cmd.Parameters.Add("@HashedPassword", System.Data.SqlDbType.NVarChar).Value = hashedPassword;
                cmd.Parameters.Add("@SecurityStamp", System.Data.SqlDbType.NVarChar).Value = securityStamp;

                dbCoreWrapper.ExecuteNonQuerySafe(cmd, true, "");
            }
        }
    }
}
