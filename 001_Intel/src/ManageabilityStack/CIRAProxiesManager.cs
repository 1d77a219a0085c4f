/*
 * Synchronises a list of CIRA HTTP proxies into firmware through IPS_HTTPProxyService and
 * IPS_HTTPProxyAccessPoint over one WS-Management client. AddProxiesList drives the flow: it
 * removes duplicates from the input and enumerates the stored proxies. It then deletes the stored
 * ones whose AccessInfo matches an incoming one and enumerates again. Next it trims the store by
 * priority so that stored plus incoming fit in 15, and finally adds each proxy. Every helper
 * returns an HTTPProxyErrorCodes value and writes status text to LastError. A WS-Man fault whose
 * subcode ends in DestinationUnreachable becomes UNSUPPORTED, and any other fault becomes
 * INTERNAL_ERROR.
 */
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ManageabilityStack
{
    public class CIRAProxiesManager
    {
        private IWSManClient WsmanClient;
        /// <summary>
        /// Holds the text of the most recent outcome; each operation overwrites it, so it describes
        /// only the last call.
        /// </summary>
        private string LastError;

        public string GetLastError()
        {
            return LastError;
        }

        public CIRAProxiesManager(IWSManClient WsmanClient)
        {
            this.WsmanClient = WsmanClient;
            LastError = "Not set";
        }

        public HTTPProxyErrorCodes AddProxiesList(List<Proxy> CIRAProxies)
        {
            HTTPProxyErrorCodes code;
            // Mutates the caller's list in place, so the caller also sees the deduplicated list
            // afterwards.
            removeDuplicated(CIRAProxies);
            code = GetProxiesInFw(out Collection<IPS_HTTPProxyAccessPoint> proxiesInFw);
            if(code != HTTPProxyErrorCodes.SUCCESS)
            {
                return code;
            }
                
            if (proxiesInFw.Count > 0)
            {
                // Stored entries whose AccessInfo matches an incoming one are deleted here and
                // then added again from the input below, so their settings come from the input.
                Collection<IPS_HTTPProxyAccessPoint> proxiesToDelete = getCommons(CIRAProxies, proxiesInFw);
                code = DeleteProxiesCollection(proxiesToDelete);
                if (code != HTTPProxyErrorCodes.SUCCESS)
                {
                    return code;
                }
                    

                // The store is read again because the deletions changed it, and the earlier
                // collection would still hold the removed entries.
                code = GetProxiesInFw(out proxiesInFw);
                if (code != HTTPProxyErrorCodes.SUCCESS)
                {
                    return code;
                }
                    

                // Example: 10 incoming and 8 still stored gives 18, so 3 stored proxies are
                // deleted to reach 15.
                int numOfProxies = CIRAProxies.Count + proxiesInFw.Count;

                if (numOfProxies > 15)
                {
                    code = RemoveNProxiesByPriority(numOfProxies - 15, proxiesInFw);
                    if (code != HTTPProxyErrorCodes.SUCCESS)
                        return code;
                }
            }
            
            // Adds stop at the first failure, and deletions already made are not undone, so a
            // failed call can leave fewer proxies than before.
            foreach (Proxy proxy in CIRAProxies)
            {
                code = AddCIRAProxy(proxy.AccessInfo, proxy.InfoFormat, proxy.Port, proxy.DNSSuffix);
                if (code != HTTPProxyErrorCodes.SUCCESS)
                    return code;
            }

            LastError = "All proxies added correctly";
            return HTTPProxyErrorCodes.SUCCESS;
        }

        /// <summary>
        /// Sorts by ascending Priority and deletes from the front, so the lowest Priority values go
        /// first. A count larger than the collection is clamped to its size, and zero or a negative
        /// count deletes nothing.
        /// </summary>
        public HTTPProxyErrorCodes RemoveNProxiesByPriority(int numOfProxiesToDelete, Collection<IPS_HTTPProxyAccessPoint> proxiesInFw)
        {
            HTTPProxyErrorCodes code;
            var proxiesToDelete = proxiesInFw.OrderBy(o => o.Priority).ToList();

            if (numOfProxiesToDelete > proxiesToDelete.Count)
                numOfProxiesToDelete = proxiesToDelete.Count;

            for (int i = 0; i < numOfProxiesToDelete; i++)
            {
                code = DeleteProxy(proxiesToDelete[i]);
                if (code != HTTPProxyErrorCodes.SUCCESS)
                    return code;
            }
            LastError = numOfProxiesToDelete.ToString() + "proxies deleted correctly";
            return HTTPProxyErrorCodes.SUCCESS;
        }

        /// <summary>
        /// Keeps the first occurrence of each AccessInfo, compared with case-sensitive string
        /// equality. j advances only when nothing was removed, because RemoveAt shifts the next
        /// item into slot j. Example: A, B, A, C, B becomes A, B, C.
        /// </summary>
        private void removeDuplicated(List<Proxy> proxies)
        {
            for (int i = 0; i <proxies.Count; i++)
            {
                for (int j = i + 1; j < proxies.Count;)
                {
                    if (proxies[i].AccessInfo.Equals(proxies[j].AccessInfo))
                    {
                        proxies.RemoveAt(j);
                    }
                    else
                    {
                        j++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored entries whose AccessInfo equals some incoming one. Because the input
        /// was deduplicated first, each stored entry appears at most once.
        /// </summary>
        private Collection<IPS_HTTPProxyAccessPoint> getCommons(List<Proxy> proxiesToAdd, Collection<IPS_HTTPProxyAccessPoint> proxiesInFw)
        {
            Collection <IPS_HTTPProxyAccessPoint> commonProxies = new Collection<IPS_HTTPProxyAccessPoint>();
            for (int i = 0; i < proxiesToAdd.Count; i++)
            {
                for (int j = 0; j < proxiesInFw.Count; j++)
                {
                    if (proxiesToAdd[i].AccessInfo.Equals(proxiesInFw[j].AccessInfo))
                    {
                        commonProxies.Add(proxiesInFw[j]);
                    }
                }
            }
            return commonProxies;
        }

        /// <summary>
        /// A non-zero return from AddProxyAccessPoint maps to INTERNAL_ERROR. Exceptions other than
        /// WSManException are not caught and propagate to the caller.
        /// </summary>
        public HTTPProxyErrorCodes AddCIRAProxy(string AccessInfo, ushort InfoFormat, ushort Port, string NetworkDnsSuffix)
        {
            IPS_HTTPProxyService proxyService = new IPS_HTTPProxyService(WsmanClient);

            try
            {
                if (proxyService.AddProxyAccessPoint(AccessInfo, InfoFormat, Port, NetworkDnsSuffix) != 0)
                {
                    LastError = "Internal Error";
                    return HTTPProxyErrorCodes.INTERNAL_ERROR;
                }
            }
            catch (WSManException e)
            {
                // The fault subcode is matched by suffix, so any prefix before
                // DestinationUnreachable is ignored; the same test is used in the delete and
                // enumerate helpers.
                if ((e.WSManFault.Code.Subcode.Value).EndsWith("DestinationUnreachable"))
                {
                    LastError = "IPS_HTTPProxyService class not supported in Firmware";
                    return HTTPProxyErrorCodes.UNSUPPORTED;
                }
                LastError = "WSMAN Faul Code: " + e.WSManFault.Code.Subcode.Value;
                return HTTPProxyErrorCodes.INTERNAL_ERROR;
            }
            LastError = "Proxy added correctly";
            return HTTPProxyErrorCodes.SUCCESS;
        }

        public HTTPProxyErrorCodes DeleteProxiesCollection(Collection<IPS_HTTPProxyAccessPoint> proxiesToDelete)
        {
            HTTPProxyErrorCodes code;
            foreach (IPS_HTTPProxyAccessPoint proxy in proxiesToDelete)
            {
                code = DeleteProxy(proxy);
                if (code != HTTPProxyErrorCodes.SUCCESS)
                    return code;
            }
            LastError = "Collection of proxies deleted correctly";
            return HTTPProxyErrorCodes.SUCCESS;
        }

        public HTTPProxyErrorCodes DeleteProxy(IPS_HTTPProxyAccessPoint HTTPProxyAccessPoint)
        {
            // Deletes through the instance's Reference, so the object must come from an
            // enumeration that filled it.
            try { CimBase.Delete(WsmanClient, HTTPProxyAccessPoint.Reference); }
            catch (WSManException e)
            {
                if ((e.WSManFault.Code.Subcode.Value).EndsWith("DestinationUnreachable"))
                {
                    LastError = "IPS_HTTPProxyAccessPoint class not supported in Firmware";
                    return HTTPProxyErrorCodes.UNSUPPORTED;
                }
                LastError = "WSMAN Faul Code: " + e.WSManFault.Code.Subcode.Value;
                return HTTPProxyErrorCodes.INTERNAL_ERROR;
            }
            LastError = "Proxy deleted correctly";
            return HTTPProxyErrorCodes.SUCCESS;
        }

        public HTTPProxyErrorCodes GetProxiesInFw(out Collection<IPS_HTTPProxyAccessPoint> recoveredProxies)
        {
            // Set to null first, so the out parameter is null on any returned failure; callers
            // must check the code before using the collection.
            recoveredProxies = null;
            try { recoveredProxies = IPS_HTTPProxyAccessPoint.Enumerate(WsmanClient); }
            catch (WSManException e)
            {
                if ((e.WSManFault.Code.Subcode.Value).EndsWith("DestinationUnreachable"))
                {
                    LastError = "IPS_HTTPProxyAccessPoint class not supported in Firmware";
                    return HTTPProxyErrorCodes.UNSUPPORTED;
                }
                LastError = "WSMAN Faul Code: " + e.WSManFault.Code.Subcode.Value;
                return HTTPProxyErrorCodes.INTERNAL_ERROR;
            }
            LastError = "Proxies gotten correctly";
            return HTTPProxyErrorCodes.SUCCESS;
        }
        public enum HTTPProxyErrorCodes
        {
            SUCCESS = 0,
            INTERNAL_ERROR = 1,
            UNSUPPORTED = 10000
        }
    }
}
