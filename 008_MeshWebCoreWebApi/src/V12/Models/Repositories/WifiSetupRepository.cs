/*
 * Stores and reads tenant WiFi setups through stored procedures, keeping each setup as JSON in a
 * SerializedData column with its passphrase encrypted. Reads deserialize that JSON, overwrite
 * SetupId (and TenantId where known) from the row or the argument, and decrypt the passphrase, so
 * in-memory WiFiSetup objects hold the plain text. Methods report through an OperationResult
 * instead of throwing. The higher-level lookups build on GetWiFiSetups and GetWiFiSetupsByIds and
 * act on their Success flag and message text. A query that returns no rows is reported as Success
 * false with a 'No records retrieved from db.' message, not as an empty list.
 */
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.WebApi.V12.Models.Repositories.Mappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class WifiSetupRepository : IWifiSetupRepository
    {
        /// <summary>
        /// Stored procedures run through WebTools.ExecuteDataTableSql. Each public method calls one
        /// of them, or reuses another method of this class, and reads the returned DataTable.
        /// </summary>
        const string AddWiFiSetupSpName = "[Manageability].[WiFiSetup_AddEdit]";
        const string RemoveWifiSetupSpName = "[Manageability].[WiFiSetup_RemoveById]";
        const string GetWiFiSetupsSpName = "[Manageability].[WiFiSetup_SelectByTenantId]";
        const string GetWiFiSetupSpName = "[Manageability].[WiFiSetup_SelectByTenantIdAndName]";
        const string GetWiFiSetupByIdSpName = "[Manageability].[WiFiSetup_SelectListBySetupId]";

        /// <summary>
        /// Inserts or edits a setup. The passphrase on the passed object is replaced by its
        /// encrypted form before serialization, so after the call the caller's object no longer
        /// holds the plain passphrase.
        /// </summary>
        public OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId)
        {
            OperationResult res = new OperationResult();
            try
            {
                // encrypt the password for database
                wifisetup.Passphrase = wifisetup.GetEncryptedString(wifisetup.Passphrase);
                // A null SetupId is sent as DBNull.Value, because a SqlParameter whose value is
                // plain null is treated as not supplied rather than as SQL NULL.
                using (DataTable results = WebTools.ExecuteDataTableSql(AddWiFiSetupSpName, null,
                        new List<SqlParameter>()
                        {
                                    new SqlParameter("@TenantId", tenantId),
                                    new SqlParameter("@Name", wifisetup.SetupName),
                                    new SqlParameter("@SerializedData", MeshWebCore.DataAccess.SerializeUtils.JSONSeliazeObject(wifisetup)),
                                    new SqlParameter("@UserId", UserId),
                                    new SqlParameter("@SetupId", SetupId ?? (object)DBNull.Value)
                        }))
                {
                    // More than one column is read as a status row and handed to
                    // MeshDatabase.ProcessDbResult. A single column is the success value, taken
                    // from the first cell; a result with no rows would throw there and be reported
                    // by the catch.
                    if (results.Columns.Count > 1)
                    {
                        res = MeshDatabase.ProcessDbResult(results);
                    }
                    else
                    {
                        res.Success = true;
                        res.Result = results.Rows[0][0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures come back in the result instead of being thrown: Message carries the
                // exception text and stack trace, and the same text is logged.
                res.Success = false;
                res.Message = $"WifiSetupRepository.AddUpdateWiFiSetup: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }

            return res;
        }

        /// <summary>
        /// Removes a setup by id alone, with no tenant filter.
        /// </summary>
        public OperationResult DeleteWiFiSetup(int setupId)
        {
            OperationResult res = new OperationResult();
            try
            {
                using (DataTable results = WebTools.ExecuteDataTableSql(RemoveWifiSetupSpName, null,
                        new List<SqlParameter>()
                        {
                            new SqlParameter("@SetupId", setupId)
                        }))
                {
                    // Only a negative DbReturn in the first row counts as an error. An empty
                    // result, or a zero or positive value, is reported as success with Result 0.
                    if (results.Rows.Count > 0 && results.Rows[0]["DbReturn"] != null && (int)results.Rows[0]["DbReturn"] < 0)
                    {
                        res = MeshDatabase.ProcessDbResult(results);
                    }
                    else
                    {
                        res.Success = true;
                        res.Result = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = $"WifiSetupRepository.DeleteWiFiSetup: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }

            return res;
        }


        /// <summary>
        /// Returns a list of Wifi Setups from database with the required tenantId
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns>OperationResult List of WiFiSetup</returns>
        public OperationResult GetWiFiSetups(Guid tenantId)
        {
            OperationResult res = new OperationResult();
            try
            {
                List<WiFiSetup> setups = new List<WiFiSetup>();

                using (DataTable results = WebTools.ExecuteDataTableSql(GetWiFiSetupsSpName, null,
                        new List<SqlParameter>{
                                new SqlParameter("@TenantId", tenantId)
                        }))
                {
                    // Zero rows gives Success false with a fixed message.
                    // CheckIf802_1XSetupIsLinkedToWifiSetup tells this case apart from exception
                    // failures by the message text.
                    if (results.Rows.Count > 0)
                    {
                        foreach (DataRow row in results.Rows)
                        {
                            WiFiSetup setup = new WiFiSetup();
                            // The JSON supplies the settings; SetupId is then taken from the row
                            // and TenantId from the argument, replacing what the JSON held.
                            setup = (WiFiSetup)MeshWebCore.DataAccess.SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                            setup.SetupId = (int)row["SetupId"];
                            setup.TenantId = tenantId;
                            // decrypt the password
                            setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                            setups.Add(setup);
                        }

                        res.Success = true;
                        res.Result = setups;
                    }
                    else
                    {
                        res.Success = false;
                        res.Message = $"No records retrieved from db.";
                    }
                }
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = $"WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }

            return res;
        }

        /// <summary>
        /// Looks up setups by id across all tenants. Each element of list becomes a row of a
        /// table-valued parameter, and TenantId is read from each result row so callers can filter
        /// by tenant afterwards.
        /// </summary>
        public OperationResult GetWiFiSetupsByIds(List<object> list)
        {
            OperationResult res = new OperationResult();
            try
            {
                List<WiFiSetup> setups = new List<WiFiSetup>();

                using (var dt = new DataTable())
                {
                    // The single int column must match the shape of dbo.IntegerList_TVP. Elements
                    // that cannot be stored in an int column make Rows.Add throw, and the catch
                    // reports that.
                    dt.Columns.Add("Value", typeof(int));
                    foreach (var s in list)
                    {
                        dt.Rows.Add(s);
                    }
                    using (DataTable results = WebTools.ExecuteDataTableSql(GetWiFiSetupByIdSpName, null,
                            new List<SqlParameter>{
                                new SqlParameter("@list", SqlDbType.Structured)
                                    {
                                        TypeName = "dbo.IntegerList_TVP",
                                        Value=dt
                                    }
                            }))
                    {
                        if (results.Rows.Count > 0)
                        {
                            foreach (DataRow row in results.Rows)
                            {
                                WiFiSetup setup = new WiFiSetup();
                                setup = (WiFiSetup)MeshWebCore.DataAccess.SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                                setup.SetupId = (int)row["SetupId"];
                                setup.TenantId = (Guid)row["TenantID"];
                                // decrypt the password
                                setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                                setups.Add(setup);
                            }

                            res.Success = true;
                            res.Result = setups;
                        }
                        else
                        {
                            res.Success = false;
                            res.Message = $"No records retrieved from db.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = $"WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }

            return res;
        }
        /// <summary>
        /// Returns only the first row that matches the tenant and name. TenantId is not set from
        /// the row here, so it keeps whatever value the stored JSON held.
        /// </summary>
        public OperationResult GetWiFiSetup(Guid tenantId, string name)
        {
            OperationResult res = new OperationResult();
            try
            {
                using (DataTable results = WebTools.ExecuteDataTableSql(GetWiFiSetupSpName, null,
                        new List<SqlParameter>{
                                new SqlParameter("@TenantId", tenantId),
                                new SqlParameter("@SetupName", name),
                        }))
                {
                    if (results.Rows.Count > 0)
                    {
                        DataRow row = results.Rows[0];
                        WiFiSetup setup = new WiFiSetup();
                        setup = (WiFiSetup)MeshWebCore.DataAccess.SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                        setup.SetupId = (int)row["SetupId"];
                        // decrypt the password
                        setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                        res.Success = true;
                        res.Result = setup;
                    }
                    else
                    {
                        res.Success = false;
                        res.Message = $"No WiFi Setup found with provided data.";
                    }
                }
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = $"WifiSetupRepository.GetWiFiSetups: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }

            return res;
        }


        /// <summary>
        /// Projects the tenant's setups into WifiSetup objects for output. A tenant with no setups
        /// gets Success false with an empty list and the 'No records' message passed on from
        /// GetWiFiSetups.
        /// </summary>
        public OperationResult GetAll(Guid tenantId)
        {
            OperationResult res = new OperationResult();
            OperationResult result = GetWiFiSetups(tenantId);
            if (!result.Success)
            {
                res.Success = false;
                res.Message = result.Message;
                res.Result = new List<WifiSetup>();
                return res;
            }


            List<WiFiSetup> wifiSetups = (List<WiFiSetup>)result.Result;
            List<WifiSetup> allWifiSetupsToReturn = new List<WifiSetup>();
            wifiSetups.ForEach(wifiSetup =>
            {
                // Passphrase is masked: a stored null stays null and any other value becomes an
                // empty string, so the decrypted passphrase is never returned.
                allWifiSetupsToReturn.Add(new WifiSetup()
                {
                    WifiSetupId = wifiSetup.SetupId,
                    SetupName = wifiSetup.SetupName,
                    TenantId = wifiSetup.TenantId.ToString(),
                    SSID = wifiSetup.SSID,
                    EncryptionAlgorithm = wifiSetup.EncryptionAlgorithm,
                    KeyManagementProtocol = wifiSetup.KeyManagementProtocol,
                    Passphrase = wifiSetup.Passphrase == null ? null : "",
                    Priority = wifiSetup.Priority,
                    _802_1_SetupLookupKey = (int?)wifiSetup._802_1_SetupLookupKey ?? null
                });
            });

            res.Success = true;
            res.Result = (object)allWifiSetupsToReturn;
            return res;
        }

        /// <summary>
        /// Fetches by id, then requires the row's tenant to match, so a setup owned by another
        /// tenant is reported as a failure.
        /// </summary>
        public OperationResult GetById(int setupId, Guid tenantId)
        {

            List<Object> wifiSetupIds = new List<Object>() { setupId };

            OperationResult result = GetWiFiSetupsByIds(wifiSetupIds);
            if (!result.Success)
            {
                return result; //result contains error message and does not contain a Wifi Setup type in Result
            }

            try
            {
                // Example: setupId 7 exists for tenant A. A call with tenant B gets that row back
                // from the query, the filter drops it, and the result is Success false.
                WiFiSetup wifiSetup = ((List<WiFiSetup>)result.Result)
                    .Where(x => x.TenantId == tenantId && x.SetupId == setupId).FirstOrDefault();
                if (wifiSetup == null)
                {
                    result.Message = string.Format("Error trying to get Wifi Setup by Id and TenantId");
                    result.Success = false;
                    return result;
                }
                return new OperationResult()
                {
                    Success = true,
                    Message = string.Empty,
                    Result = wifiSetup
                };
            }
            catch (Exception ex)
            {
                result.Message = string.Format("Error trying to get Wifi Setup by Id: {0}", ex.Message);
                result.Success = false;
                return result;
            }
        }

        /// <summary>
        /// Reports in Result whether any AMT profile of the tenant references the setup. Every
        /// failure to read profiles, including the 'No records retrieved from db' case, gives
        /// Success false with Result false, each with its own message.
        /// </summary>
        public OperationResult CheckWifiSetupLinkedToAMTProfile(int setupId, Guid tenantId)
        {
            OperationResult res = new OperationResult();
            bool found = false;
            // should get all the amt profiles based on the tenant and check which ones are using this setup
            AMTProfileRepository amtProfilesRepo = new AMTProfileRepository();
            OperationResult result = amtProfilesRepo.GetAMTPRofiles(tenantId);
            if (!result.Success && result.Message.Contains("No records retrieved from db"))
            {
                res.Success = false;
                res.Message = string.Format("No AMT profiles found for Tenant: ", result.Message);
                res.Result = false;
                return res;
            }
            if (!result.Success)
            {
                res.Success = false;
                res.Message = string.Format("Error trying to get all AMT Profiles by current Tenant: {0}", result.Message);
                res.Result = false;
                return res;
            }
            var amtProfiles = (List<AMTProfile>)result.Result;
            // Stops at the first profile whose WiFi settings include the id. found keeps the value
            // from the last profile checked, so it is true only when the loop broke.
            foreach (var ap in amtProfiles)
            {
                found = ap.WiFiConnectionSettings.WiFiSetups.Any(x => x.SetupId == setupId);
                if (found)
                {
                    break;
                }
            }
            res.Success = true;
            res.Message = string.Empty;
            res.Result = found;
            return res;
        }

        /// <summary>
        /// True only when the query succeeds, returns exactly as many setups as ids, and each
        /// returned setup's id is in the list and belongs to tenantId. Example: ids {3, 5} for
        /// tenant T give true when both rows belong to T, and false if 5 is missing or belongs to
        /// another tenant.
        /// </summary>
        public bool WifiSetupIdsExistInDB(List<Object> wifiSetupIds, Guid tenantId)
        {
            bool result = false;
            OperationResult queryResult = GetWiFiSetupsByIds(wifiSetupIds);
            if (!queryResult.Success)
            {
                return result;
            }
            List<WiFiSetup> wifiSetups = (List<WiFiSetup>)queryResult.Result;
            if (wifiSetups.Count != wifiSetupIds.Count)
            {
                return false;
            }
            foreach (var w in wifiSetups)
            {
                // List<object>.Contains compares the boxed values with Equals, so the ids must be
                // boxed int values to match the int SetupId.
                if (!wifiSetupIds.Contains(w.SetupId) || w.TenantId != tenantId)
                {
                    return false;
                }
            }
            result = true;
            return result;
        }

        /// <summary>
        /// Reports in Result whether any of the tenant's setups points to the given 802.1X setup
        /// through _802_1_SetupLookupKey.
        /// </summary>
        public OperationResult CheckIf802_1XSetupIsLinkedToWifiSetup(int _802_1XSetupId, Guid tenantId)
        {
            OperationResult res = new OperationResult();
            bool HasWifiSetupWithThis802_1_LookUp = false;
            try
            {
                OperationResult result = GetWiFiSetups(tenantId);
                if (!result.Success)
                {
                    // Only failures whose message marks an exception are rethrown and reported.
                    // The no-records failure falls through to Success true with Result false,
                    // since a tenant with no setups has nothing linked.
                    if (result.Message.Contains("Unexpected exception"))
                    {
                        throw new Exception(result.Message);
                    }
                }
                else
                {
                    HasWifiSetupWithThis802_1_LookUp = ((List<WiFiSetup>)result.Result).Where(ws => ws._802_1_SetupLookupKey != null && (int)ws._802_1_SetupLookupKey == _802_1XSetupId).Count() > 0;
                }
                res.Success = true;
                res.Result = HasWifiSetupWithThis802_1_LookUp;
            }
            catch (Exception ex)
            {
                //log error
                res.Success = false;
                res.Message = $"WifiSetupRepository.CheckIf802_1XSetupIsLinkedToWifiSetup: Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
            }

            return res;
        }
    }
}
