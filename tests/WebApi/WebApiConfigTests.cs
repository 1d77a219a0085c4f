using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Controllers;
using MeshWebCore.WebApi;
using Xunit;

namespace Backend.Tests.WebApi
{
    public class WebApiConfigTests
    {
        /// <summary>
        /// Register wires filters, attribute routes and the container before it reads the server
        /// settings; with no database here it stops there. A request to the current, the V13 and
        /// the V12 API then reaches a controller that the container built (none has a
        /// parameterless constructor) and is refused by the authorization filters.
        /// </summary>
        [Fact]
        public void RegisterRoutesEachApiVersionToControllersBuiltByTheContainer()
        {
            var config = new HttpConfiguration();
            Assert.ThrowsAny<Exception>(() => WebApiConfig.Register(config));

            var controllers = typeof(WebApiConfig).Assembly.GetTypes()
                .Where(t => typeof(ApiController).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            Assert.Contains(controllers, t => t.Namespace.EndsWith(".V13.Controllers"));
            Assert.Contains(controllers, t => t.Namespace.EndsWith(".V12.Controllers"));
            Assert.Empty(controllers.Where(t => config.DependencyResolver.GetService(t) == null).Select(t => t.FullName));

            using (var server = new HttpServer(config))
            using (var client = new HttpMessageInvoker(server))
            {
                foreach (var version in new[] { "latest", "v13", "v12" })
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, "https://localhost/api/" + version + "/tenants");
                    using (var response = client.SendAsync(request, CancellationToken.None).Result)
                    {
                        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                    }
                }
            }
        }
    }
}
