// Stand-in for Microsoft.Owin.Security.Cookies.CookieAuthenticationOptions (package Microsoft.Owin.Security.Cookies).
using System;

namespace Microsoft.Owin.Security.Cookies
{
    /// <summary>Settings of cookie sign-in.</summary>
    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions()
            : base("Cookies")
        {
            CookiePath = "/";
            CookieSecure = CookieSecureOption.SameAsRequest;
            CookieHttpOnly = true;
            ExpireTimeSpan = TimeSpan.FromDays(14);
        }

        /// <summary>Defaults to ".AspNet." followed by the authentication type.</summary>
        public string CookieName { get; set; }

        public string CookiePath { get; set; }

        public CookieSecureOption CookieSecure { get; set; }

        public bool CookieHttpOnly { get; set; }

        public SameSiteMode? CookieSameSite { get; set; }

        public TimeSpan ExpireTimeSpan { get; set; }

        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }
    }
}
