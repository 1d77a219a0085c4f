/*
 * Reads the boot and console capabilities of an Intel AMT device over WS-Management and turns
 * transient failures into retries. Each public method calls a private Ex method up to three times
 * and stops at the first result that is not the failure marker. That marker is null for boot
 * capabilities and boot source lists, -1 for the web UI state, and a false success flag for KVM
 * encoding options. The Ex methods catch every exception, log it against the user and endpoint,
 * and return the marker, so callers get a value rather than an exception. Boot capabilities are
 * assembled from three wrapper queries and two mapper classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Manageability.Cim.Typed;
using Intel.Manageability.WSManagement;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Mappers;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    public class AmtPlatformCapabilities : IAmtPlatformCapabilities
    {
        private readonly IAmtPlatformCapabilitiesWsManWrapper _amtPlatformCapabilitiesWsManWrapper;
        private readonly IAmtHelper _amtHelper;
        /// <summary>
        /// These hold the mapper most recently created by the matching Create method; each call
        /// replaces it with a new instance.
        /// </summary>
        private AmtPlatformEraseCapabilityMapper _amtPlatformErase;
        private AmtOneClickRecoveryCapabilityMapper _amtOneClickRecovery;
        /// <summary>
        /// Three attempts at most per public call: retryCount takes the values 0, 1 and 2 before
        /// the loop test fails.
        /// </summary>
        private const int NumOfRetries = 3;

        public AmtPlatformCapabilities(IAmtPlatformCapabilitiesWsManWrapper amtPlatformCapabilitiesWsManWrapper, IAmtHelper amtHelper)
        {
            _amtPlatformCapabilitiesWsManWrapper = amtPlatformCapabilitiesWsManWrapper;
            _amtHelper = amtHelper;
        }

        /// <summary>
        /// Returns null when every attempt fails, so callers must handle a null result.
        /// </summary>
        public EndpointAmtBootCapabilities GetPlatformCapabilities(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            var retryCount = 0;
            EndpointAmtBootCapabilities result;

            do
            {
                result = GetPlatformCapabilitiesEx(userId, endpointId, wsManClient);

                if (result != null)
                {
                    break;
                }
            } while (++retryCount < NumOfRetries);

            return result;
        }

        /// <summary>
        /// -1 doubles as the failure marker, so a device value of -1 would also be retried and
        /// finally returned as -1.
        /// </summary>
        public int GetWebUiState(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            var retryCount = 0;
            int result;

            do
            {
                result = GetWebuiStatusEx(userId, endpointId, wsManClient);

                if (result != -1)
                {
                    break;
                }
            } while (++retryCount < NumOfRetries);

            return result;
        }

        /// <summary>
        /// After three failed attempts the tuple is (false, false, false); the two option flags
        /// carry meaning only when success is true.
        /// </summary>
        public (bool success, bool modernEncodingOptions, bool legacyModePreferred) GetKvmModernEncodingOptions(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            var retryCount = 0;
            bool success, modernEncodingOptions, legacyModePreferred;

            do
            {
                (success, modernEncodingOptions, legacyModePreferred) = GetKvmModernEncodingOptionsEx(userId, endpointId, wsManClient);
                if (success)
                {
                    break;
                }
            } while (++retryCount < NumOfRetries);

            return (success, modernEncodingOptions, legacyModePreferred);
        }

        private int GetWebuiStatusEx(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                return _amtPlatformCapabilitiesWsManWrapper.GetWebuiStatus(wsManClient);
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(IAmtPlatformCapabilitiesWsManWrapper.GetWebuiStatus)} failed for endpoint {endpointId} with exception {ex}.");
                return -1;
            }
        }

        /// <summary>
        /// Any exception from the three queries or the mappers discards the partial result and
        /// returns null, so the whole set is fetched again on the next attempt.
        /// </summary>
        private EndpointAmtBootCapabilities GetPlatformCapabilitiesEx(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                var bootCapabilities = _amtPlatformCapabilitiesWsManWrapper.GetAmtBootCapabilities(wsManClient);
                var bootService = _amtPlatformCapabilitiesWsManWrapper.GetCimBootService(wsManClient);
                var bootSourceSetting = _amtPlatformCapabilitiesWsManWrapper.EnumerateBootSourceSettings(wsManClient);

                var endpointBootCapabilities = new EndpointAmtBootCapabilities
                {
                    AmtBootCapabilities = new AmtBootCapabilities
                    {
                        SecureErase = bootCapabilities.SecureErase,
                        PlatformErase = CreatePlatformEraseCapabilityObject(bootCapabilities),
                        OneClickRecovery = CreateOneClickRecoveryCapabilityObject(bootCapabilities, bootService, bootSourceSetting),
                    },
                };
                return endpointBootCapabilities;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(GetPlatformCapabilities)} failed for endpoint {endpointId} with exception {ex}.");
                return null;
            }
        }

        private PlatformErase CreatePlatformEraseCapabilityObject(AMT_BootCapabilities bootCapabilities)
        {
            _amtPlatformErase = new AmtPlatformEraseCapabilityMapper();
            return _amtPlatformErase.CreatePlatformEraseCapabilityObject(bootCapabilities);
        }

        private OneClickRecovery CreateOneClickRecoveryCapabilityObject(AMT_BootCapabilities bootCapabilities, CIM_BootService bootService, IEnumerable<CIM_BootSourceSetting> bootSourceSetting)
        {
            _amtOneClickRecovery = new AmtOneClickRecoveryCapabilityMapper();
            return _amtOneClickRecovery.CreateOneClickRecoveryCapabilityObject(bootCapabilities, bootService, bootSourceSetting);
        }

        /// <summary>
        /// Unlike GetPlatformCapabilities, running out of retries yields an empty list rather than
        /// null; otherwise ToList copies the sequence into a new list for the caller.
        /// </summary>
        public List<CIM_BootSourceSetting> GetOcrBootSourceSettings(string userName, Guid userId, string endpointId, IWSManClient wsManClient)
        {
            var retryCount = 0;
            IEnumerable<CIM_BootSourceSetting> result;
            do
            {
                result = GetOcrBootOptionsEx(userId, endpointId, wsManClient);
                if (result != null)
                {
                    break;
                }
            } while (++retryCount < NumOfRetries);
            if (result == null)
            {
                return new List<CIM_BootSourceSetting>();
            }

            return result.ToList();
        }

        private IEnumerable<CIM_BootSourceSetting> GetOcrBootOptionsEx(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                return _amtPlatformCapabilitiesWsManWrapper.EnumerateBootSourceSettings(wsManClient);
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(IAmtPlatformCapabilitiesWsManWrapper.EnumerateBootSourceSettings)} failed for endpoint {endpointId} with exception {ex}.");
                return null;
            }
        }

        /// <summary>
        /// Pairs the wrapper's two flags with success true; on exception it logs and returns all
        /// three values as false.
        /// </summary>
        private (bool success, bool modernEncodingOptions, bool legacyModePreferred) GetKvmModernEncodingOptionsEx(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            try
            {
                var (modernEncodingOptions, legacyModePreferred) = _amtPlatformCapabilitiesWsManWrapper.GetKvmModernEncodingOptions(wsManClient);
                return (success: true, modernEncodingOptions, legacyModePreferred);
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(GetOcrBootOptionsEx)} failed for endpoint {endpointId} with exception {ex}.");
                return (success: false, modernEncodingOptions: false, legacyModePreferred: false);
            }
        }
    }
}
