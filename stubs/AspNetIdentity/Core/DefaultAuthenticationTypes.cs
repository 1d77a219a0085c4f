// Stand-in for Microsoft.AspNet.Identity.DefaultAuthenticationTypes (package Microsoft.AspNet.Identity.Core).
namespace Microsoft.AspNet.Identity
{
    /// <summary>Names of the sign-in cookies.</summary>
    public static class DefaultAuthenticationTypes
    {
        public const string ApplicationCookie = "ApplicationCookie";

        public const string ExternalCookie = "ExternalCookie";
    }
}
