// Stand-in for Microsoft.AspNet.Identity.IUserLockoutStore<TUser, TKey> (package Microsoft.AspNet.Identity.Core).
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>A user store that keeps whether failed sign-ins can lock the account.</summary>
    public interface IUserLockoutStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetLockoutEnabledAsync(TUser user, bool enabled);
    }
}
