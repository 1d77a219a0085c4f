/*
 * Adds users to groups, removes them, and lists either the groups of a user or the users of a
 * group, each through a stored procedure in the Security schema. Add and remove take a dictionary
 * from group id to user ids and issue one procedure call per pair. The two list methods only run
 * the query and hand the returned table to the group or user repository for parsing. Exceptions
 * are caught and returned as the logged OperationResult from _sydalixUtils.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public class UserGroupsRepository : IUserGroupsRepository
    {
        #region private members/objects

        private const string AddEditUserInGroupsSp = "[Security].[UsersInGroups_Add]";
        private const string GetUserGroupsSp = "[Security].[UsersInGroups_GetUserGroups]";
        private const string GetUsersInGroupSp = "[Security].[UsersInGroups_GetUsersInGroup]";
        private const string RemoveUserInGroupByIdSp = "[Security].[UsersInGroups_RemoveUserFromGroup]";

        private readonly IEmaUtils _sydalixUtils = new EmaUtils();

        /// <summary>
        /// Each instance creates its own GroupsRepository and UsersRepository, used here only for
        /// their table-parsing methods.
        /// </summary>
        private readonly IGroupsRepository _groupsRepository = new GroupsRepository();
        private readonly IUsersRepository _usersRepository = new UsersRepository();

        #endregion

        #region Public methods

        /// <summary>
        /// Example: { 3: [a, b], 5: [c] } produces three calls, for (a,3), (b,3) and (c,5). result
        /// is replaced on each call, so the returned value describes the last pair only; an empty
        /// dictionary or empty lists return a fresh OperationResult. A thrown exception stops the
        /// loop with earlier memberships already added.
        /// </summary>
        public OperationResult AddUsersToGroups(Dictionary<int, List<Guid>> usersInGroups)
        {
            OperationResult result = new OperationResult();

            try
            {
                foreach (int groupId in usersInGroups.Keys)
                {
                    foreach (Guid userid in usersInGroups[groupId])
                    {
                        List<SqlParameter> sqlParam = new List<SqlParameter>()
                        {
                            new SqlParameter("@UserId", userid),
                            new SqlParameter("@GroupId", groupId),
                            // No caller passes the acting user, so the membership is recorded as
                            // made by the empty id, the no-user id the procedure also defaults to.
                            new SqlParameter("@CurrentUser", Guid.Empty),
                            new SqlParameter("@Valid", true),
                        };
                        using (var result1 =
                                 MeshDatabase.ExecuteDataTableSql(AddEditUserInGroupsSp, null, sqlParam))
                        {
                            // The reply is told apart by width: more than one column is passed to
                            // ProcessDbResult, while a single column is taken as success with its
                            // first cell as the Result.
                            if (result1.Columns.Count > 1) 
                            {
                                result = MeshDatabase.ProcessDbResult(result1);
                            }
                            else
                            {
                                result.Success = true;
                                result.Result = result1.Rows[0][0];
                            }
                        }
                    }
                    }
                
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserGroupsRepository.AddUsersToGroups: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }
        /// <summary>
        /// The table is parsed inside the using block, while it is still alive; the returned
        /// OperationResult comes entirely from ParseQueryResultIntoListOfGroups.
        /// </summary>
        public OperationResult GetUserGroups(Guid userId)
        {
            OperationResult result;

            try
            {
                using (var result1 = MeshDatabase.ExecuteDataTableSql(GetUserGroupsSp, null, new List<SqlParameter>()
                {
                    new SqlParameter("@UserId", userId),
                }))
                {
                    result = _groupsRepository.ParseQueryResultIntoListOfGroups(result1);
                }
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserGroupsRepository.GetUserGroups: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }
        /// <summary>
        /// Parsing uses UsersRepository.ParseQueryResultIntoListOfUsers, so the procedure must
        /// return the columns it reads, including ValidUser, and an empty group gives Success false
        /// with that method's preset message.
        /// </summary>
        public OperationResult GetUsersInGroup(int groupId)
        {
            OperationResult result;

            try
            {
                using (var result1 = MeshDatabase.ExecuteDataTableSql(GetUsersInGroupSp, null,
                    new List<SqlParameter>()
                    {
                        new SqlParameter("@GroupId", groupId),
                    }))
                {
                    result = _usersRepository.ParseQueryResultIntoListOfUsers(result1);
                    
                }
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserGroupsRepository.GetUsersInGroup: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        /// <summary>
        /// Mirrors AddUsersToGroups: one remove call per group and user pair, the last call's
        /// result returned, and a fresh OperationResult for empty input. Here every reply goes
        /// through CheckAndProcessDbResult with no column check.
        /// </summary>
        public OperationResult RemoveUsersFromGroups(Dictionary<int, List<Guid>> usersInGroups)
        {
            OperationResult result = new OperationResult();

            try
            {
                foreach (int groupId in usersInGroups.Keys)
                {
                    foreach (Guid userId in usersInGroups[groupId])
                    {
                        List<SqlParameter> sqlParam = new List<SqlParameter>()
                        {
                            new SqlParameter("@GroupId", groupId),
                            new SqlParameter("@UserId", userId),
                        };
                        using (var result1 =
                            MeshDatabase.ExecuteDataTableSql(RemoveUserInGroupByIdSp, null, sqlParam))
                        {
                            result = MeshDatabase.CheckAndProcessDbResult(result1);
                        }
                    }
                }


                
            }
            catch (Exception exception)
            {
                result = _sydalixUtils.HandleExceptionWithLogger("UserGroupsRepository.RemoveUsersFromGroups: Unexpected exception -Message: " + exception.Message + " StackTrace: " + exception.StackTrace);
            }

            return result;
        }

        

        #endregion
    }
}
