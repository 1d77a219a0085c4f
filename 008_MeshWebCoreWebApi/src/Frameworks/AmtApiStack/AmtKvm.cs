using System;
using Intel.Manageability.WSManagement;
using Intel.Manageability.Cim.Typed;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.Wrappers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Provides all capabilities of the AmtKvm component.
    /// </summary>
    public class AmtKvm : IAmtKvm
    {
        /// <summary>
        /// Shared by both retry loops, so each operation is attempted at most three times.
        /// </summary>
        private const int NumOfRetries = 3;

        private readonly IAmtHelper _amtHelper;
        private readonly IAmtKvmWsManWrapper _amtKvmWsManWrapper;

        /// <summary>
        /// GetKvmRedirectionSettingDataObject fills this and SetDefaultScreen sends it back, so the
        /// get must run first on the same instance. A null read stores null here, while a thrown
        /// read leaves the previous value.
        /// </summary>
        IPS_KVMRedirectionSettingData _kvmRedirectionSettingData;

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="amtKvmWsManWrapper">AMT KVM WsMan Wrapper.</param>
        /// <param name="amtHelper">AMT Helper.</param>
        public AmtKvm(IAmtKvmWsManWrapper amtKvmWsManWrapper, IAmtHelper amtHelper)
        {
            _amtKvmWsManWrapper = amtKvmWsManWrapper;
            _amtHelper = amtHelper;
        }

        /// <summary>
        /// Gets the AMT KVM redirection settings.
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="endpointId">Endpoint ID.</param>
        /// <param name="wsManClient">WsMan Client for service call.</param>
        /// <returns>Returns true if operation succeeds, false otherwise.</returns>
        public bool GetKvmRedirectionSettingDataObject(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            int i = 0;

            bool endpointQuerySucceeded;

            do
            {
                endpointQuerySucceeded = GetKvmRedirectionSettingDataObjectEx(userId, endpointId, wsManClient);
                i++;
            } while (endpointQuerySucceeded == false && i < NumOfRetries);

            return endpointQuerySucceeded;
        }

        /// <summary>
        /// Sets the default screen selection.
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="endpointId">Endpoint ID.</param>
        /// <param name="selection">KVM screen selection options.</param>
        /// <returns>Returns true if operation succeeds, false otherwise.</returns>
        public bool SetDefaultScreen(Guid userId, string endpointId, AmtKvmScreenSelection selection)
        {
            int i = 0;

            bool endpointOperationSucceeded;

            do
            {
                endpointOperationSucceeded = SetDefaultScreenEx(userId, endpointId, selection);
                i++;
            } while (endpointOperationSucceeded == false && i < NumOfRetries);

            return endpointOperationSucceeded;
        }

        /// <summary>
        /// Gets the AMT KVM redirection settings.
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="endpointId">Endpoint ID.</param>
        /// <param name="wsManClient">WsMan Client for service call.</param>
        /// <returns>Returns true if operation succeeds, false otherwise.</returns>
        private bool GetKvmRedirectionSettingDataObjectEx(Guid userId, string endpointId, IWSManClient wsManClient)
        {
            // Each failed attempt is logged, whether null or thrown, so three failing attempts
            // write three errors.
            try
            {
                _kvmRedirectionSettingData = _amtKvmWsManWrapper.GetKvmRedirectionSettingDataObject(wsManClient);

                if (_kvmRedirectionSettingData == null)
                {
                    _amtHelper.LogError(userId, $"{nameof(GetKvmRedirectionSettingDataObjectEx)} failed for endpoint {endpointId} due to null {nameof(IPS_KVMRedirectionSettingData)} object.");

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(GetKvmRedirectionSettingDataObjectEx)} failed for endpoint {endpointId} with exception {ex}.");

                return false;
            }
        }

        /// <summary>
        /// Updating the default screen selection.
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="endpointId">Endpoint ID.</param>
        /// <param name="selection">KVM screen selection options.</param>
        /// <returns>Returns true if operation succeeds, false otherwise.</returns>
        private bool SetDefaultScreenEx(Guid userId, string endpointId, AmtKvmScreenSelection selection)
        {
            try
            {
                // Only an exception counts as failure here.
                _amtKvmWsManWrapper.SetDefaultScreen(_kvmRedirectionSettingData, selection);

                return true;
            }
            catch (Exception ex)
            {
                _amtHelper.LogError(userId, $"{nameof(SetDefaultScreen)} failed for endpoint {endpointId} with exception {ex}.");

                return false;
            }
        }
    }
}
