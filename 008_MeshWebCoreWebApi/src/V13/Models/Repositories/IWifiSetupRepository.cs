/*
 * Declares tenant-scoped Wi-Fi setup storage: add or update, delete, listing, and lookup by name
 * or id, plus checks for links to AMT profiles and 802.1X setups. All members except the
 * id-existence check return an OperationResult.
 */
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IWifiSetupRepository
    {
        OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId);

        OperationResult DeleteWiFiSetup(int setupId);

        OperationResult GetWiFiSetups(Guid tenantId);

        OperationResult GetWiFiSetup(Guid tenantId, string name);

        OperationResult GetAll(Guid tenantId);

        OperationResult GetById(int setupId, Guid tenantId);

        OperationResult CheckWifiSetupLinkedToAMTProfile(int setupId, Guid tenantId);

        /// <summary>
        /// The ids are passed as a list of objects, not integers.
        /// </summary>
        bool WifiSetupIdsExistInDB(System.Collections.Generic.List<object> wifiSetupIds, Guid tenantId);

        OperationResult CheckIf802_1XSetupIsLinkedToWifiSetup(int _802_1XSetupId, Guid tenantId);
    }
}
