// Stand-in for Sustainsys.Saml2.Configuration.IdentityProviderDictionary (package Sustainsys.Saml2).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sustainsys.Saml2.Configuration
{
    /// <summary>The identity providers known to this service provider, by entity id; the first is the default.</summary>
    public class IdentityProviderDictionary
    {
        private readonly List<IdentityProvider> _providers = new List<IdentityProvider>();

        public void Add(IdentityProvider idp)
        {
            if (idp == null) throw new ArgumentNullException("idp");
            if (_providers.Any(p => p.EntityId.Id == idp.EntityId.Id))
            {
                throw new ArgumentException("An identity provider with entity id " + idp.EntityId.Id + " was already added.", "idp");
            }
            _providers.Add(idp);
        }

        public IdentityProvider Default
        {
            get { return _providers.FirstOrDefault(); }
        }
    }
}
