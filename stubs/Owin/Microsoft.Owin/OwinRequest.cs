// Stand-in for Microsoft.Owin.OwinRequest (package Microsoft.Owin), read from System.Web's request.
using System;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Owin
{
    /// <summary>The request of an OWIN context, read from the System.Web request.</summary>
    public class OwinRequest : IOwinRequest
    {
        private readonly HttpContextBase _httpContext;

        public OwinRequest(IOwinContext context, HttpContextBase httpContext)
        {
            Context = context;
            _httpContext = httpContext;
        }

        public IOwinContext Context { get; private set; }

        public string Method
        {
            get { return _httpContext.Request.HttpMethod; }
        }

        public string Scheme
        {
            get { return IsSecure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp; }
        }

        public bool IsSecure
        {
            get { return _httpContext.Request.IsSecureConnection; }
        }

        public PathString PathBase
        {
            get
            {
                string appPath = _httpContext.Request.ApplicationPath;
                return new PathString(string.IsNullOrEmpty(appPath) || appPath == "/" ? string.Empty : appPath.TrimEnd('/'));
            }
        }

        /// <summary>The path below the application, e.g. "/api/token".</summary>
        public PathString Path
        {
            get
            {
                HttpRequestBase request = _httpContext.Request;
                string path = request.AppRelativeCurrentExecutionFilePath.Substring(1) + request.PathInfo;
                return new PathString(path);
            }
        }

        public Uri Uri
        {
            get { return _httpContext.Request.Url; }
        }

        public NameValueCollection Headers
        {
            get { return _httpContext.Request.Headers; }
        }

        public NameValueCollection Query
        {
            get { return _httpContext.Request.QueryString; }
        }

        public RequestCookieCollection Cookies
        {
            get { return new RequestCookieCollection(_httpContext.Request.Cookies); }
        }

        /// <summary>The principal of the request; setting it sets System.Web's user and the thread's.</summary>
        public IPrincipal User
        {
            get { return _httpContext.User; }
            set
            {
                _httpContext.User = value;
                Thread.CurrentPrincipal = value;
            }
        }

        public Task<NameValueCollection> ReadFormAsync()
        {
            return Task.FromResult(_httpContext.Request.Form);
        }
    }
}
