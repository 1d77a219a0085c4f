using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;

namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Attribute route provider that builds the [Route] templates of an action once under each
    /// RouteMultiPrefix of its controller. Controllers without RouteMultiPrefix keep the default
    /// behaviour ([RoutePrefix] and [Route]).
    /// </summary>
    public class RouteMultiPrefixProvider : DefaultDirectRouteProvider
    {
        protected override IReadOnlyList<RouteEntry> GetActionDirectRoutes(
            HttpActionDescriptor actionDescriptor,
            IReadOnlyList<IDirectRouteFactory> factories,
            IInlineConstraintResolver constraintResolver)
        {
            Collection<RouteMultiPrefixAttribute> prefixes =
                actionDescriptor.ControllerDescriptor.GetCustomAttributes<RouteMultiPrefixAttribute>(false);
            if (prefixes.Count == 0)
            {
                return base.GetActionDirectRoutes(actionDescriptor, factories, constraintResolver);
            }

            var routes = new List<RouteEntry>();
            foreach (RouteMultiPrefixAttribute prefix in prefixes)
            {
                foreach (IDirectRouteFactory factory in factories)
                {
                    // The context joins the prefix and the template as a [RoutePrefix] would; a
                    // template that starts with "~/" ignores the prefix.
                    var context = new DirectRouteFactoryContext(prefix.Prefix, new[] { actionDescriptor }, constraintResolver, true);
                    routes.Add(factory.CreateRoute(context));
                }
            }
            return routes;
        }
    }
}
