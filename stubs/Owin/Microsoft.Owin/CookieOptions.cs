// Stand-in for Microsoft.Owin.CookieOptions (package Microsoft.Owin).
using System;

namespace Microsoft.Owin
{
    /// <summary>Attributes of a cookie set on the response.</summary>
    public class CookieOptions
    {
        public CookieOptions()
        {
            Path = "/";
        }

        public string Domain { get; set; }

        public string Path { get; set; }

        public DateTime? Expires { get; set; }

        public bool Secure { get; set; }

        public bool HttpOnly { get; set; }

        public SameSiteMode? SameSite { get; set; }
    }
}
