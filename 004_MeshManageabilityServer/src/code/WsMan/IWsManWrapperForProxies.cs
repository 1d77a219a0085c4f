using static ManageabilityStack.CIRAProxiesManager;

namespace MeshManageabilityServer.code.WsMan
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Intel.Manageability.Cim.Typed;

    /// <summary>
    /// Interface for IWsManWrapper covering http proxies
    /// </summary>
    public interface IWsManWrapperForProxies
    {
        /// <summary>
        /// Get last error of the wrapper
        /// </summary>
        /// <returns>string with the last error</returns>
        string GetLastError();

        /// <summary>
        /// Adds a proxy list to the device
        /// </summary>
        /// <param name="proxies">List of proxies to add</param>
        /// <returns>HTTPProxyErrorCodes based on the operation result</returns>
        HTTPProxyErrorCodes AddProxyList(List<MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.Proxy> proxies);

        /// <summary>
        /// Removes a proxy list from the device
        /// Warning: does not recreate CIM Object, so needs to be followed by a GetProxiesInFw to have updated list
        /// </summary>
        /// <param name="proxies">List of proxies to be removed. Appears in GetProxiesInFw</param>
        /// <returns>HTTPProxyErrorCodes based on the operation result</returns>
        HTTPProxyErrorCodes RemoveProxyList(Collection<IPS_HTTPProxyAccessPoint> proxies);

        /// <summary>
        /// Gets the firmware stored proxies
        /// </summary>
        /// <param name="recoveredProxies">list of proxies stored</param>
        /// <returns>HTTPProxyErrorCodes based on the operation result</returns>
        HTTPProxyErrorCodes GetProxiesInFw(out Collection<IPS_HTTPProxyAccessPoint> recoveredProxies);
    }
}
