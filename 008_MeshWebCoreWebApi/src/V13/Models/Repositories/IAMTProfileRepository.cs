/*
 * Declares tenant-scoped storage for AMT profiles and WiFi setups, plus lookups of the endpoint
 * groups that use a profile. Nearly every call returns a generic OperationResult, so callers must
 * unwrap the data and the outcome from it.
 */
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAMTProfileRepository
    {
        /// <summary>
        /// profileId is optional and defaults to null, so a caller that leaves it out passes null
        /// for it.
        /// </summary>
        OperationResult AddUpdateAMTProfile(AMTProfile profile, Guid UserId, int? profileId = null);
        OperationResult DeleteAMTProfile(int profileId);
        OperationResult DeleteAMTProfileByIdAndTenantId(int profileId, Guid tenantId);
        OperationResult IsAMTProfileNameOk(Guid tenantId, string profileName);
        OperationResult IsAMTEditProfileNameOk(Guid tenantId, string profileName, string oldName);
        OperationResult GetAMTPRofiles(Guid tenantId);
        OperationResult GetAMTProfile(Guid tenantId, string profileName);
        OperationResult GetAMTProfileById(Guid tenantId, int amtProfileId);
        OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId);
        OperationResult DeleteWiFiSetup(int setupId);
        OperationResult GetWiFiSetups(Guid tenantId);
        OperationResult GetWiFiSetup(Guid tenantId, string name);
        OperationResult GetMeshesByProfileId(int profileId);
        /// <summary>
        /// Unlike its neighbours, this lookup returns a typed result and reports failure through
        /// the out errorMessage instead of an OperationResult.
        /// </summary>
        AmtProfileToEndpointGroupsAssignments GetMeshesByProfileIdAndTenantId(int profileId, Guid tenantId, Guid userId, out string errorMessage);
        OperationResult GetAll(Guid tenantId);
        OperationResult CheckIf802_1XSetupIsLinkedToAMTProfile(int _802_1XSetupId, Guid tenantId);
    }
}
