/*
 * Declares tenant-scoped storage for AMT profiles and Wi-Fi setups. It covers add or update,
 * delete, name checks, lookups by name or id, and finding the endpoint groups a profile is
 * assigned to. Most calls return an OperationResult.
 */
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAMTProfileRepository
    {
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
        /// Unlike its neighbours, this returns the assignments directly and reports failure through
        /// the out error message.
        /// </summary>
        AmtProfileToEndpointGroupsAssignments GetMeshesByProfileIdAndTenantId(int profileId, Guid tenantId, Guid userId, out string errorMessage);
        OperationResult GetAll(Guid tenantId);
        /// <summary>
        /// Checks, within a tenant, whether an 802.1X setup is linked to an AMT profile.
        /// </summary>
        OperationResult CheckIf802_1XSetupIsLinkedToAMTProfile(int _802_1XSetupId, Guid tenantId);
    }
}
