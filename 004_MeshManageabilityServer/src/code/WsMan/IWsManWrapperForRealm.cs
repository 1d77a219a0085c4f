using ManageabilityStack;

namespace MeshManageabilityServer.code.WsMan
{
    /// <summary>
    /// Wrapper for the AMT digest realm using WS-Man protocol.
    /// </summary>
    public interface IWsManWrapperForRealm
    {
        /// <summary>
        /// Gets the realm for the amt digest authentications
        /// </summary>
        string GetDigestRealm();
    }
}
