namespace MeshManageabilityServer
{
    /// <summary>
    /// Intel AMT shares the domain name of the host operating system.
    /// </summary>
    public class SharedWithOSDomainResolver : DomainResolver
    {
    }
}
