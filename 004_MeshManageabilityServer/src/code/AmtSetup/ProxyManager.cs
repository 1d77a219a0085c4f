/*
 * Replaces the HTTP proxy list in an endpoint's Intel AMT firmware. It removes every proxy already
 * stored, adds the requested ones, and then reads the list back to log what the firmware now
 * holds. Each step reports failures through the central server's State events and does not throw,
 * and a failed step does not stop later steps. SetupProxies also catches any exception and logs it
 * as an error, so callers never see proxy failures directly.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using static ManageabilityStack.CIRAProxiesManager;
using MeshManageabilityServer.code.WsMan;
using MeshServersCommon;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using AmtCimInstance = Intel.Manageability.Cim.Typed.IPS_HTTPProxyAccessPoint;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class ProxyManager : IProxyManager
    {
        private readonly ICentralManageabilityServer _centralManageabilityServer;
        private readonly IWsManWrapperForProxies _wsManWrapperForProxies;
        private readonly int _slot;
        private readonly string _endpointString;

        /// <summary>
        /// commonData is required; a null proxy wrapper is replaced by one bound to
        /// commonData.MyAmtSystem.
        /// </summary>
        public ProxyManager(AmtSetupCommonData commonData, IWsManWrapperForProxies wsManWrapperForProxies = null)
        {
            if (commonData == null)
            {
                throw new ArgumentNullException("commonData");
            }
            _wsManWrapperForProxies = wsManWrapperForProxies ?? new WsManWrapperForProxies(commonData.MyAmtSystem);
            _centralManageabilityServer = commonData.CentralManageabilityServer;
            _slot = commonData.Slot;
            _endpointString = commonData.EndpointString;
        }

        #region Public

        public void SetupProxies(List<Proxy> proxies)
        {
            try
            {
                // Removal runs before the empty check, so passing null or an empty list clears the
                // firmware's proxies and adds none.
                RemoveExistingProxies();
                if (proxies == null || proxies.Count == 0)
                {
                    return;
                }
                _centralManageabilityServer.State(SoftwareManager.EventSeverity.Information, _slot, "Adding requested proxies : " + _endpointString + ".", null);
                AddProxies(proxies);
                LogProxies();
            }
            catch (Exception e)
            {
                // The exception text, which includes its message and stack trace, becomes the log
                // message, and no exception object is attached.
                _centralManageabilityServer.State(SoftwareManager.EventSeverity.Error, _slot, string.Format("{0} : {1}.", e, _endpointString), null);
            }
        }
        #endregion Public

        #region Private
        /// <summary>
        /// If the existing proxies cannot be read, removal is skipped. Either failure is logged
        /// with the wrapper's last error, and setup still goes on to add proxies.
        /// </summary>
        private void RemoveExistingProxies()
        {
            Collection<AmtCimInstance> existingProxies;
            var proxyErrorcode = _wsManWrapperForProxies.GetProxiesInFw(out existingProxies);
            if (proxyErrorcode == HTTPProxyErrorCodes.SUCCESS)
            {
                proxyErrorcode = _wsManWrapperForProxies.RemoveProxyList(existingProxies);
            }
            if (proxyErrorcode != HTTPProxyErrorCodes.SUCCESS)
            {
                _centralManageabilityServer.State(SoftwareManager.EventSeverity.Error, _slot, "Failed to remove existing proxies - " + _wsManWrapperForProxies.GetLastError() + " : " + _endpointString + ".", null);
            }
        }

        /// <summary>
        /// A failed add is only logged; LogProxies still runs afterwards and shows what the
        /// firmware ended up holding.
        /// </summary>
        private void AddProxies(List<Proxy> proxies)
        {
            if (_wsManWrapperForProxies.AddProxyList(proxies) != HTTPProxyErrorCodes.SUCCESS)
            {
                _centralManageabilityServer.State(SoftwareManager.EventSeverity.Error, _slot, "Failed to add proxies - " + _wsManWrapperForProxies.GetLastError() + " : " + _endpointString + ".", null);
            }
        }

        private void LogProxies()
        {
            // Log proxies in endpoint
            Collection<AmtCimInstance> proxies;
            var proxyErrorcode = _wsManWrapperForProxies.GetProxiesInFw(out proxies);
            if (proxyErrorcode == HTTPProxyErrorCodes.SUCCESS)
            {
                var logString = "Proxies in endpoint " + _endpointString + " firmware:";
                // Builds one message with each proxy on its own line after the header; with no
                // proxies, only the header is logged.
                logString = proxies.Aggregate(logString, (current, proxy) => current + string.Format("{0}AccessInfo: {1}, InfoFormat: {2}, Port: {3}, NetworkDnsSuffix: {4}", Environment.NewLine, proxy.AccessInfo, proxy.InfoFormat, proxy.Port, proxy.NetworkDnsSuffix));
                _centralManageabilityServer.State(SoftwareManager.EventSeverity.Information, _slot, logString, null);
            }
            else
            {
                _centralManageabilityServer.State(SoftwareManager.EventSeverity.Error, _slot, string.Format("No proxies recovered - {0} ({1}) : {2}.",
                    _wsManWrapperForProxies.GetLastError(), proxyErrorcode, _endpointString), null);
            }
        }
        #endregion Private
    }
}
