/*
 * Exposes read-only role endpoints: the roles visible to the caller, and a single role by ID. Both
 * read the caller's role and tenant through the caller-info helper and narrow results by them.
 * Tenant administrators are kept from roles whose system role is numerically below
 * TenantAdministrator in the enum.
 */
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Identity;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon.UserRoleSystem.Managers;
using static MeshServersCommon.code.Globals;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.Controllers
{
  [RouteMultiPrefix("api/v14/roles")]        // DIAG: 1.14
  [RouteMultiPrefix("api/latest/roles")]
  public class RolesController : ApiController
  {
    private readonly ICallerInfoHelper      callerInfoHelper;
    private readonly IRoleRepository        rolesRepository;

    public RolesController(IRoleRepository rolesRepository, ICallerInfoHelper callerInfoHelper)
    {
      this.rolesRepository = rolesRepository;
      this.callerInfoHelper = callerInfoHelper;
    }

    [Route("")]
    [HttpGet]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,         // DIAG: 1.14
                                    RolesRepository.RoleEnum.TenantAdministrator,
                                    RolesRepository.RoleEnum.AccountManager)     ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    [ResponseType(typeof(List<Role>))]
    public async Task<IHttpActionResult> GetAll()
    {
      CallerUserInfo userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

      // Every caller except a global administrator must have a tenant; otherwise the request is
      // logged and answered with 500 rather than 403.
      if (   userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator
          && userInfo.tenantId == null )
      {
        WebApiLogger.GetNLogger(userInfo.userId).Error(string.Format("Access forbidden because the role is {0} and has tenantId null", userInfo.role));
        return InternalServerError();
      }

      IEnumerable<Role> roles = new List<Role>();
      try
      {
        // Per the check above, the tenant ID can be null here only for a global administrator.
        roles = await rolesRepository.GetAll(userInfo.tenantId);

        if (roles.Any())
        {
          //filter by Roles
          var rolesWithoutSysAdmin = new List<Role>();
          // Only tenant administrators are filtered. Each role is looked up through RoleManager
          // and kept when its SysRoleId is at or above TenantAdministrator; global administrators
          // and account managers get the repository list unchanged.
          if (userInfo.role == RolesRepository.RoleEnum.TenantAdministrator)
          {
            foreach (var role in roles)
            {
              var sysRoleId = RoleManager.GetRoleById(role.RoleId).SysRoleId;
              if (sysRoleId >= (int) RolesRepository.RoleEnum.TenantAdministrator)
                rolesWithoutSysAdmin.Add(role);
            }

            roles = rolesWithoutSysAdmin;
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

    [Route("{roleId?}")]
    [HttpGet]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,       // DIAG: 1.14
                                    RolesRepository.RoleEnum.TenantAdministrator,
                                    RolesRepository.RoleEnum.AccountManager)   ]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    [ResponseType(typeof(Role))]
    public IHttpActionResult GetRole(int roleId)
    {
      // Zero and negative IDs are rejected before any lookup.
      if (roleId <= 0) return BadRequest(ExtendedError.Create(ErrorCode.ROLEID_PARAMETER_INVALID_400).ToString());

      var userInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

      MeshServersCommon.UserRoleSystem.Models.Role role = null;

      try
      {
        role = RoleManager.GetRoleById(roleId);

        if (role == null)
          return NotFound();

        // A caller who is not a global administrator may only see roles of its own tenant; the
        // .Value read expects such a caller to have a tenant ID.
        if (userInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && role.TenantId != userInfo.tenantId.Value)
          return StatusCode(HttpStatusCode.Forbidden);

        // Same ranking rule as GetAll: a tenant administrator gets 403 for a role whose SysRoleId
        // is below TenantAdministrator.
        if (userInfo.role == RolesRepository.RoleEnum.TenantAdministrator && role.SysRoleId.Value < (int)RolesRepository.RoleEnum.TenantAdministrator)
          return StatusCode(HttpStatusCode.Forbidden);
      }
      catch (Exception ex)
      {
        WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected failure getting role from repository.");
        return InternalServerError();
      }


      // The stored role is mapped to the API model: Valid is exposed as Enabled, ModifiedOn as
      // LastUpdated, and a null TenantId as Guid.Empty.
      return Ok(new Role
      {
        Description = role.Description,
        Enabled     = role.Valid,
        LastUpdated = role.ModifiedOn,
        Name        = role.Name,
        RoleId      = role.RoleId,
        TenantId    = role.TenantId ?? Guid.Empty
      });

    }
  }
}
