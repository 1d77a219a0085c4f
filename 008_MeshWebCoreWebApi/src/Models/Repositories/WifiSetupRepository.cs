/*
 * Stores and reads per-tenant WiFi setups through SQL stored procedures, keeping each setup as a
 * JSON blob with its passphrase encrypted. Each database method calls WebTools.ExecuteDataTableSql
 * and wraps the outcome in an OperationResult; exceptions become a failed, logged result instead
 * of being thrown. The higher-level methods build on GetWiFiSetups and GetWiFiSetupsByIds. GetAll
 * maps setups to WifiSetup objects without the passphrase, GetById and WifiSetupIdsExistInDB
 * filter the by-id results by tenant, and the link checks scan AMT profiles or setups for
 * references to an id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.DataAccess;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class WifiSetupRepository : IWifiSetupRepository
    {
        /// <summary>
        /// Stored procedure names; the SqlParameter names below must match the parameters these
        /// procedures declare.
        /// </summary>
        private const string AddWiFiSetupSpName = "[Manageability].[WiFiSetup_AddEdit]";
        private const string RemoveWifiSetupSpName = "[Manageability].[WiFiSetup_RemoveById]";
        private const string GetWiFiSetupsSpName = "[Manageability].[WiFiSetup_SelectByTenantId]";
        private const string GetWiFiSetupSpName = "[Manageability].[WiFiSetup_SelectByTenantIdAndName]";
        private const string GetWiFiSetupByIdSpName = "[Manageability].[WiFiSetup_SelectListBySetupId]";

        /// <summary>
        /// The caller's object is changed in place: its Passphrase is replaced by the encrypted
        /// form before the whole object is serialized to JSON, so the caller sees the encrypted
        /// value afterwards. A null SetupId is sent as DBNull.
        /// </summary>
        public OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId)
        {
            OperationResult opResult = new OperationResult();
            try
            {
                wifisetup.Passphrase = wifisetup.GetEncryptedString(wifisetup.Passphrase);
                using (DataTable dataTable = WebTools.ExecuteDataTableSql(WifiSetupRepository.AddWiFiSetupSpName, null, new List<SqlParameter>()
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@Name", wifisetup.SetupName),
                    new SqlParameter("@SerializedData", SerializeUtils.JSONSeliazeObject<WiFiSetup>(wifisetup)),
                    new SqlParameter("@UserId", UserId),
                    new SqlParameter("@SetupId", (object)SetupId ?? DBNull.Value)
                }))
                {
                    // A result with more than one column is handed to
                    // MeshDatabase.ProcessDbResult. A single-column result counts as success, with
                    // its first cell as Result. An empty single-column table throws on Rows[0] and
                    // ends as a failed result.
                    if (dataTable.Columns.Count > 1)
                    {
                        opResult = MeshDatabase.ProcessDbResult(dataTable);
                    }
                    else
                    {
                        opResult.Success = true;
                        opResult.Result = dataTable.Rows[0][0];
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure keeps the message and stack trace and is logged, and nothing is
                // rethrown.
                opResult.Success = false;
                opResult.Message = string.Format("WifiSetupRepository.AddUpdateWiFiSetup: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return opResult;
        }

        public OperationResult DeleteWiFiSetup(int setupId)
        {
            OperationResult opResult = new OperationResult();
            try
            {
                using (DataTable dataTable = WebTools.ExecuteDataTableSql(WifiSetupRepository.RemoveWifiSetupSpName, null, new List<SqlParameter>()
                {
                    new SqlParameter("@SetupId", setupId)
                }))
                {
                    // Only a negative DbReturn in the first row is treated as a database-reported
                    // error. No rows, or a zero or positive value, count as success with Result 0.
                    if (dataTable.Rows.Count > 0 && dataTable.Rows[0]["DbReturn"] != null && (int)dataTable.Rows[0]["DbReturn"] < 0)
                    {
                        opResult = MeshDatabase.ProcessDbResult(dataTable);
                    }
                    else
                    {
                        opResult.Success = true;
                        opResult.Result = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                opResult.Success = false;
                opResult.Message = string.Format("WifiSetupRepository.DeleteWiFiSetup: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return opResult;
        }
        
        public OperationResult GetWiFiSetups(Guid tenantId)
        {
            OperationResult opResult = new OperationResult();
            try
            {
                List<WiFiSetup> wifis = new List<WiFiSetup>();
                using (DataTable dataTable = WebTools.ExecuteDataTableSql(WifiSetupRepository.GetWiFiSetupsSpName, null, new List<SqlParameter>()
                {
                    new SqlParameter("@TenantId", tenantId)
                }))
                {
                    // An empty result set is a failure with the fixed message "No records
                    // retrieved from db.", not an exception.
                    if(dataTable.Rows.Count > 0)
                    {
                        foreach (DataRow row in dataTable.Rows)
                        {
                            WiFiSetup wifisetup = new WiFiSetup();
                            // SetupId and TenantId are taken from the row and the call, overriding
                            // any JSON values, and the passphrase is decrypted, so returned setups
                            // carry plain text.
                            wifisetup = (WiFiSetup)SerializeUtils.JSONDeserializeObject<WiFiSetup>(wifisetup, row["SerializedData"].ToString());
                            wifisetup.SetupId = (int)row["SetupId"];
                            wifisetup.TenantId = tenantId;
                            wifisetup.Passphrase = wifisetup.GetDecryptedString(wifisetup.Passphrase);
                            wifis.Add(wifisetup);
                        }
                        opResult.Success = true;
                        opResult.Result = wifis;
                    }
                    else
                    {
                        opResult.Success = false;
                        opResult.Message = "No records retrieved from db.";
                    }
                }
            }
            catch (Exception ex)
            {
                opResult.Success = false;
                opResult.Message = string.Format("WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return opResult;
        }
        
        public OperationResult GetWiFiSetupsByIds(List<object> list)
        {
            OperationResult opResult = new OperationResult();
            try
            {
                List<WiFiSetup> wifis = new List<WiFiSetup>();
                // The ids go into a one-column int table sent as a dbo.IntegerList_TVP
                // table-valued parameter; an item that cannot be stored as an int makes Rows.Add
                // throw, which ends as a failed result.
                using (DataTable dtList = new DataTable())
                {
                    dtList.Columns.Add("Value", typeof(int));
                    foreach (var item in list)
                    {
                        dtList.Rows.Add(item);
                    }
                    using (DataTable dataTable = WebTools.ExecuteDataTableSql(WifiSetupRepository.GetWiFiSetupByIdSpName, null, new List<SqlParameter>()
                    {
                        new SqlParameter("@list", System.Data.SqlDbType.Structured) { TypeName = "dbo.IntegerList_TVP", Value = dtList }
                    }))
                    {
                        if (dataTable.Rows.Count > 0)
                        {
                            foreach (DataRow row in dataTable.Rows)
                            {
                                WiFiSetup wifisetup = new WiFiSetup();
                                wifisetup = (WiFiSetup)SerializeUtils.JSONDeserializeObject<WiFiSetup>(wifisetup, row["SerializedData"].ToString());
                                wifisetup.SetupId = (int)row["SetupId"];
                                // TenantId is read from each row because this lookup is not
                                // limited to one tenant, so callers must filter by tenant
                                // themselves.
                                wifisetup.TenantId = (Guid)row["TenantID"];
                                wifisetup.Passphrase = wifisetup.GetDecryptedString(wifisetup.Passphrase);
                                wifis.Add(wifisetup);
                            }
                            opResult.Success = true;
                            opResult.Result = wifis;
                        }
                        else
                        {
                            opResult.Success = false;
                            opResult.Message = "No records retrieved from db.";
                        }
                    }
                }
                    
            }
            catch (Exception ex)
            {
                opResult.Success = false;
                opResult.Message = string.Format("WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return opResult;
        }

        public OperationResult GetWiFiSetup(Guid tenantId, string name)
        {
            OperationResult opResult = new OperationResult();
            try
            {
                using (DataTable dataTable = WebTools.ExecuteDataTableSql(WifiSetupRepository.GetWiFiSetupSpName, null, new List<SqlParameter>()
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@SetupName", name)
                }))
                {
                    // Only the first matching row is used, and TenantId is left unset on the
                    // returned setup.
                    if (dataTable.Rows.Count > 0)
                    {
                        DataRow row = dataTable.Rows[0];
                        WiFiSetup wifisetup = new WiFiSetup();
                        wifisetup = (WiFiSetup)SerializeUtils.JSONDeserializeObject<WiFiSetup>(wifisetup, row["SerializedData"].ToString());
                        wifisetup.SetupId = (int)row["SetupId"];
                        wifisetup.Passphrase = wifisetup.GetDecryptedString(wifisetup.Passphrase);
                        opResult.Success = true;
                        opResult.Result = wifisetup;
                    }
                    else
                    {
                        opResult.Success = false;
                        opResult.Message = "No WiFi Setup found with provided data.";
                    }
                }
            }
            catch (Exception ex)
            {
                opResult.Success = false;
                opResult.Message = string.Format("WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return opResult;
        }
        
        public OperationResult GetAll(Guid tenantId)
        {
            OperationResult opResult = new OperationResult();
            // Any failure from GetWiFiSetups, including no rows, is returned as unsuccessful with
            // an empty list as Result.
            var getallDBResult = GetWiFiSetups(tenantId);
            if (!getallDBResult.Success)
            {
                opResult.Success = false;
                opResult.Message = getallDBResult.Message;
                opResult.Result = new List<WifiSetup>();
                return opResult;
            }
            List<WiFiSetup> profilesRecovered = (List<WiFiSetup>)getallDBResult.Result;

            List<WifiSetup> allWifiSetupsToReturn = new List<WifiSetup>();

            profilesRecovered.ForEach(setup =>
            {
                // The stored passphrase is never copied out: a non-null passphrase becomes an
                // empty string and a null one stays null, so callers can only tell whether one is
                // set; for example "secret" maps to "".
                allWifiSetupsToReturn.Add(new WifiSetup() {
                    WifiSetupId = setup.SetupId,
                    SetupName = setup.SetupName,
                    TenantId = setup.TenantId.ToString(),
                    SSID = setup.SSID,
                    Passphrase = (setup.Passphrase != null ? "" : null),
                    EncryptionAlgorithm = setup.EncryptionAlgorithm,
                    KeyManagementProtocol = setup.KeyManagementProtocol,
                    _802_1_SetupLookupKey = setup._802_1_SetupLookupKey != null ? (int?)setup._802_1_SetupLookupKey : null,
                    Priority = setup.Priority
                });
            });

            opResult.Success = true;
            opResult.Result = allWifiSetupsToReturn;
            return opResult;
        }

        public OperationResult GetById(int setupId, Guid tenantId)
        {
            // The single id is boxed into a list so the by-ids lookup can be reused.
            List<object> intList = new List<object>() { setupId };
            var getAllResult = GetWiFiSetupsByIds(intList);
            if (!getAllResult.Success)
            {
                // A failure from the lookup, including no rows, is returned unchanged.
                return getAllResult;                
            }            
            try
            { 
                // The setup must belong to the given tenant, so an id owned by another tenant
                // fails the same way as a missing one.
                var setup = ((List<WiFiSetup>)getAllResult.Result).Where(x => x.TenantId == tenantId && x.SetupId == setupId).FirstOrDefault();
                if (setup == null)
                {
                    getAllResult.Message = String.Format("Error trying to get Wifi Setup by Id and TenantId");
                    getAllResult.Success = false;
                    return getAllResult;
                }
                
                return new OperationResult
                {
                    Success = true,
                    Message = String.Empty,
                    Result = setup
                };
            }
            catch (Exception ex)
            {
                getAllResult.Message = String.Format("Error trying to get Wifi Setup by Id: {0}", ex.Message);
                getAllResult.Success = false;
                return getAllResult;
            }            
        }

        /// <summary>
        /// Result is a bool telling whether any of the tenant's AMT profiles lists this WiFi setup
        /// id.
        /// </summary>
        public OperationResult CheckWifiSetupLinkedToAMTProfile(int setupId, Guid tenantId)
        {
            OperationResult response = new OperationResult();
            bool result = false;
            AMTProfileRepository AMTProfilerepository = new AMTProfileRepository();
            var getAMTProfilesOpResult = AMTProfilerepository.GetAMTPRofiles(tenantId);

            // The no-profiles case is recognised by the text of the AMT repository's message. It
            // and every other failure return Success false with Result false, differing only in
            // Message.
            if (!getAMTProfilesOpResult.Success && getAMTProfilesOpResult.Message.Contains("No records retrieved from db"))
            {
                response.Success = false;
                response.Message = String.Format("No AMT profiles found for Tenant: {0}", getAMTProfilesOpResult.Message);
                response.Result = false;
                return response;
            }
            
            if (!getAMTProfilesOpResult.Success)
            {
                response.Success = false;
                response.Message = String.Format("Error trying to get all AMT Profiles by current Tenant: {0}", getAMTProfilesOpResult.Message);
                response.Result = false;
                return response;

            }

            // Result becomes true at the first profile whose WiFi settings list the setup id, and
            // the loop stops there.
            foreach (var ap in (List<AMTProfile>)getAMTProfilesOpResult.Result)
            {
                result = ap.WiFiConnectionSettings.WiFiSetups.Any(x => x.SetupId == setupId );
                if (result)
                    break;
            }

            // Success with Result false means profiles were found but none references this setup.
            response.Success = true;
            response.Message = String.Empty;
            response.Result = result;
            return response;
        }

        /// <summary>
        /// Returns true only when every requested id was found and every found setup belongs to
        /// tenantId; any lookup failure, including no rows, gives false.
        /// </summary>
        public bool WifiSetupIdsExistInDB(List<object> wifiSetupIds, Guid tenantId)
        {
            var getAllWifiSetupsResult = GetWiFiSetupsByIds(wifiSetupIds);

            if (!getAllWifiSetupsResult.Success)
            {
                return false;
            }
            var wifiSetups = (List<WiFiSetup>)getAllWifiSetupsResult.Result;

            // A count mismatch means some id was not found; for example, ids {3, 5} with only
            // setup 3 stored gives false.
            if (wifiSetups.Count != wifiSetupIds.Count)
            {
                return false;
            }

            foreach (var wifisetup in wifiSetups)
            {
                // Contains compares boxed values with Equals, so the ids must be boxed int values
                // to match SetupId; a setup owned by another tenant also fails the check.
                if (!wifiSetupIds.Contains(wifisetup.SetupId) || wifisetup.TenantId != tenantId)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Result is true when any of the tenant's setups holds this 802.1X setup id in
        /// _802_1_SetupLookupKey.
        /// </summary>
        public OperationResult CheckIf802_1XSetupIsLinkedToWifiSetup(int _802_1XSetupId, Guid tenantId)
        {
            OperationResult response = new OperationResult();
            bool isLinkedToWifiSetup = false;
            try
            {
                var getResult = GetWiFiSetups(tenantId);
                if (!getResult.Success)
                {
                    // Only failures whose message contains "Unexpected exception" are rethrown. A
                    // failure for no rows leaves isLinkedToWifiSetup false and still returns
                    // Success true.
                    if (getResult.Message.Contains("Unexpected exception"))
                    {
                        throw new Exception(getResult.Message);
                    }
                }
                else
                    isLinkedToWifiSetup = ((List<MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup>)getResult.Result).Where(ws => ws._802_1_SetupLookupKey != null && (int)ws._802_1_SetupLookupKey == _802_1XSetupId).Count() > 0;

                response.Success = true;
                response.Result = isLinkedToWifiSetup;

            }
            catch (Exception ex)
            {
                // When the rethrown message already carries the inner message and stack trace, it
                // ends up nested inside this one.
                response.Success = false;
                response.Message = string.Format("WifiSetupRepository.CheckIf802_1XSetupIsLinkedToWifiSetup: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return response;
        }

    }
}
