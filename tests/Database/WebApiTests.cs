using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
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
using MeshWebCore.WebApi.UserRoleWrappers;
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

        private static HttpStatusCode Status(IHttpActionResult result) => result.ExecuteAsync(CancellationToken.None).Result.StatusCode;

        /// <summary>A user of the tenant in the tenant's role of that system role (the roles a new tenant gets).</summary>
        private static Guid AddUserInRole(string name, Guid tenantId, RolesRepository.RoleEnum role)
        {
            var user = SecurityTests.AddUser(name, tenantId);
            var roleId = new RolesRepository().GetTenantRolesBySysRoleId(tenantId, (int)role).RoleId;
            Assert.True(new UserRolesRepository().UpdateUsersInRoles(new Dictionary<int, List<Guid>> { { roleId, new List<Guid> { user.UserId } } }).Success);
            return user.UserId;
        }

        private static EndpointGroupsController EndpointGroups(Guid callerId) =>
            Called(new EndpointGroupsController(new EndpointGroupRepository(), new CallerInfoHelper(), new EndpointGroupManager(), new EmaAuditLogger()), callerId);

        /// <summary>
        /// Without a user group, a tenant administrator holds rights on the endpoint groups of its
        /// tenant and an endpoint groups creator on those it created; assigning a user group gives
        /// its members the group until it is disassociated.
        /// </summary>
        [Fact]
        public async Task TenantAdministratorAssignsAUserGroupWhoseMembersThenReadTheEndpointGroup()
        {
            var tenantId = SecurityTests.AddTenant("Tenant Rights").TenantId;
            var otherTenantId = SecurityTests.AddTenant("Tenant Other Rights").TenantId;
            Assert.True(new TenantsRepository().RolesAssociatedWithTenant(Guid.Empty, tenantId));
            Assert.True(new TenantsRepository().RolesAssociatedWithTenant(Guid.Empty, otherTenantId));
            var admin = AddUserInRole("admin@rights.example", tenantId, RolesRepository.RoleEnum.TenantAdministrator);
            var creator = AddUserInRole("creator@rights.example", tenantId, RolesRepository.RoleEnum.EndpointGroupsCreator);
            var member = AddUserInRole("member@rights.example", tenantId, RolesRepository.RoleEnum.EndpointGroupsUser);
            var otherAdmin = AddUserInRole("admin@other-rights.example", otherTenantId, RolesRepository.RoleEnum.TenantAdministrator);
            var userGroupId = int.Parse(new GroupsRepository().AddGroups(new List<Group> { new Group { Name = "Operators", TenantId = tenantId, CreatedOn = DateTime.UtcNow, Valid = true } }).Result.ToString());
            new UserGroupsRepository().AddUsersToGroups(new Dictionary<int, List<Guid>> { { userGroupId, new List<Guid> { member } } });
            var repository = (IUserGroupToEndpointGroupAssignmentRepository)Activator.CreateInstance(typeof(IUserGroupToEndpointGroupAssignmentRepository).Assembly
                .GetType("MeshWebCore.WebApi.Models.Repositories.UserGroupToEndpointGroupAssignmentRepository"), new object[] { null });
            var assignments = Called(new UserGroupToEndpointGroupAssignmentsController(repository, new CallerInfoHelper(), new UserGroupManagerWrapper(),
                new EndpointGroupRepository(), new EmaAuditLogger()), admin);

            var id = Assert.IsType<OkNegotiatedContentResult<EndpointGroup>>(await EndpointGroups(admin).Post(new NewEndpointGroup { Name = "Rights", Description = "d" })).Content.EndpointGroupId;
            var own = Assert.IsType<OkNegotiatedContentResult<EndpointGroup>>(await EndpointGroups(creator).Post(new NewEndpointGroup { Name = "Own", Description = "d" })).Content.EndpointGroupId;
            Assert.Equal(HttpStatusCode.OK, Status(await EndpointGroups(creator).GetEndpointGroupById(own)));
            Assert.Equal(HttpStatusCode.OK, Status(await EndpointGroups(admin).GetEndpointGroupById(own)));
            Assert.Equal(HttpStatusCode.Forbidden, Status(await EndpointGroups(creator).GetEndpointGroupById(id)));
            Assert.Equal(HttpStatusCode.Forbidden, Status(await EndpointGroups(otherAdmin).GetEndpointGroupById(id)));
            Assert.Equal(HttpStatusCode.Forbidden, Status(await EndpointGroups(member).GetEndpointGroupById(id)));

            Assert.Equal(HttpStatusCode.OK, Status(assignments.AssignUserGroup(id, new UserGroupIdentifierDTO { UserGroupId = userGroupId })));
            Assert.Equal(HttpStatusCode.Conflict, Status(assignments.AssignUserGroup(id, new UserGroupIdentifierDTO { UserGroupId = userGroupId })));
            // Listing the user groups of an endpoint group needs rights on it, as assigning does.
            Assert.Equal(HttpStatusCode.OK, Status(await assignments.GetUserGroups(id)));
            Assert.Equal(HttpStatusCode.Forbidden, Status(await Called(new UserGroupToEndpointGroupAssignmentsController(repository, new CallerInfoHelper(),
                new UserGroupManagerWrapper(), new EndpointGroupRepository(), new EmaAuditLogger()), creator).GetUserGroups(id)));
            Assert.Equal(HttpStatusCode.OK, Status(await EndpointGroups(member).GetEndpointGroupById(id)));
            Assert.Equal(HttpStatusCode.NoContent, Status(assignments.DisassociateUserGroup(id, userGroupId)));
            Assert.Equal(HttpStatusCode.BadRequest, Status(assignments.DisassociateUserGroup(id, userGroupId)));
            Assert.Equal(HttpStatusCode.Forbidden, Status(await EndpointGroups(member).GetEndpointGroupById(id)));
        }

        /// <summary>A user holds one role: a change of role replaces it, and the rights it gave go with it.</summary>
        [Fact]
        public async Task ARoleChangeReplacesTheUsersRole()
        {
            var tenantId = SecurityTests.AddTenant("Tenant Role Change").TenantId;
            Assert.True(new TenantsRepository().RolesAssociatedWithTenant(Guid.Empty, tenantId));
            var user = AddUserInRole("changed@roles.example", tenantId, RolesRepository.RoleEnum.TenantAdministrator);
            var id = Assert.IsType<OkNegotiatedContentResult<EndpointGroup>>(await EndpointGroups(user).Post(new NewEndpointGroup { Name = "Roles", Description = "d" })).Content.EndpointGroupId;
            var userRole = new RolesRepository().GetTenantRolesBySysRoleId(tenantId, (int)RolesRepository.RoleEnum.EndpointGroupsUser);

            new UserManagerWrapper().UpdateUsersInRoles(new Dictionary<int, List<Guid>> { { userRole.RoleId, new List<Guid> { user } } });

            Assert.Equal(userRole.RoleId, ((List<Role>)new UserRolesRepository().GetTenantRolesForUser(user, tenantId).Result).Single().RoleId);
            Assert.Equal(HttpStatusCode.Forbidden, Status(await EndpointGroups(user).GetEndpointGroupById(id)));
        }

        [Fact]
        public async Task ResumableUploadIsDeletedOnce()
        {
            var resumableId = Guid.NewGuid();
            var database = new DBCoreWrapper();
            await database.ExecuteDataTableSqlAsync("[dbo].[USP_ResumableUpload_Insert]", null, new List<SqlParameter>
            {
                new SqlParameter("@ResumableId", resumableId), new SqlParameter("@FileName", "boot.iso"), new SqlParameter("@FileType", FileUploadsRepository.FileTypes.Usbr),
                new SqlParameter("@FileSize", 4096L), new SqlParameter("@TenantId", SecurityTests.AddTenant("Tenant Uploads").TenantId)
            });
            var repository = new ResumableUploadRepository(null, database);

            Assert.True(repository.DeleteResumableByIdAsync(resumableId));
            Assert.False(repository.DeleteResumableByIdAsync(resumableId));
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
