// Stand-in for Microsoft.AspNet.Identity.IRoleStore<TRole, TKey> (package Microsoft.AspNet.Identity.Core).
using System;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Keeps roles.</summary>
    public interface IRoleStore<TRole, in TKey> : IDisposable where TRole : IRole<TKey>
    {
    }
}
