using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Controllers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using Xunit;
using Group = MeshServersCommon.UserRoleSystem.Models.Group;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;
using TenantsRepository = MeshWebCore.WebApi.Models.Repositories.TenantsRepository;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using UserRepository = MeshServersCommon.code.DB.Repositories.UserRepository;

namespace Backend.Tests.Database
{
    /// <summary>
    /// The web API's resources through its controllers and repositories to the stand-in database
    /// and back.
    /// </summary>
    [Collection(StandInDatabaseCollection.Name)]
    public class WebApiTests
    {
        private static T Called<T>(T controller, Guid callerId) where T : ApiController
        {
            controller.Request = new HttpRequestMessage(HttpMethod.Post, "https://localhost/api/latest/resource");
            controller.Configuration = new HttpConfiguration();
            controller.RequestContext.Principal = new ClaimsPrincipal(new ClaimsIdentity(
                new[] { new Claim(ClaimTypes.NameIdentifier, callerId.ToString()) }, "Bearer"));
            return controller;
        }

        /// <summary>The first global administrator, made by the project's root account setup.</summary>
        private static Guid GlobalAdministrator()
        {
            new UserRepository().SetupUserForAzureRootAccount("root@example.com", "Root-Passw0rd!");
            return new MeshDatabaseWrapper().GetRootGlobalAdmin();
        }

        /// <summary>A role of the tenant (without a system role) that a directory group can give.</summary>
        private static int AddRole(Guid tenantId)
        {
            var repository = new RolesRepository();
            Assert.True(repository.AddRoles(new List<Role>
            {
                new Role { Name = "Operators", Description = "", CreatedOn = DateTime.UtcNow, Valid = true, TenantId = tenantId }
            }).Success);
            return ((List<Role>)repository.GetTenantRoles(tenantId).Result).Single().RoleId;
        }

        [Fact]
        public async Task TenantAndEndpointGroupAreCreatedAndListed()
        {
            var tenants = Called(new TenantsController(new TenantsRepository(), new CallerInfoHelper(), new EmaAuditLogger(),
                null, null, null, null, null), GlobalAdministrator());

            var tenant = Assert.IsType<OkNegotiatedContentResult<Tenant>>(tenants.Post(new Tenant { Name = "Acme", Description = "d" })).Content;
            var listed = Assert.IsType<OkNegotiatedContentResult<List<Tenant>>>(tenants.GetAll()).Content;
            Assert.Contains(listed, t => t.TenantId == tenant.TenantId && t.Name == "Acme");

            var member = SecurityTests.AddUser("operator@example.com", tenant.TenantId);
            var groups = Called(new EndpointGroupsController(new EndpointGroupRepository(), new CallerInfoHelper(),
                new EndpointGroupManager(), new EmaAuditLogger()), member.UserId);
            // Post answers with the group read back from the database by its new id.
            var group = Assert.IsType<OkNegotiatedContentResult<EndpointGroup>>(
                await groups.Post(new NewEndpointGroup { Name = "Lab", Description = "d" })).Content;
            Assert.Equal("Lab", group.Name);
            // The member holds no user group with rights on it, so reading it by id is refused.
            Assert.IsType<StatusCodeResult>(await groups.GetEndpointGroupById(group.EndpointGroupId));
        }

        [Fact]
        public void DirectoryGroupGivesItsEndpointGroupsAndMembershipFollowsTheSignIn()
        {
            var tenant = SecurityTests.AddTenant("Tenant Directory");
            var user = SecurityTests.AddUser("dir@example.com", tenant.TenantId);
            var repository = new AdGroupRepository(new EmaUtils(), new DBCoreWrapper());
            var adGroupId = Guid.NewGuid();

            repository.Add(new AdGroup
            {
                Id = adGroupId, Name = "CN=Operators", EmaSecurityGroupName = "Directory operators", RoleId = AddRole(tenant.TenantId),
                TenantId = tenant.TenantId, CreatedBy = user.UserId, CreatedOn = DateTime.UtcNow, AccessRights = 3, EndpointGroups = "0A0B,0C0D"
            });
            var read = repository.GetAdGroupById(adGroupId).Result;
            var userGroup = (Group)new GroupsRepository().GetGroupByNameAndTenantId("Directory operators", tenant.TenantId).Result;
            var userGroups = new UserGroupsRepository();

            Assert.Equal(new[] { "0A0B", "0C0D" }, read.GroupConfiguration.EndpointGroups.Select(e => e.ToUpperInvariant()).OrderBy(e => e));
            repository.HandleAdGroupMembership(new List<Guid> { adGroupId }, user.UserId, false);
            Assert.Equal(user.UserId, ((List<User>)userGroups.GetUsersInGroup(userGroup.GroupId).Result).Single().UserId);
            repository.HandleAdGroupMembership(new List<Guid> { adGroupId }, user.UserId, true);
            Assert.False(userGroups.GetUsersInGroup(userGroup.GroupId).Success);
        }

        [Fact]
        public async Task UsbrImageNamesStayUniquePerTenant()
        {
            var tenantId = SecurityTests.AddTenant("Tenant Images").TenantId;
            var repository = new UsbrManagementRepository(new DBCoreWrapper());

            var first = await repository.RegisterAsync(new UsbrImageMetadata { FileName = "boot.iso", FileDescription = "d", FileBytes = 10, FileHash = new byte[] { 1 }, TenantId = tenantId });
            var second = await repository.RegisterAsync(new UsbrImageMetadata { FileName = "disk.img", FileDescription = "d", FileBytes = 5, FileHash = new byte[] { 2 }, TenantId = tenantId });
            second.FileName = "BOOT.ISO";

            Assert.False(await repository.IsFileNameUniquePerTenantAsync(tenantId, "Boot.iso"));
            await Assert.ThrowsAnyAsync<Exception>(() => repository.UpdateImageMetadataByIdAsync(tenantId, second));
            Assert.Equal(15, await repository.GetStorageUsedByTenantAsync(tenantId, FileUploadsRepository.FileTypes.Usbr));
            Assert.True(await repository.DeleteImageMetadataByIdAsync(tenantId, first.UsbrImageId));
            Assert.False(await repository.DeleteImageMetadataByIdAsync(tenantId, first.UsbrImageId));
        }
    }
}
