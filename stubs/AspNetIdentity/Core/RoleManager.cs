// Stand-in for Microsoft.AspNet.Identity.RoleManager<TRole, TKey> (package Microsoft.AspNet.Identity.Core).
using System;

namespace Microsoft.AspNet.Identity
{
    /// <summary>Manages roles through a role store.</summary>
    public class RoleManager<TRole, TKey> : IDisposable
        where TRole : class, IRole<TKey>
        where TKey : IEquatable<TKey>
    {
        private bool _disposed;

        public RoleManager(IRoleStore<TRole, TKey> store)
        {
            if (store == null) throw new ArgumentNullException("store");
            Store = store;
        }

        protected IRoleStore<TRole, TKey> Store { get; private set; }

        public void Dispose()
        {
            if (!_disposed)
            {
                Store.Dispose();
                _disposed = true;
            }
        }
    }
}
