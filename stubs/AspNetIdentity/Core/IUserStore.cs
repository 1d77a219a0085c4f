// Stand-in for Microsoft.AspNet.Identity.IUserStore<TUser, TKey> (package Microsoft.AspNet.Identity.Core).
using System;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Keeps user accounts.</summary>
    public interface IUserStore<TUser, in TKey> : IDisposable where TUser : class, IUser<TKey>
    {
        Task CreateAsync(TUser user);

        Task UpdateAsync(TUser user);

        Task<TUser> FindByIdAsync(TKey userId);

        Task<TUser> FindByNameAsync(string userName);
    }
}
