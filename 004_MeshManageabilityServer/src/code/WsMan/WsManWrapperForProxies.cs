/*
 * Passes CIRA HTTP proxy operations through to the CIRAProxiesManager of one AMT system. The
 * system and manager are checked on every call rather than in the constructor, so a wrapper built
 * around a null system fails with InvalidOperationException only when used. GetProxiesInFw yields
 * a collection of the same type that RemoveProxyList accepts, so the list currently in firmware
 * can be read and then deleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using ManageabilityStack;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshManageabilityServer.code.WsMan
{
    public class WsManWrapperForProxies : IWsManWrapperForProxies
    {
        private readonly AmtSystem _system;

        public WsManWrapperForProxies (AmtSystem system)
        {
            _system = system;
        }

        public string GetLastError()
        {
            if (_system == null || _system.CiraProxiesManager == null) throw new InvalidOperationException("WSMAN client not available");
            return _system.CiraProxiesManager.GetLastError();
        }

        /// <summary>
        /// Adding takes configuration-item Proxy objects, while removal works on the firmware
        /// access-point objects; the manager's error code is returned unchanged.
        /// </summary>
        public CIRAProxiesManager.HTTPProxyErrorCodes AddProxyList(List<Proxy> proxies)
        {
            if (_system == null || _system.CiraProxiesManager == null) throw new InvalidOperationException("WSMAN client not available");
            return _system.CiraProxiesManager.AddProxiesList(proxies);
        }

        public CIRAProxiesManager.HTTPProxyErrorCodes RemoveProxyList(Collection<IPS_HTTPProxyAccessPoint> proxies)
        {
            if (_system == null || _system.CiraProxiesManager == null) throw new InvalidOperationException("WSMAN client not available");
            return _system.CiraProxiesManager.DeleteProxiesCollection(proxies);
        }

        public CIRAProxiesManager.HTTPProxyErrorCodes GetProxiesInFw(out Collection<IPS_HTTPProxyAccessPoint> recoveredProxies)
        {
            if (_system == null || _system.CiraProxiesManager == null) throw new InvalidOperationException("WSMAN client not available");
            return _system.CiraProxiesManager.GetProxiesInFw(out recoveredProxies);
        }
    }
}
