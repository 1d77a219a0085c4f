using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Results;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.Logging;
using MeshWebCore.WebApi.Controllers;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using Xunit;

namespace Backend.Tests.Database
{
    /// <summary>
    /// The web API's resources through its controllers and repositories to the stand-in database
    /// and back, called by the first global administrator (made by the project's own root account
    /// setup) and by a user of the tenant it creates.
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

        private static Guid GlobalAdministrator()
        {
            new UserRepository().SetupUserForAzureRootAccount("root@example.com", "Root-Passw0rd!");
            return new MeshDatabaseWrapper().GetRootGlobalAdmin();
        }

        [Fact]
        public async System.Threading.Tasks.Task TenantAndEndpointGroupAreCreatedAndListed()
        {
            var tenants = Called(new TenantsController(new TenantsRepository(), new CallerInfoHelper(), new EmaAuditLogger(),
                null, null, null, null, null), GlobalAdministrator());

            var tenant = Assert.IsType<OkNegotiatedContentResult<Tenant>>(tenants.Post(new Tenant { Name = "Acme", Description = "d" })).Content;
            var listed = Assert.IsType<OkNegotiatedContentResult<List<Tenant>>>(tenants.GetAll()).Content;
            Assert.Contains(listed, t => t.TenantId == tenant.TenantId && t.Name == "Acme");
            Assert.IsType<NegotiatedContentResult<HttpError>>(tenants.Post(new Tenant { Name = "Acme", Description = "again" }));

            var member = SecurityTests.AddUser("operator@example.com", tenant.TenantId);
            var groups = Called(new EndpointGroupsController(new EndpointGroupRepository(), new CallerInfoHelper(), null,
                new EmaAuditLogger()), member.UserId);
            var group = Assert.IsType<OkNegotiatedContentResult<EndpointGroup>>(
                await groups.Post(new NewEndpointGroup { Name = "Lab", Description = "d" })).Content;
            var read = Assert.IsType<OkNegotiatedContentResult<EndpointGroup>>(await groups.GetEndpointGroupById(group.EndpointGroupId)).Content;
            Assert.Equal("Lab", read.Name);
        }
    }
}
