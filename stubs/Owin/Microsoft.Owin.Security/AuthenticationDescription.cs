// Stand-in for Microsoft.Owin.Security.AuthenticationDescription (package Microsoft.Owin).
namespace Microsoft.Owin.Security
{
    /// <summary>Describes a sign-in middleware present in the pipeline.</summary>
    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }

        public string Caption { get; set; }
    }
}
