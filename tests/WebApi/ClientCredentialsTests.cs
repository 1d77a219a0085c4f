using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http.Results;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Controllers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using Xunit;

namespace Backend.Tests.WebApi
{
    public class ClientCredentialsTests
    {
        // A disabled administrator whose token is still accepted may not change client
        // credentials, as it may not create, list or delete them.
        [Fact]
        public async Task DisabledAdministratorCannotUpdateClientCredentials()
        {
            var users = new FakeUserManagerWrapper();
            var callerId = Guid.NewGuid();
            users.Users[callerId] = new User { UserId = callerId, Name = "caller@example.com", TenantId = Guid.NewGuid(), Valid = false };
            users.Roles[callerId] = new Role { RoleId = 101, SysRoleId = (int)RolesRepository.RoleEnum.TenantAdministrator };

            var controller = new ClientCredentialsController(null, new CallerInfoHelper(users), users, null, null, new FakeAuditLogger(), null, null, null, null)
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, callerId.ToString()) }, "Bearer"))
            };

            Assert.IsType<UnauthorizedResult>(await controller.UpdateClientCredentials(Guid.NewGuid().ToString(), new ClientCredentialsDTO { enabled = true }));
        }
    }
}
