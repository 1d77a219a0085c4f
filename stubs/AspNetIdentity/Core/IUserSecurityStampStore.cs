// Stand-in for Microsoft.AspNet.Identity.IUserSecurityStampStore<TUser, TKey> (package Microsoft.AspNet.Identity.Core).
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>A user store that keeps a stamp changed whenever the credentials change.</summary>
    public interface IUserSecurityStampStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetSecurityStampAsync(TUser user, string stamp);

        Task<string> GetSecurityStampAsync(TUser user);
    }
}
