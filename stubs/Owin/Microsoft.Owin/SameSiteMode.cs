// Stand-in for Microsoft.Owin.SameSiteMode (package Microsoft.Owin).
namespace Microsoft.Owin
{
    /// <summary>The SameSite attribute of a cookie.</summary>
    public enum SameSiteMode
    {
        None = 0,
        Lax = 1,
        Strict = 2
    }
}
