using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http.Results;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Controllers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using Xunit;

namespace Backend.Tests.WebApi
{
    // Which directory groups a caller may see follows the built-in role of the caller and of each
    // group's role: the Global Administrator sees every tenant, the Tenant Administrator all but
    // Global Administrator groups, the Account Manager only its own role and those below it.
    public class AdGroupRolePermissionTests
    {
        private class StoredGroups : IAdGroupRepository
        {
            public readonly List<ADGroupResponse> All = new List<ADGroupResponse>();

            public DbOperationResult<List<ADGroupResponse>> GetAdGroups() => new DbOperationResult<List<ADGroupResponse>> { ResultCode = DbReturn.Added, Result = All };
            public DbOperationResult<ADGroupResponse> Add(AdGroup adGroup) => throw new NotSupportedException();
            public DbOperationResult<ADGroupUpdateResponse> Update(AdGroup adGroup) => throw new NotSupportedException();
            public DbOperationResult<ADGroupResponse> GetAdGroupById(Guid adGroupId) => new DbOperationResult<ADGroupResponse> { ResultCode = DbReturn.Added, Result = All.Find(g => g.Id == adGroupId) };
            public DbOperationResult<AdGroup> GetAdGroupByName(string name) => throw new NotSupportedException();
            public DbOperationResult<ADGroupResponse> DeleteAdGroup(Guid adGroupId) => throw new NotSupportedException();
            public DbOperationResult<ADGroupResponse> HandleAdGroupMembership(List<Guid> adGroups, Guid userId, bool cleanupOnly) => throw new NotSupportedException();
        }

        // Role ids 100 to 104 stand for the five built-in roles, in the order of RoleEnum. Lower
        // ids are a tenant's own roles, which have no system role.
        private class BuiltInRoles : IRolesRepository
        {
            public OperationResult GetRoleById(int roleId) => new OperationResult { Success = true, Result = new Role { RoleId = roleId, SysRoleId = roleId >= 100 ? roleId - 100 : (int?)null } };
            public OperationResult GetRoles() => throw new NotSupportedException();
            public OperationResult GetTenantRoles(Guid tenantId) => throw new NotSupportedException();
            public Role GetTenantRolesBySysRoleId(Guid tenantId, int sysRoleId) => throw new NotSupportedException();
            public OperationResult AddRoles(List<Role> roles) => throw new NotSupportedException();
            public Role ParseQueryResultIntoRole(DataRow dataRow) => throw new NotSupportedException();
        }

        private static readonly Guid OwnTenant = Guid.NewGuid();
        private static readonly Guid OtherTenant = Guid.NewGuid();

        [Theory]
        [InlineData(RolesRepository.RoleEnum.GlobalAdministrator, "GlobalAdministrator,TenantAdministrator,AccountManager,EndpointGroupsCreator,EndpointGroupsUser,Other")]
        [InlineData(RolesRepository.RoleEnum.TenantAdministrator, "TenantAdministrator,AccountManager,EndpointGroupsCreator,EndpointGroupsUser")]
        [InlineData(RolesRepository.RoleEnum.AccountManager, "AccountManager,EndpointGroupsCreator,EndpointGroupsUser")]
        public async Task CallerSeesTheGroupsItsRoleMayRead(RolesRepository.RoleEnum callerRole, string expected)
        {
            var users = new FakeUserManagerWrapper();
            var callerId = Guid.NewGuid();
            Guid? callerTenant = callerRole == RolesRepository.RoleEnum.GlobalAdministrator ? (Guid?)null : OwnTenant;
            users.Users[callerId] = new User { UserId = callerId, Name = "caller@example.com", TenantId = callerTenant, Valid = true };
            users.Roles[callerId] = new Role { RoleId = 100 + (int)callerRole, SysRoleId = (int)callerRole };

            var groups = new StoredGroups();
            foreach (RolesRepository.RoleEnum role in Enum.GetValues(typeof(RolesRepository.RoleEnum)).Cast<RolesRepository.RoleEnum>().Where(r => r != RolesRepository.RoleEnum.None))
            {
                groups.All.Add(new ADGroupResponse { Id = Guid.NewGuid(), Name = role.ToString(), RoleId = 100 + (int)role, TenantId = OwnTenant });
            }
            groups.All.Add(new ADGroupResponse { Id = Guid.NewGuid(), Name = "Other", RoleId = 100 + (int)RolesRepository.RoleEnum.EndpointGroupsUser, TenantId = OtherTenant });

            var controller = new ADGroupsController(groups, new CallerInfoHelper(users), null, null, new FakeAuditLogger(), new BuiltInRoles(), users, null)
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, callerId.ToString()) }, "Bearer"))
            };

            var result = Assert.IsType<OkNegotiatedContentResult<List<ADGroupResponse>>>(await controller.GetAdGroups());

            Assert.Equal(expected, string.Join(",", result.Content.Select(g => g.Name)));
        }

        // An Account Manager may give a group no role above its own, also when the group's stored
        // role is a tenant's own role.
        [Fact]
        public async Task AccountManagerCannotRaiseAGroupWithATenantRoleToTenantAdministrator()
        {
            var users = new FakeUserManagerWrapper();
            var callerId = Guid.NewGuid();
            users.Users[callerId] = new User { UserId = callerId, Name = "caller@example.com", TenantId = OwnTenant, Valid = true };
            users.Roles[callerId] = new Role { RoleId = 100 + (int)RolesRepository.RoleEnum.AccountManager, SysRoleId = (int)RolesRepository.RoleEnum.AccountManager };

            var groups = new StoredGroups();
            var group = new ADGroupResponse { Id = Guid.NewGuid(), Name = "Helpdesk", RoleId = 7, TenantId = OwnTenant };
            groups.All.Add(group);

            var controller = new ADGroupsController(groups, new CallerInfoHelper(users), null, null, new FakeAuditLogger(), new BuiltInRoles(), users, null)
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, callerId.ToString()) }, "Bearer"))
            };
            var request = new ADGroupUpdateRequest { RoleId = 100 + (int)RolesRepository.RoleEnum.TenantAdministrator, TenantId = OwnTenant };

            var result = Assert.IsType<BadRequestErrorMessageResult>(await controller.UpdateAdGroup(request, group.Id));

            Assert.Equal(ExtendedError.Create(ErrorCode.ADGROUP_ROLEID_DOES_NOT_MATCH_EXISTING_ROLE_400).ToString(), result.Message);
        }
    }
}
