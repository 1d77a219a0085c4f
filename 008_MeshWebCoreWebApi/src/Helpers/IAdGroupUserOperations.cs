/*
 * Declares user and role operations against a matching AD group: get, create, update or delete a
 * user, change its role, and fetch a role by id. Only GetUser and CreateUserAsync are
 * asynchronous.
 */
using MeshWebCore.WebApi.Models;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Threading.Tasks;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;

namespace MeshWebCore.WebApi.Helpers
{
    public interface IAdGroupUserOperations
    {
        Task<User> GetUser(string userName);
        void DeleteUser(User user);
        /// <summary>
        /// Returns a bool, so the caller must check whether the role change happened.
        /// </summary>
        bool UpdateRole(MatchingAdGroup targetGroup, Role currentUserRole, User user);
        bool UpdateUser(User user, MatchingAdGroup targetGroup);
        Task<User> CreateUserAsync(string userName, MatchingAdGroup targetGroup);
        Role GetRoleById(Guid userId);
    }
}
