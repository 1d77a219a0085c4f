using System;
using System.Threading.Tasks;
using MeshInterface;
using MeshServersCommon.code.DB.Repositories;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Represents a helper for AMT operations on Endpoint.
    /// </summary>
    public class AmtHelper : IAmtHelper
    {
        /// <summary>
        /// The Intel AMT ports: 16992 without TLS, 16993 with TLS.
        /// </summary>
        public const int Amt16992Port = 16992;
        public const int Amt16993Port = 16993;

        private readonly IUserManagerWrapper _userManagerWrapper;
        private readonly IEndpointRepository _endpointRepository;

        /// <summary>
        /// Endpoint group policy information.
        /// </summary>
        public PolicyInfoBlock EndpointGroupPolicyInfoBlock { get; private set; }

        /// <summary>
        /// Endpoint policy information.
        /// </summary>
        public NodeInfoBlock EndpointInfoBlock { get; private set; }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="userManagerWrapper">The user manager.</param>
        /// <param name="endpointRepository">The endpoint repository.</param>

        public AmtHelper(IUserManagerWrapper userManagerWrapper,
           IEndpointRepository endpointRepository)
        {
            _userManagerWrapper = userManagerWrapper;
            _endpointRepository = endpointRepository;
        }

        /// <summary>
        /// Logs error message for the specified user.
        /// </summary>
        /// <param name="userId">Id of a user.</param>
        /// <param name="message">Error message.</param>
        public void LogError(Guid userId, string message)
        {
            WebApiLogger.GetNLogger(userId).Error(message);
        }

        /// <summary>
        /// Logs warning message for the specified user.
        /// </summary>
        /// <param name="userId">Id of a user.</param>
        /// <param name="message">Warning message.</param>
        public void LogWarning(Guid userId, string message)
        {
            WebApiLogger.GetNLogger(userId).Warn(message);
        }

        /// <summary>
        /// Logs informational message for the specified user.
        /// </summary>
        /// <param name="userId">Id of a user.</param>
        /// <param name="message">Message to log.</param>
        public void LogInfo(Guid userId, string message)
        {
            WebApiLogger.GetNLogger(userId).Info(message);
        }

        /// <summary>
        /// Logs debug message for the specified user.
        /// </summary>
        /// <param name="userId">Id of a user.</param>
        /// <param name="message">Message to log.</param>
        public void LogDebug(Guid userId, string message)
        {
            WebApiLogger.GetNLogger(userId).Debug(message);
        }

        /// <summary>
        /// Checks that the user has access and can execute AMT operations for the endpoint.
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="endpointId">Endpoint ID.</param>
        /// <param name="targetAccessRightsValue">The target value represents the collection of access rights.</param>
        /// <param name="targetPolicyToCheck">The target policy information from the endpoint group.</param>
        /// <returns>The operation result of the endpoint.</returns>
        public async Task<EndpointOpStatus> CheckUserAndEndpointAsync(Guid userId, string endpointId, int targetAccessRightsValue, PolicyInfoBlock.WebServicePermissionFlags? targetPolicyToCheck = null)
        {
            var emaUtils = new EmaUtils();
            byte[] endpointIdBytes;
            try
            {
                // HexToByteArray may throw or return null, and both are reported as
                // InvalidEndpointId.
                endpointIdBytes = emaUtils.HexToByteArray(endpointId);
            }
            catch (Exception ex)
            {
                LogError(userId, $"Endpoint ID {endpointId} is not valid. {ex}");
                return EndpointOpStatus.InvalidEndpointId;
            }

            if (endpointIdBytes == null)
            {
                LogError(userId, $"Endpoint ID {endpointId} is not valid.");
                return EndpointOpStatus.InvalidEndpointId;
            }

            if (await _endpointRepository.IsEndpointExistingAsync(endpointIdBytes).ConfigureAwait(false) == false)
            {
                LogError(userId, $"Endpoint record with ID {endpointId} not found.");
                return EndpointOpStatus.NotFound;
            }

            // Any one right in targetAccessRightsValue is enough, so the user need not hold all of
            // them.
            if (AccessRights.HasAnyAccess(targetAccessRightsValue.ToObject(), _userManagerWrapper.GetRightsByUserIdNodeId(userId, endpointIdBytes)) == false)
            {
                LogError(userId, $"Caller {userId} does not have access to execute operation for endpoint with ID: {endpointId}.");
                return EndpointOpStatus.UserWithoutAccess;
            }

            if (_endpointRepository.GetEndpointInformation(endpointIdBytes, out var policyInfo, out var nodeInfo) == false || nodeInfo == null || policyInfo == null)
            {
                LogError(userId, $"Caller {userId} cannot find the info for endpoint {endpointId}.");
                return EndpointOpStatus.NotFound;
            }
            // These are set before the policy check, so they hold this endpoint's blocks even when
            // ServiceNotAllowed is returned. Earlier failures leave the values from a previous
            // call on this instance.
            EndpointGroupPolicyInfoBlock = policyInfo;
            EndpointInfoBlock = nodeInfo;
            if (targetPolicyToCheck.HasValue && policyInfo.IsWebServiceAllowed(targetPolicyToCheck.Value) == false)
            {
                LogError(userId, $"Current policy information doesn't match the target policy information for the endpoint with ID: {endpointId}.");
                return EndpointOpStatus.ServiceNotAllowed;
            }

            return await CheckEndpointAmtAsync(userId, endpointId, endpointIdBytes, nodeInfo).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks that the endpoint is AMT enabled and able to execute AMT operations.
        /// </summary>
        /// <param name="userId">User ID.</param>
        /// <param name="endpointId">Endpoint ID.</param>
        /// <param name="endpointIdBytes">Endpoint GUID.</param>
        /// <param name="nodeInfo">The endpoint device info.</param>
        /// <returns>The operation result of the endpoint.</returns>
        private async Task<EndpointOpStatus> CheckEndpointAmtAsync(Guid userId, string endpointId, byte[] endpointIdBytes, NodeInfoBlock nodeInfo)
        {
            if (nodeInfo.MeInfo == null)
            {
                LogError(userId, $"The endpoint with ID: {endpointId} does not have AMT.");
                return EndpointOpStatus.AmtNotPresent;
            }

            if (nodeInfo.MeInfo.IsAmtEnabled() == false)
            {
                LogError(userId, $"AMT in Endpoint {endpointId} is globally disabled and cannot be provisioned.");
                return EndpointOpStatus.FwNotReady;
            }

            var provisioningState = nodeInfo.MeInfo.ProvisioningState;
            // Only a provisioned (Post) endpoint passes.
            if (provisioningState < IntelAmtProvisioningState.Post)
            {
                LogError(userId, $"The endpoint with ID: {endpointId} is not provisioned.");
                return EndpointOpStatus.BadProvisioningState;
            }

            if (await _endpointRepository.IsAmtReachableAsync(endpointIdBytes).ConfigureAwait(false) == false)
            {
                LogError(userId, $"The endpoint with ID: {endpointId} is not reachable.");
                return EndpointOpStatus.NotRoutable;
            }
            return EndpointOpStatus.Success;
        }
    }
}
