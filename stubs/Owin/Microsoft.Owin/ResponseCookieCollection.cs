// Stand-in for Microsoft.Owin.ResponseCookieCollection (package Microsoft.Owin).
using System;
using System.Globalization;
using System.Text;
using System.Web;

namespace Microsoft.Owin
{
    /// <summary>Writes Set-Cookie headers, with every attribute (SameSite too) spelled out.</summary>
    public class ResponseCookieCollection
    {
        private readonly HttpResponseBase _response;

        public ResponseCookieCollection(HttpResponseBase response)
        {
            _response = response;
        }

        public void Append(string key, string value, CookieOptions options)
        {
            var header = new StringBuilder();
            header.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(value ?? string.Empty));
            if (!string.IsNullOrEmpty(options.Domain)) header.Append("; domain=").Append(options.Domain);
            if (!string.IsNullOrEmpty(options.Path)) header.Append("; path=").Append(options.Path);
            if (options.Expires.HasValue)
            {
                header.Append("; expires=").Append(options.Expires.Value.ToUniversalTime().ToString("ddd, dd-MMM-yyyy HH:mm:ss 'GMT'", CultureInfo.InvariantCulture));
            }
            if (options.Secure) header.Append("; secure");
            if (options.HttpOnly) header.Append("; HttpOnly");
            if (options.SameSite.HasValue) header.Append("; SameSite=").Append(options.SameSite.Value.ToString());
            _response.AppendHeader("Set-Cookie", header.ToString());
        }

        public void Delete(string key, CookieOptions options)
        {
            Append(key, string.Empty, new CookieOptions
            {
                Domain = options.Domain,
                Path = options.Path,
                Expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                Secure = options.Secure,
                HttpOnly = options.HttpOnly,
                SameSite = options.SameSite
            });
        }
    }
}
