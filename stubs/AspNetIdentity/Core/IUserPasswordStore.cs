// Stand-in for Microsoft.AspNet.Identity.IUserPasswordStore<TUser, TKey> (package Microsoft.AspNet.Identity.Core).
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>A user store that keeps password hashes.</summary>
    public interface IUserPasswordStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task SetPasswordHashAsync(TUser user, string passwordHash);

        Task<string> GetPasswordHashAsync(TUser user);
    }
}
