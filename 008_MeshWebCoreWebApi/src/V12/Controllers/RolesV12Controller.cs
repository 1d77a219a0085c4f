/*
 * Answers v12 role queries: listing the roles visible to the caller and fetching one role by id.
 * Both actions resolve the caller from the request principal and restrict results by the caller's
 * role. A caller who is not GlobalAdministrator is limited to its own tenant, and a
 * TenantAdministrator cannot see roles whose system role id is below 2. The list comes from the
 * injected repository, while system role ids and single roles are read through the static
 * RoleManager. Unexpected failures are logged against the caller's user id and answered with 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;
using Role = MeshWebCore.WebApi.Models.Role;

namespace MeshWebCore.WebApi.V12.Controllers
{
    [RouteMultiPrefix("api/v12/roles")]
    public class RolesV12Controller : ApiController
    {
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IRoleRepository rolesRepository;

        /// <summary>
        /// Stores the injected services without null checks.
        /// </summary>
        public RolesV12Controller(IRoleRepository rolesRepository, ICallerInfoHelper callerInfoHelper)
        {
            this.rolesRepository = rolesRepository;
            this.callerInfoHelper = callerInfoHelper;
        }

        [Obsolete]
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<Role>))]
        public async Task<IHttpActionResult> GetAll()
        {
            CallerUserInfo userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // A non-GlobalAdministrator caller without a tenant is refused with 500 before the repository
            // is queried. A GlobalAdministrator may pass a null tenant id through.
            if (userInfo.role != RoleEnum.GlobalAdministrator && !userInfo.tenantId.HasValue)
            {
                var logger = WebApiLogger.GetNLogger(userInfo.userId);
                logger.Error(string.Format("Access forbidden because the role is {0} and has tenantId null", userInfo.role));
                return InternalServerError();
            }

            // Starts as an empty list; the repository result replaces it before it is returned.
            IEnumerable<Role> roles = new List<Role>();
            try
            {
                // For a GlobalAdministrator without a tenant, the null tenant id is passed through
                // to the repository as it is.
                roles = await rolesRepository.GetAll(userInfo.tenantId);

                // An empty repository result skips filtering and is returned as an empty 200 list.
                if (roles.Any())
                {
                    var filteredRoles = new List<Role>();

                    // Only TenantAdministrator results are filtered; AccountManager and GlobalAdministrator get the
                    // repository list unchanged. Roles whose system role id is below 2 are
                    // dropped, and so are roles where it is null, because the lifted comparison is
                    // false.
                    if (userInfo.role == RoleEnum.TenantAdministrator)
                    {
                        foreach (var role in roles)
                        {
                            // One RoleManager lookup per listed role; a null lookup result would
                            // throw on the next line and the catch would answer 500.
                            var roleData = RoleManager.GetRoleById(role.RoleId);
                            if (roleData.SysRoleId >= 2)
                            {
                                filteredRoles.Add(role);
                            }
                        }
                        roles = filteredRoles;
                    }
                }
            }
            catch (Exception ex)
            {
                var logger = WebApiLogger.GetNLogger(userInfo.userId);
                logger.Error(ex, "Unexpected failure getting roles from repository.");
                return InternalServerError();
            }

            // Outside the try, so only repository and filtering failures produce 500 here.
            return Ok(roles);
        }

        [Obsolete]
        [Route("{roleId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RoleEnum.GlobalAdministrator, RoleEnum.TenantAdministrator, RoleEnum.AccountManager)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(Role))]
        public IHttpActionResult GetRole(int roleId)
        {
            // Ids of 0 or below are rejected with 400 before the caller is resolved or RoleManager
            // is consulted.
            if (roleId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());
            }

            CallerUserInfo userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Reads through the static RoleManager rather than the injected repository used by
                // GetAll.
                var responseData = RoleManager.GetRoleById(roleId);

                if (responseData == null)
                {
                    return NotFound();
                }

                // For a non-GlobalAdministrator without a tenant, .Value throws and the catch returns 500,
                // matching GetAll. A role with no tenant never equals a caller's tenant, so only
                // GlobalAdministrator can read it.
                if (userInfo.role != RoleEnum.GlobalAdministrator)
                {
                    if (responseData.TenantId != userInfo.tenantId.Value)
                    {
                        return StatusCode(HttpStatusCode.Forbidden);
                    }
                }

                // Same system role id rule as GetAll: TenantAdministrator may not read roles below 2.
                if (userInfo.role == RoleEnum.TenantAdministrator)
                {
                    // Unlike GetAll, which silently drops such roles, a null system role id makes
                    // .Value throw here, so a TenantAdministrator gets 500 instead of 403.
                    if (responseData.SysRoleId.Value < 2)
                    {
                        return StatusCode(HttpStatusCode.Forbidden);
                    }
                }
                // Projects the stored role onto the API model: Valid becomes Enabled, ModifiedOn
                // becomes LastUpdated, and a role with no tenant is reported with Guid.Empty.
                return Ok(new Role
                {
                    Description = responseData.Description,
                    Enabled = responseData.Valid,
                    LastUpdated = responseData.ModifiedOn,
                    Name = responseData.Name,
                    RoleId = responseData.RoleId,
                    TenantId = responseData.TenantId ?? Guid.Empty
                });
            }
            catch (Exception ex)
            {
                var logger = WebApiLogger.GetNLogger(userInfo.userId);
                logger.Error(ex, "Unexpected failure getting role from repository.");
                return InternalServerError();
            }
        }
    }
}
