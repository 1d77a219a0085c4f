// Stand-in for Microsoft.Owin.Security.AuthenticationOptions (package Microsoft.Owin.Security).
namespace Microsoft.Owin.Security
{
    /// <summary>Settings shared by every sign-in middleware.</summary>
    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
            AuthenticationMode = AuthenticationMode.Active;
        }

        public string AuthenticationType { get; set; }

        public AuthenticationMode AuthenticationMode { get; set; }
    }
}
