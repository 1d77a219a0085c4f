using System;
using System.Collections.Generic;
using Intel.Manageability.WSManagement;
using MeshInterface;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Provides all capabilities of the WsMan client browser component.
    /// </summary>
    public class WsManBrowser : IWsManBrowser
    {
        private readonly IWsManBrowserWrapper _wsManBrowserWrapper;
        private readonly IAmtHelper _amtHelper;

        private const int NumOfRetries = 3;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="wsManBrowserWrapper">WsMan browser Wrapper.</param>
        /// <param name="amtHelper">AMT Helper.</param>
        public WsManBrowser(IWsManBrowserWrapper wsManBrowserWrapper, IAmtHelper amtHelper)
        {
            _wsManBrowserWrapper = wsManBrowserWrapper;
            _amtHelper = amtHelper;
        }

        /// <summary>
        /// Gets WsMan class data for specified AMT endpoint.
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="wsManClass">WsMan provider class.</param>
        /// <param name="wsManClient">WsMan Client for service call.</param>
        /// <returns>Returns WsMan class data for specified AMT endpoint.</returns>
        public List<List<KeyValuePair<string, string>>> GetWsManClassData(Guid userId, WsManClass wsManClass, IWSManClient wsManClient)
        {
            int i = 0;

            List<List<KeyValuePair<string, string>>> wsManClassData = null;

            do
            {
                try
                {
                    wsManClassData = _wsManBrowserWrapper.GetWsManClassData(wsManClass.ToString(), wsManClient);
                }
                catch (Exception dataException)
                {
                    _amtHelper.LogError(userId, $"{nameof(GetWsManClassData)} failed for className {wsManClass} with exception {dataException}.");

                    // The inner exception reaches the caller only on the last attempt, and only
                    // when it is a WSManException. Other failures end in null.
                    if (i == NumOfRetries - 1 && dataException.InnerException is WSManException)
                    {
                        throw dataException.InnerException;
                    }
                }

                if (wsManClassData != null)
                {
                    break;
                }

                i++;
            } while (i < NumOfRetries);

            return wsManClassData;
        }
    }
}
