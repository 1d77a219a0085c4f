namespace MeshManageabilityServer
{
    /// <summary>
    /// Intel AMT takes the connection-specific domain name of its on-board network connection.
    /// </summary>
    public class OnBoardLanDomainResolver : DomainResolver
    {
    }
}
