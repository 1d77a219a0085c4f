// Stand-in for Microsoft.AspNet.Identity.IUser<TKey> (package Microsoft.AspNet.Identity.Core).
namespace Microsoft.AspNet.Identity
{
    /// <summary>A user account as the user manager sees it.</summary>
    public interface IUser<out TKey>
    {
        TKey Id { get; }

        string UserName { get; set; }
    }
}
