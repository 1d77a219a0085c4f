// Stand-in for Microsoft.Owin.OwinResponse (package Microsoft.Owin), written to System.Web's response.
using System.Collections.Specialized;
using System.Threading.Tasks;
using System.Web;

namespace Microsoft.Owin
{
    /// <summary>The response of an OWIN context, written to the System.Web response.</summary>
    public class OwinResponse : IOwinResponse
    {
        private readonly HttpContextBase _httpContext;

        public OwinResponse(IOwinContext context, HttpContextBase httpContext)
        {
            Context = context;
            _httpContext = httpContext;
        }

        public IOwinContext Context { get; private set; }

        public int StatusCode
        {
            get { return _httpContext.Response.StatusCode; }
            set { _httpContext.Response.StatusCode = value; }
        }

        public string ContentType
        {
            get { return _httpContext.Response.ContentType; }
            set { _httpContext.Response.ContentType = value; }
        }

        public NameValueCollection Headers
        {
            get { return _httpContext.Response.Headers; }
        }

        public ResponseCookieCollection Cookies
        {
            get { return new ResponseCookieCollection(_httpContext.Response); }
        }

        public void Redirect(string location)
        {
            _httpContext.Response.StatusCode = 302;
            _httpContext.Response.RedirectLocation = location;
        }

        public Task WriteAsync(string text)
        {
            _httpContext.Response.Write(text);
            return Task.FromResult(0);
        }
    }
}
