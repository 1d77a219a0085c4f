using System;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Results;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Controllers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.V12.Controllers;
using MeshWebCore.WebApi.V13.Controllers;
using Xunit;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;
using User = MeshServersCommon.UserRoleSystem.Models.User;

namespace Backend.Tests.WebApi
{
    public class CallerRulesTests
    {
        private static T Called<T>(T controller, Guid callerId) where T : ApiController
        {
            controller.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, callerId.ToString()) }, "Bearer"));
            return controller;
        }

        // Only a global administrator lists every tenant; a tenant administrator without a tenant
        // has no tenant of its own to be shown.
        [Fact]
        public void TenantListOfANonAdministratorWithoutTenantIsRefused()
        {
            var users = new FakeUserManagerWrapper();
            var callerId = Guid.NewGuid();
            users.Users[callerId] = new User { UserId = callerId, Name = "caller@example.com", TenantId = null, Valid = true };
            users.Roles[callerId] = new Role { RoleId = 101, SysRoleId = (int)RolesRepository.RoleEnum.TenantAdministrator };
            var callerInfoHelper = new CallerInfoHelper(users);

            Assert.IsType<NotFoundResult>(Called(new TenantsController(null, callerInfoHelper, null, null, null, null, null, null), callerId).GetAll());
            Assert.IsType<NotFoundResult>(Called(new TenantsV13Controller(null, callerInfoHelper, null, null, null, null, null, null), callerId).GetAll());
            Assert.IsType<NotFoundResult>(Called(new TenantsV12Controller(null, callerInfoHelper, null, null, null, null, null, null), callerId).GetAll());
        }

        // A token whose user record is gone is still answered, and audited without a caller, when
        // it is deleted or asks for a CSRF token.
        [Fact]
        public async Task TokenDeleteAndCsrfOfACallerWithoutUserRecordAreAnsweredAndAudited()
        {
            var callerInfoHelper = new CallerInfoHelper(new FakeUserManagerWrapper());
            var audit = new FakeAuditLogger();
            var current = Called(new AccessTokensController(callerInfoHelper,
                new MeshWebCore.WebApi.Models.Repositories.AccessTokenRepository(), null, null, audit, null, null, null), Guid.NewGuid());
            var v13 = Called(new AccessTokensV13Controller(callerInfoHelper,
                new MeshWebCore.WebApi.V13.Models.Repositories.AccessTokenRepository(), null, null, audit, null, null, null), Guid.NewGuid());
            var v12 = Called(new AccessTokensV12Controller(callerInfoHelper,
                new MeshWebCore.WebApi.V12.Models.Repositories.AccessTokenRepository(), null, null, audit, null, null), Guid.NewGuid());

            Assert.IsType<InternalServerErrorResult>(await current.DeleteUsingExistingToken());
            Assert.IsType<InternalServerErrorResult>(await v13.DeleteUsingExistingToken());
            Assert.IsType<InternalServerErrorResult>(await v12.DeleteUsingExistingToken());
            Assert.All(audit.Entries, e => Assert.Equal("Unable to delete token", e.Event));
            Assert.Equal(3, audit.Entries.Count);

            audit.Entries.Clear();
            Assert.IsType<BadRequestErrorMessageResult>(await current.getCSRFToken());
            Assert.IsType<BadRequestErrorMessageResult>(await v13.getCSRFToken());
            Assert.IsType<BadRequestErrorMessageResult>(await v12.getCSRFToken());
            Assert.All(audit.Entries, e => Assert.Equal("Unable to create CSRF token", e.Event));
            Assert.Equal(3, audit.Entries.Count);
        }

        // Built without its helpers, the WS-Management browser still checks the endpoint id.
        [Fact]
        public async Task WsManDataOfAnInvalidEndpointIdIsRefusedWithAStatus()
        {
            var result = await new WsManBrowserRepository().GetWsManClassData("zz", new CallerUserInfo { userId = Guid.NewGuid() }, WsManClass.AMT_GeneralSettings);

            Assert.Equal(EndpointOpStatus.InvalidEndpointId, result.Item1);
        }
    }
}
