// Stand-in for Microsoft.Owin.Security.ISecureDataFormat<TData> (package Microsoft.Owin.Security).
namespace Microsoft.Owin.Security
{
    /// <summary>Turns data into a protected string and back.</summary>
    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);

        /// <summary>Returns null for a string that is not intact or not protected by this format.</summary>
        TData Unprotect(string protectedText);
    }
}
