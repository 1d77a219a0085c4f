/*
 * Picks the domain resolver matching a configured FQDN source, returning a new resolver instance
 * on every call.
 */
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshManageabilityServer
{
    public static class DomainResolverFactory
    {
        /// <summary>
        /// Any value without its own arm, including undefined enum values, falls back to the same
        /// resolver as SharedWithHostOS, so this never throws or returns null.
        /// </summary>
        public static DomainResolver CreateDomainResolver(FQDNSource fqdnSource)
            => fqdnSource switch
            {
                FQDNSource.SharedWithHostOS => new SharedWithOSDomainResolver(),
                FQDNSource.OnBoardConnectionSpecificDNS => new OnBoardLanDomainResolver(),
                FQDNSource.DNSLookup => new DnsLookupDomainResolver(),
                FQDNSource.PrimaryDNS => new PrimaryDnsDomainResolver(),
                _ => new SharedWithOSDomainResolver()
            };
    }
}
