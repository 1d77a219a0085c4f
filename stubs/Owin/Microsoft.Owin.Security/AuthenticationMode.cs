// Stand-in for Microsoft.Owin.Security.AuthenticationMode (package Microsoft.Owin.Security).
namespace Microsoft.Owin.Security
{
    /// <summary>Active middleware signs in every request it can and answers every 401; passive ones only when asked by name.</summary>
    public enum AuthenticationMode
    {
        Active = 0,
        Passive = 1
    }
}
