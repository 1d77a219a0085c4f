// Stand-in for Microsoft.Owin.Security.AuthenticationResponseChallenge (package Microsoft.Owin).
namespace Microsoft.Owin.Security
{
    /// <summary>The sign-in middleware asked to answer this request's 401; an empty list asks none.</summary>
    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
            Properties = properties ?? new AuthenticationProperties();
        }

        public string[] AuthenticationTypes { get; private set; }

        public AuthenticationProperties Properties { get; private set; }
    }
}
