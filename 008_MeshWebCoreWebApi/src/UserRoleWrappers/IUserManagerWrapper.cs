/*
 * Declares user and role operations over the shared User, Role and Group models. These cover
 * single lookups by user Guid, batch add, update and delete of User lists, and integer rights
 * lookups for a user against a node or mesh byte-array id.
 */
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.UserRoleWrappers
{
    public interface IUserManagerWrapper
    {
        User GetUserById(Guid userId);
        Role GetRoleByUserId(Guid userId);
        List<User> UpdateUsers(List<User> users);
        /// <summary>
        /// In both dictionaries each integer key maps to the list of user Guids for that id. Only
        /// the removal reports a bool result.
        /// </summary>
        void UpdateUsersInRoles(Dictionary<int, List<Guid>> usersInRoles);
        bool RemoveUsersFromGroups(Dictionary<int, List<Guid>> usersInGroups);
        List<Group> GetUserGroups(Guid userId);
        List<User> AddUsers(List<User> users);
        void DeleteUsers(List<User> users);
        /// <summary>
        /// The caller and the target each come paired with their Role, and the check is made for
        /// one AllowedActionsEnum action.
        /// </summary>
        bool CheckUserManagementPermissions(User callingUser, Role callingUserRole, User targetUser, Role targetUserRole, AllowedActionsRepository.AllowedActionsEnum requestedAction);
        int GetRightsByUserIdNodeId(Guid userId, byte[] nodeId);
        int GetRightsByUserIdMeshId(Guid userId, byte[] meshId);
        bool IsUserAllowedToGetTargetUser(User callingUser, Role callingUserRole, User targetUser, Role targetUserRole);
    }
}
