// Stand-in for Microsoft.Owin.Security.OAuth.OAuthBearerAuthenticationOptions (package Microsoft.Owin.Security.OAuth).
namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>Settings of bearer-token sign-in.</summary>
    public class OAuthBearerAuthenticationOptions : AuthenticationOptions
    {
        public OAuthBearerAuthenticationOptions()
            : base(OAuthDefaults.AuthenticationType)
        {
        }

        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }
}
