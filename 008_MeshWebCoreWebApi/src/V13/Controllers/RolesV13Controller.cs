using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Role listing and lookup. Results are limited to the caller's tenant and, for TenantAdministrator, to
    /// roles whose SysRoleId is at least TenantAdministrator's enum value.
    /// </summary>
    [RouteMultiPrefix("api/v13/roles")]
    public class RolesV13Controller : ApiController
    {
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IRoleRepository rolesRepository;

        public RolesV13Controller(IRoleRepository rolesRepository, ICallerInfoHelper callerInfoHelper)
        {
            this.rolesRepository = rolesRepository;
            this.callerInfoHelper = callerInfoHelper;
        }

        /// <summary>
        /// Get all roles
        /// </summary>
        //api/v13/roles
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<Role>))]
        public async Task<IHttpActionResult> GetAll()
        {
            var identity = RequestContext.Principal.Identity;
            var userInfo = callerInfoHelper.GetCallerUserInfo(identity);

            // Only GlobalAdministrator may have no tenant. Any other role without one is logged as
            // forbidden but answered with 500.
            if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && !userInfo.tenantId.HasValue)
            {
                string errorMessage =
                    $"Access forbidden because the role is {userInfo.role} and has tenantId null";
                WebApiLogger.GetNLogger(userInfo.userId).Error(errorMessage);
                return InternalServerError();
            }

            IEnumerable<Role> roles = new List<Role>();
            try
            {
                roles = await rolesRepository.GetAll(userInfo.tenantId);
                if (roles.Any())
                {
                    if (userInfo.role == RolesRepository.RoleEnum.TenantAdministrator)
                    {
                        var siteAdminRoles = new List<Role>();

                        foreach (var role in roles)
                        {
                            var roleModel = RoleManager.GetRoleById(role.RoleId);
                            // A null SysRoleId compares false here, so roles without one are never
                            // returned to a TenantAdministrator.
                            if (roleModel.SysRoleId >= (int) RolesRepository.RoleEnum.TenantAdministrator)
                            {
                                siteAdminRoles.Add(role);
                            }
                        }

                        roles = siteAdminRoles;
                    }
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure getting roles from repository.");
                return InternalServerError();
            }

            return Ok(roles);
        }

        /// <summary>
        /// Gets the role by the Id
        /// </summary>
        /// <param name="roleId">Role Identifier</param>
        /// <returns>Role</returns>
        //api/v13/roles/1
        [Route("{roleId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(Role))]
        public IHttpActionResult GetRole(int roleId)
        {
            // Zero and negative ids are rejected before any lookup.
            if (roleId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
            }

            var identity = RequestContext.Principal.Identity;
            var userInfo = callerInfoHelper.GetCallerUserInfo(identity);

            try
            {
                var roleModel = RoleManager.GetRoleById(roleId);

                if (roleModel == null)
                {
                    return NotFound();
                }

                // A role with no TenantId never equals the caller's tenant, so only GlobalAdministrator
                // can fetch tenantless roles.
                if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator &&
                    roleModel.TenantId != userInfo.tenantId.Value)
                {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }

                // The rank rule applies only to TenantAdministrator. TenantAdmin sees every role of its
                // tenant, and GlobalAdministrator skips both checks.
                if (userInfo.role == RolesRepository.RoleEnum.TenantAdministrator && roleModel.SysRoleId.Value < (int) RolesRepository.RoleEnum.TenantAdministrator)
                {
                    return StatusCode(System.Net.HttpStatusCode.Forbidden);
                }

                // A tenantless role is returned with Guid.Empty as its TenantId.
                return Ok(new Role
                    {Description = roleModel.Description, Enabled = roleModel.Valid, LastUpdated = roleModel.ModifiedOn, Name = roleModel.Name, RoleId = roleModel.RoleId, TenantId = roleModel.TenantId ?? Guid.Empty});
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure getting role from repository.");
                return InternalServerError();
            }
        }
    }
}
