using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using MeshWebCore.WebApi.Filters;
using Xunit;

namespace Backend.Tests.WebApi
{
    public class RouteMultiPrefixProviderTests
    {
        [RouteMultiPrefix("api/v14/gadgets")]
        [RouteMultiPrefix("api/latest/gadgets")]
        public class GadgetsController : ApiController
        {
            [Route("{gadgetId}")]
            [HttpGet]
            public string GetGadget(string gadgetId) => gadgetId;
        }

        // Only this test's controller is routed.
        private class ThisAssemblyResolver : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies() => new List<Assembly> { typeof(GadgetsController).Assembly };
        }

        [Theory]
        [InlineData("http://localhost/api/v14/gadgets/7")]
        [InlineData("http://localhost/api/latest/gadgets/7")]
        public void EachPrefixRoutesToTheAction(string uri)
        {
            var config = new HttpConfiguration();
            config.Services.Replace(typeof(IAssembliesResolver), new ThisAssemblyResolver());
            config.MapHttpAttributeRoutes(new RouteMultiPrefixProvider());
            config.EnsureInitialized();

            var routeData = config.Routes.GetRouteData(new HttpRequestMessage(HttpMethod.Get, uri));

            Assert.NotNull(routeData);
            Assert.Equal("7", routeData.Values.ContainsKey("gadgetId") ? routeData.Values["gadgetId"] : SubRouteValue(routeData, "gadgetId"));
        }

        [Fact]
        public void PathOutsideThePrefixesIsNotRouted()
        {
            var config = new HttpConfiguration();
            config.Services.Replace(typeof(IAssembliesResolver), new ThisAssemblyResolver());
            config.MapHttpAttributeRoutes(new RouteMultiPrefixProvider());
            config.EnsureInitialized();

            Assert.Null(config.Routes.GetRouteData(new HttpRequestMessage(HttpMethod.Get, "http://localhost/api/v13/gadgets/7")));
        }

        // Attribute routes answer with their sub-route matches under "MS_SubRoutes".
        private static object SubRouteValue(System.Web.Http.Routing.IHttpRouteData routeData, string key)
        {
            foreach (var subRoute in (IEnumerable<System.Web.Http.Routing.IHttpRouteData>)routeData.Values["MS_SubRoutes"])
            {
                if (subRoute.Values.ContainsKey(key)) return subRoute.Values[key];
            }
            return null;
        }
    }
}
