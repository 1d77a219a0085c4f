// Stand-in for Microsoft.Owin.IOwinRequest (package Microsoft.Owin).
using System;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    /// <summary>The request side of an OWIN context.</summary>
    public interface IOwinRequest
    {
        IOwinContext Context { get; }

        string Method { get; }

        string Scheme { get; }

        bool IsSecure { get; }

        PathString PathBase { get; }

        PathString Path { get; }

        Uri Uri { get; }

        NameValueCollection Headers { get; }

        NameValueCollection Query { get; }

        RequestCookieCollection Cookies { get; }

        IPrincipal User { get; set; }

        Task<NameValueCollection> ReadFormAsync();
    }
}
