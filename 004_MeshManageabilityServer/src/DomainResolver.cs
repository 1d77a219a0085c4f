namespace MeshManageabilityServer
{
    /// <summary>
    /// How the fully qualified domain name of an endpoint's Intel AMT is found; the profile's FQDN source picks one through DomainResolverFactory.
    /// </summary>
    public abstract class DomainResolver
    {
    }
}
