// Stand-in for Microsoft.Owin.IOwinResponse (package Microsoft.Owin).
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    /// <summary>The response side of an OWIN context.</summary>
    public interface IOwinResponse
    {
        IOwinContext Context { get; }

        int StatusCode { get; set; }

        string ContentType { get; set; }

        NameValueCollection Headers { get; }

        ResponseCookieCollection Cookies { get; }

        void Redirect(string location);

        Task WriteAsync(string text);
    }
}
