/*
 * Applies a whole list of Proxy configuration items in one call that returns no status.
 */
using System.Collections.Generic;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshManageabilityServer.code.AmtSetup
{
    public interface IProxyManager
    {
        void SetupProxies(List<Proxy> proxies);
    }
}
