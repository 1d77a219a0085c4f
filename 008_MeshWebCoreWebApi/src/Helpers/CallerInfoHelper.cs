using System;
using System.Security.Principal;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using Microsoft.AspNet.Identity;

namespace MeshWebCore.WebApi.Helpers
{
    /// <summary>
    /// Builds the CallerUserInfo of a request from the user id that its token carries. An identity
    /// without a Guid user id, or an id that names no user, gives null.
    /// </summary>
    public class CallerInfoHelper : ICallerInfoHelper
    {
        private readonly IUserManagerWrapper _userManagerWrapper;

        public CallerInfoHelper(IUserManagerWrapper userManagerWrapper = null)
        {
            _userManagerWrapper = userManagerWrapper ?? new UserManagerWrapper();
        }

        public CallerUserInfo GetCallerUserInfo(IIdentity callerIdentity)
        {
            Guid userId;
            if (callerIdentity == null || !Guid.TryParse(callerIdentity.GetUserId(), out userId))
            {
                return null;
            }
            return GetCallerUserInfo(userId);
        }

        public CallerUserInfo GetCallerUserInfo(Guid userId)
        {
            User user = _userManagerWrapper.GetUserById(userId);
            if (user == null)
            {
                return null;
            }

            // A user without a role, or whose role has no system role, has RoleEnum.None and so
            // passes no role check.
            Role role = _userManagerWrapper.GetRoleByUserId(userId);
            return new CallerUserInfo
            {
                userId = user.UserId,
                userName = user.Name,
                tenantId = user.TenantId,
                role = role?.SysRoleId is int sysRoleId ? (RolesRepository.RoleEnum)sysRoleId : RolesRepository.RoleEnum.None
            };
        }
    }
}
