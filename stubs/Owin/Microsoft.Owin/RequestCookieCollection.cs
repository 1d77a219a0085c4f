// Stand-in for Microsoft.Owin.RequestCookieCollection (package Microsoft.Owin).
using System.Web;

namespace Microsoft.Owin
{
    /// <summary>The cookies sent with the request, by name.</summary>
    public class RequestCookieCollection
    {
        private readonly HttpCookieCollection _cookies;

        public RequestCookieCollection(HttpCookieCollection cookies)
        {
            _cookies = cookies;
        }

        public string this[string key]
        {
            get
            {
                HttpCookie cookie = _cookies != null ? _cookies.Get(key) : null;
                return cookie != null ? cookie.Value : null;
            }
        }
    }
}
