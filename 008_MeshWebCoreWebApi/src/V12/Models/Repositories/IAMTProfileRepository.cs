/*
 * Declares storage operations for AMT profiles and WiFi setups, scoped mostly by tenant Guid.
 * Every method but GetMeshesByProfileIdAndTenantId returns the general OperationResult, so callers
 * must inspect that result rather than a typed value.
 */
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAMTProfileRepository
    {
        /// <summary>
        /// Passing a profileId routes the call to the update path, and leaving it at its null
        /// default routes it to the add path, as the AddUpdate name pairs them. The same pattern
        /// holds for the SetupId of AddUpdateWiFiSetup.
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
        /// This is the only member returning a typed assignments object; any error text comes back
        /// through the out errorMessage.
        /// </summary>
        AmtProfileToEndpointGroupsAssignments GetMeshesByProfileIdAndTenantId(int profileId, Guid tenantId, Guid userId, out string errorMessage);
        OperationResult GetAll(Guid tenantId);
        OperationResult CheckIf802_1XSetupIsLinkedToAMTProfile(int _802_1XSetupId, Guid tenantId);
    }
}
