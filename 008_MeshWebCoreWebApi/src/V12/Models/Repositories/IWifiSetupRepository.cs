/*
 * Declares WiFi setup storage that mostly returns OperationResult and is mostly scoped by a tenant
 * Guid. It also checks links to Amt profiles and 802.1X setups.
 */
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IWifiSetupRepository
    {
        /// <summary>
        /// SetupId is nullable, so one method serves both add and update.
        /// </summary>
        OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId);
        /// <summary>
        /// Takes only the setup id, with no tenant argument.
        /// </summary>
        OperationResult DeleteWiFiSetup(int setupId);
        OperationResult GetWiFiSetups(Guid tenantId);
        OperationResult GetWiFiSetup(Guid tenantId, string name);
        OperationResult GetAll(Guid tenantId);
        OperationResult GetById(int setupId, Guid tenantId);
        OperationResult CheckWifiSetupLinkedToAMTProfile(int setupId,Guid tenantId);
        /// <summary>
        /// The ids arrive as a list of object rather than of int.
        /// </summary>
        bool WifiSetupIdsExistInDB(List<object> wifiSetupIds, Guid tenantId);
        OperationResult CheckIf802_1XSetupIsLinkedToWifiSetup(int _802_1XSetupId, Guid tenantId);
    }
}
