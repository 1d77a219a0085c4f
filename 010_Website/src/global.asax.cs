using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using MeshWebCore.WebApi;
using System.Web.Routing;
using MeshWebCore.Routes;
using System.Web.Mvc;

namespace Website
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {

            // Web API routes are registered before MVC routes so API paths are matched first.
            GlobalConfiguration.Configure(WebApiConfig.Register);
            AreaRegistration.RegisterAllAreas();
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            MvcHandler.DisableMvcResponseHeader = true;

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // The request's code after an await runs with its HttpContext, as under ASP.NET on Windows.
            RequestSynchronizationContext.Install(Context);

            // Manually flush the the response after an OPTIONS request so the OPTIONS origin is sent back to browser.
            if (Request.Headers.AllKeys.Contains("Origin") && Request.HttpMethod == "OPTIONS")
            {
                Response.Flush();

            }
        }

        protected void Application_EndRequest()
        {
            // The thread goes on to other work without the request's context.
            RequestSynchronizationContext.Install(null);
        }

        protected void Application_End()
        {
            // Stops the shared message manager when the application shuts down.
            WebApiGlobalConfiguration.Singleton.MessageManager.Stop();
        }

        protected void Application_PostAuthorizeRequest()
        {
            // Every request gets full read-write session state.
            System.Web.HttpContext.Current.SetSessionStateBehavior(System.Web.SessionState.SessionStateBehavior.Required);
        }
    }
}
