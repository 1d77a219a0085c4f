// Stand-in for Microsoft.Owin.Security.AuthenticationResponseRevoke (package Microsoft.Owin).
namespace Microsoft.Owin.Security
{
    /// <summary>Sign-ins to remove when the response is sent; an empty list removes all.</summary>
    public class AuthenticationResponseRevoke
    {
        public AuthenticationResponseRevoke(string[] authenticationTypes)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
        }

        public string[] AuthenticationTypes { get; private set; }
    }
}
