/*
 * User-group membership contract. Adding and removing both take a map from group id to the Guids
 * of the users for that group.
 */
using MeshServersCommon.code;
using System;
using System.Collections.Generic;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public interface IUserGroupsRepository
    {
        OperationResult GetUserGroups(Guid userId);
        OperationResult AddUsersToGroups(Dictionary<int, List<Guid>> usersInGroups);
        OperationResult GetUsersInGroup(int groupId);
        OperationResult RemoveUsersFromGroups(Dictionary<int, List<Guid>> usersInGroups);
    }
}
