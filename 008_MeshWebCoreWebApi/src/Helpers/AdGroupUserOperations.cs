using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;
using User = MeshServersCommon.UserRoleSystem.Models.User;

namespace MeshWebCore.WebApi.Helpers
{
    /// <summary>
    /// The user changes that an Active Directory group sign-in makes: the user is created in,
    /// moved to, or removed from the tenant and role of the best matching AD group.
    /// </summary>
    public class AdGroupUserOperations : IAdGroupUserOperations
    {
        private readonly IUsersProvider _usersProvider;
        private readonly IUserManagerWrapper _userManagerWrapper;
        private readonly IAccessTokenRepository _accessTokenRepository;

        public AdGroupUserOperations(IUsersProvider usersProvider, IUserManagerWrapper userManagerWrapper, IAccessTokenRepository accessTokenRepository)
        {
            _usersProvider = usersProvider;
            _userManagerWrapper = userManagerWrapper;
            _accessTokenRepository = accessTokenRepository;
        }

        /// <summary>
        /// Null when no user has the name.
        /// </summary>
        public async Task<User> GetUser(string userName)
        {
            var storedUser = await _usersProvider.GetUserAsync(userName);
            return storedUser == null ? null : _userManagerWrapper.GetUserById(storedUser.UserId);
        }

        /// <summary>
        /// The user's tokens go with the user.
        /// </summary>
        public void DeleteUser(User user)
        {
            _userManagerWrapper.DeleteUsers(new List<User> { user });
            _accessTokenRepository.DeleteUserTokenByUserId(user.UserId);
        }

        /// <summary>
        /// Gives the user the group's role. False when the user already holds it.
        /// </summary>
        public bool UpdateRole(MatchingAdGroup targetGroup, Role currentUserRole, User user)
        {
            if (currentUserRole != null && currentUserRole.RoleId == targetGroup.RoleId)
            {
                return false;
            }
            _userManagerWrapper.UpdateUsersInRoles(new Dictionary<int, List<Guid>> { { targetGroup.RoleId, new List<Guid> { user.UserId } } });
            return true;
        }

        /// <summary>
        /// Moves the user to the group's tenant and AD group. False when the user is already
        /// there.
        /// </summary>
        public bool UpdateUser(User user, MatchingAdGroup targetGroup)
        {
            if (user.TenantId == targetGroup.TenantId && user.AdGroupId == targetGroup.AdGroupId && user.AdGroupName == targetGroup.Name)
            {
                return false;
            }
            user.TenantId = targetGroup.TenantId;
            user.AdGroupId = targetGroup.AdGroupId;
            user.AdGroupName = targetGroup.Name;
            _userManagerWrapper.UpdateUsers(new List<User> { user });
            return true;
        }

        /// <summary>
        /// The user signs in through the directory, so its identity has no password here. The
        /// role is given afterwards by UpdateRole.
        /// </summary>
        public async Task<User> CreateUserAsync(string userName, MatchingAdGroup targetGroup)
        {
            MeshIdentityUser identityUser = await _usersProvider.CreateIdentityUserAsync(HttpContext.Current, userName);
            if (identityUser == null)
            {
                throw new InvalidOperationException("The identity user " + userName + " cannot be created.");
            }

            var user = new User
            {
                UserId = identityUser.Id,
                Name = userName,
                Valid = true,
                TenantId = targetGroup.TenantId,
                AdGroupId = targetGroup.AdGroupId,
                AdGroupName = targetGroup.Name
            };
            _userManagerWrapper.AddUsers(new List<User> { user });
            return user;
        }

        public Role GetRoleById(Guid userId)
        {
            return _userManagerWrapper.GetRoleByUserId(userId);
        }
    }
}
