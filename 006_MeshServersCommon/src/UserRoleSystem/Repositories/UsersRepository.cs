/*
 * Writes, reads and removes user rows through stored procedures in the Security schema. Adding and
 * updating share one path: the users are copied by reflection into a DataTable whose columns are
 * matched to User properties by name, and the table is sent as a single table-valued parameter.
 * Reads map rows either through User.PerformCustomMapping or through
 * ParseQueryResultIntoListOfUsers, which UserGroupsRepository also calls. Each public method
 * catches exceptions and returns the logged OperationResult from _sydalixUtils.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using MeshServersCommon.code;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public class UsersRepository : IUsersRepository
    {
        #region private members/objects

        private const string AddEditUserSp = "[Security].[Users_AddEdit]";
        private const string GetTenantUsersSp = "[Security].[Users_GetTenantUsers]";
        private const string GetUserByIdSp = "[Security].[Users_GetUserById]";
        private const string RemoveUserByIdSp = "[Security].[Users_RemoveById]";

        /// <summary>
        /// Converts the CreatedOn and ModifiedOn cells in ParseQueryResultIntoListOfUsers.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
        private readonly IEmaUtils _sydalixUtils = new EmaUtils();

        #endregion

        #region Public methods

        public OperationResult AddUsers(List<User> users)
        {
            OperationResult result;
            try
            {
                // Both the parameter table and the result table are disposed once the call
                // returns.
                using (var dataTable = CreateUserDataTable(users))
                {
                    // The DataTable's columns are sent in their ordinal order, so
                    // CreateUserDataTable's column order must match [Security].[UserList_TVP].
                    SqlParameter sqlParam = new SqlParameter("@UserList", SqlDbType.Structured)
                    {
                        TypeName = "[Security].[UserList_TVP]",
                        Value = dataTable
                    };
                    using (var result1 =
                          MeshDatabase.ExecuteDataTableSql(AddEditUserSp, null, new List<SqlParameter>() { sqlParam }))
                    {
                        result = MeshDatabase.CheckAndProcessDbResult(result1);
                    }
                }
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserRepository.AddUsers: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Same shape as the tenant delete: one call per user with only UserId, the last call's
        /// result returned, a fresh OperationResult for an empty list, and earlier removals kept if
        /// a later call throws.
        /// </summary>
        public OperationResult DeleteUsers(List<User> users)
        {
            OperationResult result = new OperationResult();
            try
            {
                foreach (User user in users)
                {
                    List<SqlParameter> sqlParam = new List<SqlParameter>()
                    {
                        new SqlParameter("@UserId", user.UserId),
                    };

                    using (var result1 = MeshDatabase.ExecuteDataTableSql(RemoveUserByIdSp, null, sqlParam))
                    {
                        result = MeshDatabase.CheckAndProcessDbResult(result1);
                    }
                }
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserRepository.DeleteUsers: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// A null tenantId goes to the procedure as DBNull. Only the first row is mapped, and the
        /// mapping itself is left to User.PerformCustomMapping.
        /// </summary>
        public OperationResult GetUserById(Guid userId, Guid? tenantId)
        {
            OperationResult result = new OperationResult();

            try
            {
                using (var result1 = MeshDatabase.ExecuteDataTableSql(GetUserByIdSp,
                    null,
                    new List<SqlParameter>()
                    {
                       new SqlParameter("@UserId", userId),
                       new SqlParameter("@TenantId", tenantId == null ? (object)DBNull.Value : tenantId)
                    }))
                {
                    if (result1.Rows.Count > 0)
                    {
                        DataRow dataRow = result1.Rows[0];
                        User user = new User();
                        user.PerformCustomMapping(dataRow);
                        result.Success = true;
                        result.Result = user;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "No user found with provided id.";
                    }
                }

            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserRepository.GetUserById: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        public OperationResult UpdateUsers(List<User> users)
        {
            return AddUsers(users);
        }

        /// <summary>
        /// Unlike GetUserById, a null tenantId is replaced by Guid.Empty before the call, so the
        /// procedure never receives NULL here. No rows gives Success false with a message.
        /// </summary>
        public OperationResult GetTenantUsers(Guid? tenantId)
        {
            List<User> users = new List<User>();
            OperationResult result = new OperationResult();
            tenantId = tenantId ?? Guid.Empty;

            try
            {
                using (var result1 = MeshDatabase.ExecuteDataTableSql(GetTenantUsersSp,
                    null,
                    new List<SqlParameter>()
                    {
                       new SqlParameter("@TenantId", tenantId)
                    }))
                {
                    if (result1.Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in result1.Rows)
                        {
                            User user = new User();
                            user.PerformCustomMapping(dataRow);
                            users.Add(user);
                        }
                        result.Success = true;
                        result.Result = users;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "No users found for tenant.";
                    }
                }

            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserRepository.GetTenantUsers: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        // needs to be public for Tenants -> Groups -> Users to retrieve users in groups
        public OperationResult ParseQueryResultIntoListOfUsers(DataTable queryResult)
        {
            // The result starts as the failure case, so an empty table returns it unchanged; it is
            // switched to success, with the message cleared, only when at least one user was
            // built.
            OperationResult result = new OperationResult()
            {
                Success = false,
                Message = "No users found with provided id."
            };

            // The flag is read from the ValidUser column, not Valid. Name is kept untrimmed and a
            // NULL Description stays null, unlike the tenant parser. UserId, CreatedBy and
            // ValidUser are cast directly and throw on NULL; this method has no catch, so that
            // exception reaches the caller, which in GetUsersInGroup is caught and logged.
            var users = queryResult.Rows.Cast<DataRow>().Select(dr => new User
            {
                UserId = (Guid)dr["UserId"],
                Name = dr["Name"].ToString(),
                Valid = (bool)dr["ValidUser"],
                TenantId = dr.IsNull("TenantId") ? (Guid?)null : (Guid)dr["TenantId"],
                Description = dr.IsNull("Description") ? null : dr["Description"].ToString(),
                CreatedOn = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dr["CreatedOn"]),
                CreatedBy = (Guid)dr["CreatedBy"],
                ModifiedOn = dr.IsNull("ModifiedOn") ? (DateTime?)null : _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dr["ModifiedOn"]),
                ModifiedBy = dr.IsNull("ModifiedBy") ? (Guid?)null : (Guid)dr["ModifiedBy"]
            }).ToList();

            if (!users.Any())
            {
                return result;
            }

            result.Success = true;
            result.Result = users;
            result.Message = string.Empty;
            return result;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Builds a table whose column order and types define the rows sent as the user
        /// table-valued parameter.
        /// </summary>
        private DataTable CreateUserDataTable(List<User> users)
        {
            DataTable dataTable = new DataTable();

            // Add columns
            dataTable.Columns.Add("UserId", typeof(System.Guid));
            dataTable.Columns.Add("Name", typeof(string));
            dataTable.Columns.Add("CreatedOn", typeof(System.DateTime));
            dataTable.Columns.Add("CreatedBy", typeof(System.Guid));
            dataTable.Columns.Add("ModifiedOn", typeof(System.DateTime));
            dataTable.Columns.Add("ModifiedBy", typeof(System.Guid));
            dataTable.Columns.Add("Valid", typeof(bool));
            dataTable.Columns.Add("TenantId", typeof(System.Guid));
            dataTable.Columns.Add("Description", typeof(string));
            dataTable.Columns.Add("AdGroupId", typeof(System.Guid));

            // Add rows from users list
            foreach (var user in users)
            {
                DataRow row = dataTable.NewRow();
                // GetType gives the runtime type, so properties declared on a subclass of User are
                // found too.
                Type type = user.GetType();

                // Iterate through table columns to find matching properties
                foreach (DataColumn column in dataTable.Columns)
                {
                    // Lookup is by exact column name among public instance properties; a column
                    // with no such property is skipped and keeps the new row's DBNull. Example:
                    // AdGroupId stays DBNull unless the user's type has a public AdGroupId
                    // property.
                    PropertyInfo property = type.GetProperty(column.ColumnName);
                    if (property != null)
                    {
                        object value = property.GetValue(user);
                        // A DataRow refuses a plain null, so null property values, such as an
                        // unset ModifiedOn, are stored as DBNull. Non-null values must be
                        // convertible to the column's type or the assignment throws, ending
                        // AddUsers in its catch.
                        if (value == null)
                        {
                            row[column] = DBNull.Value;
                        }
                        else
                        {
                            row[column] = value;
                        }
                    }
                }
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        #endregion
    }
}
