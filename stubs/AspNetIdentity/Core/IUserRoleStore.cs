// Stand-in for Microsoft.AspNet.Identity.IUserRoleStore<TUser, TKey> (package Microsoft.AspNet.Identity.Core).
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>A user store that knows the roles of a user.</summary>
    public interface IUserRoleStore<TUser, in TKey> : IUserStore<TUser, TKey> where TUser : class, IUser<TKey>
    {
        Task<IList<string>> GetRolesAsync(TUser user);
    }
}
