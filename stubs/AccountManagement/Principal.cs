// Stand-in for System.DirectoryServices.AccountManagement (not in Mono). There is no directory here, so
// no identity is found in it.
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    public abstract class Principal
    {
        public Guid? Guid { get; protected set; }

        public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return null;
        }

        public IEnumerable<Principal> GetGroups()
        {
            return new Principal[0];
        }
    }
}
