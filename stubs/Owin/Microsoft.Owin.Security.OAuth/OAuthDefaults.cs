// Stand-in for Microsoft.Owin.Security.OAuth.OAuthDefaults (package Microsoft.Owin.Security.OAuth).
namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>The authentication type of bearer tokens.</summary>
    public static class OAuthDefaults
    {
        public const string AuthenticationType = "Bearer";
    }
}
