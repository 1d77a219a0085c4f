namespace MeshManageabilityServer
{
    /// <summary>
    /// The domain name is the primary DNS suffix of the endpoint.
    /// </summary>
    public class PrimaryDnsDomainResolver : DomainResolver
    {
    }
}
