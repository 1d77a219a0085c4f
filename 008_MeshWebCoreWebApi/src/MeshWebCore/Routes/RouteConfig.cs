using System.Web.Mvc;
using System.Web.Routing;

namespace MeshWebCore.Routes
{
    /// <summary>
    /// MVC routes of the web site that hosts the API: /{controller}/{action}/{id}, the home page
    /// by default (Home/Index, Swagger/Index, Swagger/LatestSwagger ...). The API's own routes are
    /// attribute routes, registered before these by WebApiConfig.
    /// </summary>
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Home", action = "Index", id = UrlParameter.Optional }
            );
        }
    }
}
