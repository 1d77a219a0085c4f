// Stand-in for System.Net.Http.OwinHttpRequestMessageExtensions (package Microsoft.AspNet.WebApi.Owin).
using System.Web;
using Microsoft.Owin;

namespace System.Net.Http
{
    /// <summary>The OWIN context of a Web API request hosted on System.Web.</summary>
    public static class OwinHttpRequestMessageExtensions
    {
        private const string HttpContextBaseKey = "MS_HttpContext";

        /// <summary>Null when the request was not hosted on System.Web.</summary>
        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException("request");
            object httpContext;
            return request.Properties.TryGetValue(HttpContextBaseKey, out httpContext) && httpContext is HttpContextBase
                ? ((HttpContextBase)httpContext).GetOwinContext()
                : null;
        }
    }
}
