/*
 * Reads an endpoint's hardware inventory through the WS-Man wrapper and returns it as one
 * EndpointAmtHardwareInfo covering platform, baseboard, BIOS, processor, memory modules and
 * storage media. GetEndpointHwInfo runs a retry loop around GetEndpointHwInfoEx, which makes all
 * six reads inside one try block. If any read fails, the partial result is dropped, the error is
 * logged through the helper and null comes back. A null result starts another attempt, and after
 * the last failed attempt the caller gets null.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;
using System;
using Intel.Manageability.WSManagement;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public class AmtHwInfo : IAmtHwInfo
    {
        /// <summary>
        /// This is the attempt limit. With do-while and pre-increment the body runs at most three
        /// times: retryNum 0, 1 and 2 each run, then 3 &lt; 3 is false.
        /// </summary>
        private const int NumOfRetries = 3;
        private readonly IAmtHwInfoWsManWrapper _amtHwInfoWsManWrapper;
        private readonly IAmtHelper _amtHelper;

        public AmtHwInfo(IAmtHwInfoWsManWrapper amtHwInfoWsManWrapper, IAmtHelper amtHelper)
        {
            _amtHwInfoWsManWrapper = amtHwInfoWsManWrapper;
            _amtHelper = amtHelper;
        }

        public EndpointAmtHardwareInfo GetEndpointHwInfo(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            int retryNum = 0;
            EndpointAmtHardwareInfo endpointAmtHwInfo;

            // We will retry for several attempts in case of error
            do
            {
                endpointAmtHwInfo = GetEndpointHwInfoEx(userId, endpointId, wsManClient);

                // If the read was success, break
                if (endpointAmtHwInfo != null)
                {
                    break;
                }
                // Otherwise, retry loop
            } while (++retryNum < NumOfRetries);

            // This is either the first non-null inventory or null when all three attempts failed.
            return endpointAmtHwInfo;
        }

        private EndpointAmtHardwareInfo GetEndpointHwInfoEx(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                // The six reads run in initializer order, and an exception from any one of them
                // falls straight to the catch, so nothing partial is ever returned.
                EndpointAmtHardwareInfo endpointAmtHwInfo = new EndpointAmtHardwareInfo
                {
                    AmtPlatformInfo = _amtHwInfoWsManWrapper.GetEndpointPlatformInfo(wsManClient),
                    AmtBaseBoardInfo = _amtHwInfoWsManWrapper.GetEndpointBaseBoardInfo(wsManClient),
                    AmtBiosInfo = _amtHwInfoWsManWrapper.GetEndpointBiosInfo(wsManClient),
                    AmtProcessorInfo = _amtHwInfoWsManWrapper.GetEndpointProcessorInfo(wsManClient),
                    AmtMemoryModuleInfo = _amtHwInfoWsManWrapper.GetEndpointMemoryModuleInfo(wsManClient),
                    AmtStorageMediaInfo = _amtHwInfoWsManWrapper.GetEndpointStorageMediaInfo(wsManClient),
                };

                return endpointAmtHwInfo;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"GetEndpointHwInfo failed for endpoint {endpointId} with exception {ex}.");
                // Null is the failure signal that the loop in GetEndpointHwInfo checks before
                // trying again.
                return null;
            }
        }
    }
}
