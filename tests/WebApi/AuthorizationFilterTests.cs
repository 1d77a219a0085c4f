using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using System.Web.Http.Routing;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using Xunit;
using static MeshServersCommon.code.Globals;

namespace Backend.Tests.WebApi
{
    public class AuthorizationFilterTests
    {
        public class ThingsController : ApiController
        {
            public string Get() => "thing";
        }

        // Resolves the audit logger only, as the filters ask for it.
        private class AuditLoggerResolver : IDependencyResolver
        {
            private readonly IEmaAuditLogger _logger;
            public AuditLoggerResolver(IEmaAuditLogger logger) { _logger = logger; }
            public object GetService(Type serviceType) => serviceType == typeof(IEmaAuditLogger) ? _logger : null;
            public IEnumerable<object> GetServices(Type serviceType) => Enumerable.Empty<object>();
            public IDependencyScope BeginScope() => this;
            public void Dispose() { }
        }

        private static HttpActionContext AnonymousRequest(IEmaAuditLogger logger)
        {
            var config = new HttpConfiguration { DependencyResolver = new AuditLoggerResolver(logger) };
            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/latest/things");
            var requestContext = new HttpRequestContext
            {
                Configuration = config,
                Principal = new ClaimsPrincipal(new ClaimsIdentity()),
                Url = new UrlHelper(request)
            };
            request.SetConfiguration(config);
            request.SetRequestContext(requestContext);
            var controllerDescriptor = new HttpControllerDescriptor(config, "Things", typeof(ThingsController));
            var controllerContext = new HttpControllerContext(requestContext, request, controllerDescriptor, new ThingsController());
            var actionDescriptor = new ReflectedHttpActionDescriptor(controllerDescriptor, typeof(ThingsController).GetMethod("Get"));
            return new HttpActionContext(controllerContext, actionDescriptor);
        }

        public static IEnumerable<object[]> Filters()
        {
            yield return new object[] { new BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsUser) };
            yield return new object[] { new ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager) };
        }

        [Theory]
        [MemberData(nameof(Filters))]
        public void RequestWithoutValidTokenIsRefusedWith401AndAudited(AuthorizeAttribute filter)
        {
            var logger = new FakeAuditLogger();
            HttpActionContext context = AnonymousRequest(logger);

            filter.OnAuthorization(context);

            Assert.NotNull(context.Response);
            Assert.Equal(HttpStatusCode.Unauthorized, context.Response.StatusCode);
            EmaAuditLogEntry entry = Assert.Single(logger.Entries);
            Assert.Equal("Caller does not have a valid token", entry.Event);
            Assert.Equal("/api/latest/things", entry.Uri);
        }
    }
}
