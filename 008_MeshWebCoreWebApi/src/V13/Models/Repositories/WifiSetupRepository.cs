/*
 * Stores and reads per-tenant WiFi setups through stored procedures. Each setup is kept as a JSON
 * blob plus its id, tenant and name columns. The passphrase is encrypted before a save and
 * decrypted on every read. The lower-level methods (save, delete, list by tenant, list by ids, get
 * by name) each wrap their outcome in an OperationResult and log exceptions instead of throwing.
 * The higher-level methods (GetAll, GetById, the link checks and the existence check) build on
 * GetWiFiSetups and GetWiFiSetupsByIds. Some of them decide what to do by inspecting the Success
 * flag and the Message text those methods return.
 */
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class WifiSetupRepository : IWifiSetupRepository
    {
        private const string AddWiFiSetupSpName = "[Manageability].[WiFiSetup_AddEdit]";
        private const string RemoveWifiSetupSpName = "[Manageability].[WiFiSetup_RemoveById]";
        private const string GetWiFiSetupsSpName = "[Manageability].[WiFiSetup_SelectByTenantId]";
        private const string GetWiFiSetupSpName = "[Manageability].[WiFiSetup_SelectByTenantIdAndName]";
        private const string GetWiFiSetupByIdSpName = "[Manageability].[WiFiSetup_SelectListBySetupId]";

        /// <summary>
        /// Adds or edits a setup for a tenant. On success Result holds the first cell of the
        /// procedure's single-column result; a multi-column result is treated as a database error.
        /// </summary>
        public OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId)
        {
            var alterResult = new OperationResult();

            try
            {
                // The passphrase is replaced with its encrypted form on the caller's own object,
                // before it is serialized. The stored JSON therefore never holds the plain value,
                // and the caller's instance keeps the encrypted passphrase after the call.
                wifisetup.Passphrase = wifisetup.GetEncryptedString(wifisetup.Passphrase);

                var parameteres = new List<SqlParameter> {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@Name", wifisetup.SetupName),
                    new SqlParameter("@SerializedData", SerializeUtils.JSONSeliazeObject(wifisetup)),
                    new SqlParameter("@UserId", UserId),
                    new SqlParameter("@SetupId", SetupId ?? (object)DBNull.Value)
                };
                using (var sqlResult = WebTools.ExecuteDataTableSql(AddWiFiSetupSpName, null, parameteres))
                {
                    // A result with more than one column is handed to ProcessDbResult to build the
                    // error outcome. Otherwise the value in row 0, column 0 is returned; if the
                    // procedure returns no rows, Rows[0] throws and the catch below reports it.
                    if (sqlResult.Columns.Count > 1)
                    {
                        alterResult = MeshDatabase.ProcessDbResult(sqlResult);
                        return alterResult;
                    }
                    alterResult.Success = true;
                    alterResult.Result = sqlResult.Rows[0][0];
                    return alterResult;
                }
            }
            catch (Exception e)
            {
                alterResult.Success = false;
                alterResult.Message = string.Format("WifiSetupRepository.AddUpdateWiFiSetup: Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace));
                return alterResult;
            }
        }


        /// <summary>
        /// Deletes a setup by id with no tenant check. On success Result is 0.
        /// </summary>
        public OperationResult DeleteWiFiSetup(int setupId)
        {
            var alterResult = new OperationResult();
            var parameters = new List<SqlParameter> {
                new SqlParameter("@SetupId", setupId)
            };
            try
            {
                using (var sqlResult = WebTools.ExecuteDataTableSql(RemoveWifiSetupSpName, null, parameters))
                {
                    // Only a negative DbReturn in the first row counts as a database error. An
                    // empty result, or a non-negative DbReturn, is reported as success. A DBNull
                    // in DbReturn fails the int cast and ends in the catch block.
                    if (sqlResult.Rows.Count > 0 && sqlResult.Rows[0]["DbReturn"] != null && (int)sqlResult.Rows[0]["DbReturn"] < 0)
                    {
                        alterResult = MeshDatabase.ProcessDbResult(sqlResult);
                        return alterResult;
                    }
                    else
                    {
                        alterResult.Success = true;
                        alterResult.Result = 0;
                        return alterResult;
                    }
                }
            }
            catch (Exception e)
            {
                alterResult.Success = false;
                alterResult.Message = string.Format("WifiSetupRepository.DeleteWiFiSetup: Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace));
                return alterResult;
            }
        }

        /// <summary>
        /// Lists every setup of one tenant, with passphrases decrypted.
        /// </summary>
        public OperationResult GetWiFiSetups(Guid tenantId)
        {
            var alterResult = new OperationResult();

            try
            {
                var listwifisetups = new List<WiFiSetup>();

                var parameteres = new List<SqlParameter> {
                    new SqlParameter("@TenantId", tenantId)
                };

                using (var sqlResult = WebTools.ExecuteDataTableSql(GetWiFiSetupsSpName, null, parameteres))
                {
                    // An empty result is a failure whose message lacks "Unexpected exception";
                    // CheckIf802_1XSetupIsLinkedToWifiSetup relies on that text to tell "no
                    // setups" from a real error.
                    if (sqlResult.Rows.Count > 0)
                    {

                        foreach (DataRow row in sqlResult.Rows)
                        {
                            var wifisetup = new WiFiSetup();
                            // The JSON blob is deserialized first; the SetupId from its column and
                            // the requested tenantId are then written over whatever the blob held.
                            wifisetup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(wifisetup, row["SerializedData"].ToString());
                            wifisetup.SetupId = (int)row["SetupId"];
                            wifisetup.TenantId = tenantId;

                            // Stored passphrases are encrypted by AddUpdateWiFiSetup, so each one
                            // is decrypted here before it is returned.
                            wifisetup.Passphrase = wifisetup.GetDecryptedString(wifisetup.Passphrase);

                            listwifisetups.Add(wifisetup);
                        }

                        alterResult.Success = true;
                        alterResult.Result = listwifisetups;
                        return alterResult;
                    }
                    else
                    {
                        alterResult.Success = false;
                        alterResult.Message = "No records retrieved from db.";
                        return alterResult;
                    }
                }
            }
            catch (Exception e)
            {
                alterResult.Success = false;
                alterResult.Message = string.Format("WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace));
                return alterResult;
            }
        }


        /// <summary>
        /// Loads setups by id across all tenants. The ids travel to the procedure in one
        /// table-valued parameter, so a single round trip covers the whole list.
        /// </summary>
        public OperationResult GetWiFiSetupsByIds(List<object> list)
        {
            var alterResult = new OperationResult();

            try
            {
                var listwifisetups = new List<WiFiSetup>();

                using (DataTable setupids = new DataTable())
                {
                    // The table needs one int column named Value, matching the server table type
                    // below. An id that cannot be stored as an int makes Rows.Add throw, which the
                    // catch turns into a failed result.
                    setupids.Columns.Add("Value", typeof(int));

                    foreach (object id in list)
                    {
                        setupids.Rows.Add(id);
                    }

                    using (var sqlResult = WebTools.ExecuteDataTableSql(GetWiFiSetupByIdSpName, null, new List<SqlParameter>{
                        new SqlParameter("@list", SqlDbType.Structured)
                        {
                            // TypeName must name the exact user-defined table type the procedure
                            // expects, or the call fails at execution.
                            TypeName = "dbo.IntegerList_TVP",
                            Value = setupids
                        }
                    }))
                    {
                        if (sqlResult.Rows.Count > 0)
                        {

                            foreach (DataRow row in sqlResult.Rows)
                            {
                                var wifisetup = new WiFiSetup();
                                wifisetup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(wifisetup, row["SerializedData"].ToString());
                                wifisetup.SetupId = (int)row["SetupId"];
                                // TenantId is read from the row here, not taken from a parameter,
                                // because this query is not limited to one tenant; callers filter
                                // by tenant themselves.
                                wifisetup.TenantId = (Guid)row["TenantID"];
                                wifisetup.Passphrase = wifisetup.GetDecryptedString(wifisetup.Passphrase);
                                listwifisetups.Add(wifisetup);
                            }

                            alterResult.Success = true;
                            alterResult.Result = listwifisetups;
                            return alterResult;
                        }
                        else
                        {
                            alterResult.Success = false;
                            alterResult.Message = "No records retrieved from db.";
                            return alterResult;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                alterResult.Success = false;
                alterResult.Message = string.Format("WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace));
                return alterResult;
            }
        }

        /// <summary>
        /// Returns the first setup matching tenant and name, with its passphrase decrypted.
        /// TenantId is not set on the returned object.
        /// </summary>
        public OperationResult GetWiFiSetup(Guid tenantId, string name)
        {
            var alterResult = new OperationResult();

            try
            {
                var parameteres = new List<SqlParameter> {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@SetupName", name)
                };

                using (var sqlResult = WebTools.ExecuteDataTableSql(GetWiFiSetupSpName, null, parameteres))
                {
                    if (sqlResult.Rows.Count > 0)
                    {
                        var row = sqlResult.Rows[0];

                        var wifisetup = new WiFiSetup();
                        wifisetup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(wifisetup, row["SerializedData"].ToString());
                        wifisetup.SetupId = (int)row["SetupId"];

                        wifisetup.Passphrase = wifisetup.GetDecryptedString(wifisetup.Passphrase);

                        alterResult.Success = true;
                        alterResult.Result = wifisetup;
                        return alterResult;
                    }
                    else
                    {
                        alterResult.Success = false;
                        alterResult.Message = "No WiFi Setup found with provided data.";
                        return alterResult;
                    }
                }
            }
            catch (Exception e)
            {
                alterResult.Success = false;
                alterResult.Message = string.Format("WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace));
                return alterResult;
            }
        }
        /// <summary>
        /// Maps a tenant's setups to the API model. Any failure, including a tenant with no setups,
        /// still returns an empty list in Result alongside Success false.
        /// </summary>
        public OperationResult GetAll(Guid tenantId)
        {
            OperationResult operationResult = new OperationResult();
            OperationResult getAllWifiSetupsResult = GetWiFiSetups(tenantId);
            if (getAllWifiSetupsResult.Success == false)
            {
                operationResult.Success = false;
                operationResult.Message = getAllWifiSetupsResult.Message;
                operationResult.Result = new List<WifiSetup>();
                return operationResult;
            }
            // The cast depends on GetWiFiSetups putting a List of the AMT configuration type in
            // Result whenever Success is true.
            List<MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup> wifiSetupsForTenant = (List<MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup>)getAllWifiSetupsResult.Result;
            List<WifiSetup> allWifiSetupsToReturn = new List<WifiSetup>();
            wifiSetupsForTenant.ForEach(x =>
            {
                allWifiSetupsToReturn.Add(new WifiSetup()
                {
                    WifiSetupId = x.SetupId,
                    SetupName = x.SetupName,
                    TenantId = x.TenantId.ToString(),
                    SSID = x.SSID,
                    Passphrase = x.Passphrase != null ? "" : null,
                    EncryptionAlgorithm = x.EncryptionAlgorithm,
                    KeyManagementProtocol = x.KeyManagementProtocol,
                    Priority = x.Priority,
                    _802_1_SetupLookupKey = x._802_1_SetupLookupKey != null ? (int?)x._802_1_SetupLookupKey : null
                });
            });
            operationResult.Success = true;
            operationResult.Result = allWifiSetupsToReturn;
            return operationResult;
        }
        /// <summary>
        /// Fetches one setup by id and accepts it only if it belongs to the given tenant.
        /// </summary>
        public OperationResult GetById(int setupId, System.Guid tenantId)
        {
            List<object> intSetupId = new List<object>();
            intSetupId.Add(setupId);

            // Any failure from the id lookup, such as "No records retrieved from db.", is passed
            // back unchanged.
            OperationResult getWifiSetupResult = GetWiFiSetupsByIds(intSetupId);

            if (getWifiSetupResult.Success == false)
            {
                return getWifiSetupResult;
            }

            try
            {
                // A setup that exists but belongs to another tenant is filtered out here and
                // reported the same way as a missing one.
                var wifiResult = ((List<WiFiSetup>)getWifiSetupResult.Result).Where(
                    x => x.TenantId == tenantId &&
                    x.SetupId == setupId
                    ).FirstOrDefault();

                if (wifiResult == null)
                {
                    getWifiSetupResult.Message = string.Format("Error trying to get Wifi Setup by Id and TenantId");
                    getWifiSetupResult.Success = false;
                    return getWifiSetupResult;
                }
                else
                {
                    return new OperationResult()
                    {
                        Success = true,
                        Message = string.Empty,
                        Result = wifiResult
                    };
                }
            }
            catch (Exception e)
            {
                getWifiSetupResult.Message = string.Format("Error trying to get Wifi Setup by Id: {0}", e.Message);
                getWifiSetupResult.Success = false;
                return getWifiSetupResult;
            }
        }
        /// <summary>
        /// Reports in Result whether any of the tenant's AMT profiles lists the given setup id
        /// among its WiFi setups. Success is true only when the profiles could be read.
        /// </summary>
        public OperationResult CheckWifiSetupLinkedToAMTProfile(int setupId, Guid tenantId)
        {
            OperationResult result = new OperationResult();
            bool setupIdFound = false;
            AMTProfileRepository amtProfileRepository = new AMTProfileRepository();

            // we just need to loop over the profiles and check each profiles map
            var amtprofilesForSpecifiedUser = amtProfileRepository.GetAMTPRofiles(tenantId);

            // This matches the "no records" message text to give a tenant with no profiles its own
            // message. That case and any other failure both return Success false with Result
            // false.
            if (amtprofilesForSpecifiedUser.Success == false && amtprofilesForSpecifiedUser.Message.Contains("No records retrieved from db"))
            {
                result.Success = false;
                result.Message = string.Format("No AMT profiles found for Tenant: {0}", amtprofilesForSpecifiedUser.Message);
                result.Result = false;
                return result;
            }

            if (amtprofilesForSpecifiedUser.Success == false)
            {
                result.Success = false;
                result.Message = string.Format("Error trying to get all AMT Profiles by current Tenant: {0}", amtprofilesForSpecifiedUser.Message);
                result.Result = false;
                return result;
            }



            // setupIdFound is overwritten on each profile, but the break keeps the first true. An
            // empty profile list leaves it false. For example, with profiles holding ids {1,2} and
            // {5} and setupId 5, the first profile gives false and the second gives true, then the
            // loop stops.
            foreach (AMTProfile ap in (List<AMTProfile>)amtprofilesForSpecifiedUser.Result)
            {
                // we want to stop checking as soon as we find the wifisetup id
                setupIdFound = ap.WiFiConnectionSettings.WiFiSetups.Any(x => x.SetupId == setupId);
                if (setupIdFound == true)
                {
                    break;
                }
            }

            result.Success = true;
            result.Message = string.Empty;
            result.Result = setupIdFound;
            return result;
        }

        /// <summary>
        /// Returns true only if every requested id exists and every one belongs to the tenant. Any
        /// lookup failure, including no rows at all, yields false.
        /// </summary>
        public bool WifiSetupIdsExistInDB(List<object> wifiSetupIds, System.Guid tenantId)
        {

            OperationResult getWifiSetupResult = GetWiFiSetupsByIds(wifiSetupIds);

            if (getWifiSetupResult.Success == false)
            {
                return false;
            }

            List<WiFiSetup> allWifiSetupsToReturn = (List<WiFiSetup>)getWifiSetupResult.Result;

            // A different row count means some id was missing or the list did not match one row
            // per id, so the check fails before comparing individual ids.
            if (allWifiSetupsToReturn.Count != wifiSetupIds.Count)
            {
                return false;
            }

            foreach (WiFiSetup setup in allWifiSetupsToReturn)
            {
                // Contains compares boxed values with Equals, so a returned int SetupId only
                // matches ids the caller boxed as int. For example, ids {3,7} for tenant T with
                // rows 3(T) and 7(T) gives true; if row 7 belongs to another tenant, the result is
                // false.
                if (wifiSetupIds.Contains(setup.SetupId) == false || setup.TenantId != tenantId)
                {
                    return false;
                }
            }

            return true;


        }
        /// <summary>
        /// Reports in Result whether any of the tenant's WiFi setups references the given 802.1X
        /// setup through its lookup key. Success is false only on an exception.
        /// </summary>
        public OperationResult CheckIf802_1XSetupIsLinkedToWifiSetup(int _802_1XSetupId, System.Guid tenantId)
        {
            OperationResult result = new OperationResult();
            bool setupIdFound = false;

            try
            {
                OperationResult wifiSetupRepoResult = GetWiFiSetups(tenantId);
                if (!wifiSetupRepoResult.Success)
                {
                    // Only a failure carrying "Unexpected exception" is rethrown into the catch.
                    // Any other failure, such as a tenant with no setups, falls through as success
                    // with Result false.
                    if (wifiSetupRepoResult.Message.Contains("Unexpected exception"))
                    {
                        throw new Exception(wifiSetupRepoResult.Message);
                    }
                }
                else
                {
                    // Setups with no lookup key are skipped before the cast, so only setups that
                    // point at an 802.1X setup are compared.
                    setupIdFound = ((List<WiFiSetup>)wifiSetupRepoResult.Result).Where(ws => ws._802_1_SetupLookupKey != null && (int)ws._802_1_SetupLookupKey == _802_1XSetupId).Count() > 0;
                }

                result.Success = true;
                result.Result = setupIdFound;
                return result;
            }
            catch (System.Exception e)
            {
                // A rethrown lookup failure is wrapped again here, so its message embeds the
                // original message and stack trace from GetWiFiSetups.
                result.Success = false;
                result.Message = string.Format("WifiSetupRepository.CheckIf802_1XSetupIsLinkedToWifiSetup: Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", e.Message, e.StackTrace));
                return result;
            }
        }
    }
}
