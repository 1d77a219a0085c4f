// Stand-in for Sustainsys.Saml2.Configuration.SPOptions (package Sustainsys.Saml2).
using System;
using Sustainsys.Saml2.Metadata;

namespace Sustainsys.Saml2.Configuration
{
    /// <summary>This service provider: its entity id, public address and where users return after sign-in.</summary>
    public class SPOptions
    {
        public SPOptions()
        {
            ModulePath = "/Saml2";
        }

        public EntityId EntityId { get; set; }

        public Uri ReturnUrl { get; set; }

        public Uri PublicOrigin { get; set; }

        public string ModulePath { get; set; }
    }
}
