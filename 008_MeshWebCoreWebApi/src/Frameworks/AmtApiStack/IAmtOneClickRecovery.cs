using System;
using Intel.Manageability.WSManagement;
using ManageabilityStack.AmtRemoteControl;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack
{
    /// <summary>
    /// Interface describing various services related to AMT One click recovery
    /// </summary>
    public interface IAmtOneClickRecovery
    {
        /// <summary>
        /// Configures the AMT endpoint for either Re or Pba boot.
        /// Check AmtCommons.OneClickRecoveryType enum
        /// </summary>
        /// <param name="callerInfo">caller data</param>
        /// <param name="endpointId">string containing ID identifying entity in context of the request</param>
        /// <param name="instanceId">Boot Setting Instance Id for Re or Pba </param>
        /// <param name="wsManClient">wsManclient instance</param>
        /// <returns>true if successful and false otherwise</returns>
        bool ConfigurePlatformForReOrPbaBoot(CallerUserInfo callerInfo, string endpointId, string instanceId, IWSManClient wsManClient);

        /// <summary>
        /// helper function for calling the AMT level functions that are part of the PowerCycle and PowerOn functionlity of power action interface
        /// </summary>
        /// <param name="userName">string containing name of the user in context of the request</param>
        /// <param name="userId">unique Guid identifying user making the request</param>
        /// <param name="endpointId">string containing ID identifying entity in context of the request</param>
        /// <param name="ocrUrl">Url containing media file for one click recovery</param>
        /// <param name="enforceSecureBoot">caller supplied value of secure boot parameter</param>
        /// <param name="wsManClient">intel manageability wsman client instance</param>
        /// <returns>one of the result codes.Zero if no error is encountered.</returns>
        AmtPowerStatesResultCode StartOcrHttpsRequest(string userName, Guid userId, string endpointId, string ocrUrl, bool enforceSecureBoot, IWSManClient wsManClient);
    }
}
