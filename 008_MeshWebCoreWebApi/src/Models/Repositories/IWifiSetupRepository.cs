using System;
using System.Collections.Generic;
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IWifiSetupRepository
    {
        /// <summary>
        /// A null SetupId is accepted, and adding and updating share this single call.
        /// </summary>
        OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId);
        /// <summary>
        /// Delete takes only the setup id, with no tenant argument.
        /// </summary>
        OperationResult DeleteWiFiSetup(int setupId);
        OperationResult GetWiFiSetups(Guid tenantId);
        OperationResult GetWiFiSetup(Guid tenantId,string name);
        OperationResult GetAll(Guid tenantId);
        OperationResult GetById(int setupId, Guid tenantId);
        OperationResult CheckWifiSetupLinkedToAMTProfile(int setupId, Guid tenantId);

        /// <summary>
        ///  This method checks if wifisetup id exists
        ///  This method will be call by the controller before call the service
        /// </summary>
        /// <param name="wifiSetupIds">This must be a list of wifisetup ids.</param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        bool WifiSetupIdsExistInDB(List<object> wifiSetupIds, Guid tenantId);
        /// <summary>
        /// The 802.1X setup id parameter starts with an underscore because a C# identifier cannot
        /// begin with a digit.
        /// </summary>
        OperationResult CheckIf802_1XSetupIsLinkedToWifiSetup(int _802_1XSetupId, Guid tenantId);
   }
}
