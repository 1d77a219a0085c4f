// Stand-in for Microsoft.Owin.Security.OAuth.OAuthAuthorizationServerOptions (package Microsoft.Owin.Security.OAuth).
using System;

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>Settings of the token endpoint.</summary>
    public class OAuthAuthorizationServerOptions : AuthenticationOptions
    {
        public OAuthAuthorizationServerOptions()
            : base(OAuthDefaults.AuthenticationType)
        {
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
        }

        public PathString TokenEndpointPath { get; set; }

        public OAuthAuthorizationServerProvider Provider { get; set; }

        public TimeSpan AccessTokenExpireTimeSpan { get; set; }

        /// <summary>When false, requests that did not come over HTTPS are not answered by the endpoint.</summary>
        public bool AllowInsecureHttp { get; set; }

        /// <summary>Set from the host's data protection when the middleware is added, unless given.</summary>
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }
}
