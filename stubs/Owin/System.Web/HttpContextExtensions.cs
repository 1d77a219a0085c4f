// Stand-in for System.Web.HttpContextExtensions (package Microsoft.Owin.Host.SystemWeb).
using System.Collections.Generic;
using Microsoft.Owin;
using Microsoft.Owin.Host.SystemWeb;

namespace System.Web
{
    /// <summary>The OWIN context of a System.Web request that went through OwinHttpModule.</summary>
    public static class HttpContextExtensions
    {
        public static IOwinContext GetOwinContext(this HttpContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            return GetOwinContext(new HttpContextWrapper(context));
        }

        public static IOwinContext GetOwinContext(this HttpContextBase context)
        {
            if (context == null) throw new ArgumentNullException("context");
            var environment = context.Items[OwinHttpModule.EnvironmentKey] as IDictionary<string, object>;
            if (environment == null)
            {
                throw new InvalidOperationException("No owin.Environment item was found in the context: is OwinHttpModule registered?");
            }
            return new OwinContext(environment);
        }
    }
}
