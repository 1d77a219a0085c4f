// Stand-in for Sustainsys.Saml2.Owin.Saml2AuthenticationOptions (package Sustainsys.Saml2.Owin).
using Microsoft.Owin.Security;
using Sustainsys.Saml2.Configuration;

namespace Sustainsys.Saml2.Owin
{
    /// <summary>Settings of SAML sign-in: this service provider and its identity providers. It is passive: it acts only when challenged by name ("Saml2").</summary>
    public class Saml2AuthenticationOptions : AuthenticationOptions
    {
        /// <summary>loadConfiguration true would read a configuration section, which this stand-in does not have; settings are given in code.</summary>
        public Saml2AuthenticationOptions(bool loadConfiguration)
            : base("Saml2")
        {
            if (loadConfiguration) throw new System.NotSupportedException("Reading SAML settings from the configuration file is not supported; give them in code.");
            AuthenticationMode = AuthenticationMode.Passive;
            IdentityProviders = new IdentityProviderDictionary();
        }

        public SPOptions SPOptions { get; set; }

        public IdentityProviderDictionary IdentityProviders { get; private set; }
    }
}
