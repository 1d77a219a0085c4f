namespace MeshManageabilityServer
{
    /// <summary>
    /// The domain name is found by a DNS lookup of the endpoint.
    /// </summary>
    public class DnsLookupDomainResolver : DomainResolver
    {
    }
}
