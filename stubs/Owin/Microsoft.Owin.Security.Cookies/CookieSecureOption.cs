// Stand-in for Microsoft.Owin.Security.Cookies.CookieSecureOption (package Microsoft.Owin.Security.Cookies).
namespace Microsoft.Owin.Security.Cookies
{
    /// <summary>When the sign-in cookie is marked Secure.</summary>
    public enum CookieSecureOption
    {
        SameAsRequest = 0,
        Never = 1,
        Always = 2
    }
}
