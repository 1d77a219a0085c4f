// Stand-in for Microsoft.AspNet.Identity.IIdentityValidator<T> (package Microsoft.AspNet.Identity.Core).
using System.Threading.Tasks;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Checks an item (a user, a password) before it is stored.</summary>
    public interface IIdentityValidator<in T>
    {
        Task<IdentityResult> ValidateAsync(T item);
    }
}
