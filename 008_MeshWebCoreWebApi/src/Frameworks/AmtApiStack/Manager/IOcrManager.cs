using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using Intel.Manageability.Cim.Typed;
using MeshWebCore.WebApi.Helpers;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    /// <summary>
    /// Both ClearOcr and Start report a RemoteEraseStatus, so recovery boot and erase share one set
    /// of outcome codes. Start takes CallerUserInfo, while the other two take a user id and name.
    /// </summary>
    public interface IOcrManager
    {
        /// <summary>
        /// Gets a list of BootSourceSettings for an endpoint
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <param name="endpointId"></param>
        /// <returns></returns>
        Tuple<OneClickRecovery, List<CIM_BootSourceSetting>> GetBootSourceSettings(Guid userId, string userName, string endpointId);

        /// <summary>
        /// Clears a pending OCR if one is detected.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        /// <param name="endpointId"></param>
        /// <returns></returns>
        RemoteEraseStatus ClearOcr(Guid userId, string userName, string endpointId);

        /// <summary>
        /// Switches the enpoint's boot source to a URL for an ISO image then requests a power cycle.
        /// </summary>
        /// <param name="callerInfo"></param>
        /// <param name="endpointId"></param>
        /// <param name="isHttpsBoot"></param>
        /// <param name="bootOption"></param>
        /// <param name="randomOtp"></param>
        /// <param name="recoveryServerUrlWithOtp"></param>
        /// <param name="enforceSecureBoot"></param>
        /// <returns></returns>
        RemoteEraseStatus Start(CallerUserInfo callerInfo, string endpointId, bool isHttpsBoot, string bootOption, string randomOtp, string recoveryServerUrlWithOtp, bool enforceSecureBoot);
    }
}
