using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Backend.Tests.Database;
using MeshWebCore.WebApi;
using Xunit;

namespace Backend.Tests.WebApi
{
    [Collection(StandInDatabaseCollection.Name)]
    public class WebApiConfigTests
    {
        /// <summary>
        /// Register on the stand-in database wires filters, attribute routes and the container,
        /// and stops at the manageability server setting, which needs the settings certificate.
        /// The CRL an earlier settings step stored is removed first: with one, the revocation
        /// check of the missing settings certificate stops Register sooner.
        /// Every controller of the three API versions is then built by the container, and the
        /// Windows sign-in of the current, the V13 and the V12 API reaches its controller, which
        /// refuses it in the normal authentication mode.
        /// </summary>
        [Fact]
        public async Task RegisterWiresTheCurrentV13AndV12Apis()
        {
            Assert.NotEqual(-1, global::MeshServersCommon.DBCore.ExecuteNonQuerySafe("DELETE FROM [Security].[CertificateRevocationList]"));

            var config = new HttpConfiguration();
            var stop = Assert.ThrowsAny<System.Exception>(() => WebApiConfig.Register(config));
            Assert.True(stop.Message == "Unexpected failure getting Manageability Server Settings.", stop.ToString());

            var controllers = typeof(WebApiConfig).Assembly.GetTypes()
                .Where(t => typeof(ApiController).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            Assert.Contains(controllers, t => t.Namespace.EndsWith(".V13.Controllers"));
            Assert.Contains(controllers, t => t.Namespace.EndsWith(".V12.Controllers"));
            Assert.Empty(controllers.Where(t => config.DependencyResolver.GetService(t) == null).Select(t => t.FullName));

            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            using (var server = new HttpServer(config))
            using (var client = new HttpMessageInvoker(server))
            try
            {
                foreach (var version in new[] { "latest", "v13", "v12" })
                {
                    var url = "https://localhost/api/" + version + "/accessTokens/getUsingWindowsCredentials";
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    // The System.Web request and its OWIN environment, as the site's host gives them.
                    var httpContext = new HttpContext(new HttpRequest("", url, ""), new HttpResponse(TextWriter.Null)) { User = new ClaimsPrincipal(new ClaimsIdentity()) };
                    var contextBase = new HttpContextWrapper(httpContext);
                    httpContext.Items["owin.Environment"] = new Dictionary<string, object> { { "System.Web.HttpContextBase", contextBase } };
                    request.Properties["MS_HttpContext"] = contextBase;
                    HttpContext.Current = httpContext;
                    using (var response = await client.SendAsync(request, CancellationToken.None))
                    {
                        Assert.True(response.StatusCode == HttpStatusCode.MethodNotAllowed, version + " " + response.StatusCode + " " + await response.Content.ReadAsStringAsync());
                    }
                }
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
