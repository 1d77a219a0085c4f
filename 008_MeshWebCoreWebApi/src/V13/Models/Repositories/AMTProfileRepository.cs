/*
 * Stores and loads AMT profiles and their WiFi setups through SQL Server stored procedures,
 * turning each DataTable result into an OperationResult whose Success, Message and Result carry
 * the outcome. Profiles and WiFi setups are kept as JSON in a SerializedData column. Saving a
 * profile first saves each of its WiFi setups and records their lookup keys; loading a profile
 * reads those keys back to fetch the setups by id. 802.1 setups referenced by profiles or WiFi
 * setups are fetched through a separate 802.1 repository held in a field. Most methods catch
 * exceptions, log them and return them as failed results, and several report an empty query with a
 * fixed message that other methods match on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using TaldaVel.MeshAgent;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.code;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshWebCore.DataAccess;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.AccessRight.Manager;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Repository for AMT profiles, their WiFi setups and the endpoint groups a profile is assigned
    /// to. Every public method returns an OperationResult, or an assignments object, instead of
    /// throwing.
    /// </summary>
    public class AMTProfileRepository : IAMTProfileRepository
    {
        #region StoredProcedurePaths
        /// <summary>
        /// Each constant names a stored procedure called through WebTools.ExecuteDataTableSql.
        /// GetAMTProfileSpName and IsAMTProfileNameOkSpName name the same procedure, so the name
        /// checks read the same row a profile lookup by name would.
        /// </summary>
        private const string AddAMTProfileSpName = "[Manageability].[AMTProfile_AddEdit]";
        private const string RemoveAMTProfileSpName = "[Manageability].[AMTProfile_RemoveById]";
        private const string GetAMTProfileSpName = "[Manageability].[AMTProfile_SelectByTenantIdAndName]";
        private const string GetAMTProfilesSpName = "[Manageability].[AMTProfile_SelectByTenantId]";
        private const string IsAMTProfileNameOkSpName = "[Manageability].[AMTProfile_SelectByTenantIdAndName]";
        private const string GetMeshesByProfileIdSpName = "[dbo].[IntelAmtSetup_SelectMeshesByProfileId]";
        private const string AddWiFiSetupSpName = "[Manageability].[WiFiSetup_AddEdit]";
        private const string RemoveWifiSetupSpName = "[Manageability].[WiFiSetup_RemoveById]";
        private const string GetWiFiSetupsSpName = "[Manageability].[WiFiSetup_SelectByTenantId]";
        private const string GetWiFiSetupSpName = "[Manageability].[WiFiSetup_SelectByTenantIdAndName]";
        private const string GetWiFiSetupByIdSpName = "[Manageability].[WiFiSetup_SelectListBySetupId]";
        #endregion

        /// <summary>
        /// Source of 802.1 setups, created once in the constructor. GetAMTPRofiles, Load802_1Setups
        /// and GetWiFiSetup use it to attach 802.1 data to what they load.
        /// </summary>
        private I802_1Repository _RSN802_1SetupRepository;
        public AMTProfileRepository()
        {
            _RSN802_1SetupRepository = new _802_1SetupRepository();
        }

        /// <summary>
        /// Saves a new or edited profile. A null profileId is passed as SQL NULL, and a value edits
        /// that profile. WiFi setups are saved before the profile so their database ids can be
        /// written into the profile's lookup keys before it is serialized. On success, Result holds
        /// the profile id as an int.
        /// </summary>
        public OperationResult AddUpdateAMTProfile(AMTProfile profile, Guid UserId, int? profileId)
        {
            OperationResult result = new OperationResult();
            try
            {
                // The lookup keys are collected in the same order as WiFiSetups and replace the
                // profile's key list only after every setup has been saved. If there are no WiFi
                // setups, the existing WiFiSetupLookupKeys are left unchanged.
                List<object> newWifiSetupKeys = new List<object>();
                if (profile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                {
                    /* All WIFI Setups to be added to the database */
                    foreach (var item in profile.WiFiConnectionSettings.WiFiSetups)
                    {
                        int? setUpId = null;
                        // A SetupId of zero or less means the setup has no row yet, so null is
                        // sent and the procedure adds a new one instead of editing.
                        if (item.SetupId > 0)
                        {
                            setUpId = item.SetupId;
                        }
                        OperationResult wifiSetupAddResult = AddUpdateWiFiSetup(item, profile.TenantId, setUpId, UserId);
                        if (wifiSetupAddResult.Success)
                        {
                            // The returned id is written back onto the setup before
                            // GetLookupSettings is read, so the key recorded for the profile
                            // refers to the stored row. For example, a new setup saved as id 12
                            // gets SetupId 12, and its key is added to the list.
                            item.SetupId = (int)wifiSetupAddResult.Result;
                            newWifiSetupKeys.Add(item.GetLookupSettings().KeyValue);
                        }
                        else
                        {
                            // Throwing stops the loop, so no later setup is saved and the profile
                            // row is not written. The catch below turns the exception into a
                            // failed result that carries this message.
                            throw new Exception(wifiSetupAddResult.Message);
                        }
                    }
                    profile.WiFiConnectionSettings.WiFiSetupLookupKeys = newWifiSetupKeys;
                }

                using (DataTable dt = WebTools.ExecuteDataTableSql(AddAMTProfileSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", profile.TenantId),
                    new SqlParameter("@Name", profile.Name),
                    new SqlParameter("@Description", profile.Description),
                    new SqlParameter("@SerializedData", SerializeUtils.JSONSeliazeObject(profile)),
                    new SqlParameter("@UserId", UserId),
                    new SqlParameter("ProfileId", profileId ?? (object)DBNull.Value)
                }))
                {
                    if (dt.Columns.Count > 1) //checking if it's amt profile returned from database, or db return
                    {
                        result = MeshDatabase.ProcessDbResult(dt);
                    }
                    else
                    {
                        result.Success = true;
                        // The single cell is cast straight to int, so the procedure must return
                        // the profile id as an int in the first column of the first row.
                        result.Result = (int)dt.Rows[0][0];
                    }
                }
            }
            catch (Exception exp)
            {
                // Each catch in this class builds a message containing a method prefix, the
                // exception message and the stack trace, and logs the same text.
                // CheckIf802_1XSetupIsLinkedToAMTProfile detects these results by the phrase
                // "Unexpected exception".
                result.Success = false;
                result.Message = $"AMTProfileRepository.AddAMTProfile: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }

            return result;
        }

        /// <summary>
        /// Deletes a profile by id with no tenant check. An empty result table counts as success
        /// with Result 0, and only a negative DbReturn in the first row is handed to
        /// ProcessDbResult as a failure.
        /// </summary>
        public OperationResult DeleteAMTProfile(int profileid)
        {
            OperationResult result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(RemoveAMTProfileSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@ProfileId", profileid)
                }))
                {
                    if(dt.Rows.Count > 0 && dt.Rows[0]["DbReturn"] != null && (int)dt.Rows[0]["DbReturn"] < 0)
                    {
                        result = MeshDatabase.ProcessDbResult(dt);
                    }
                    else
                    {
                        result.Success = true;
                        result.Result = 0;
                    }
                }

            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.DeleteAMTProfile: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Deletes a profile only after confirming it belongs to the tenant: GetAMTProfileById
        /// loads all of the tenant's profiles and fails if none has this id. In that case Result is
        /// set to DbReturn.Nothing and nothing is deleted.
        /// </summary>
        public OperationResult DeleteAMTProfileByIdAndTenantId(int profileId, Guid tenantId)
        {
            OperationResult result = new OperationResult();
            OperationResult getNameResult = GetAMTProfileById(tenantId, profileId);
            if (!getNameResult.Success)
            {
                result.Success = false;
                result.Message = getNameResult.Message;
                result.Result = DbReturn.Nothing;
                return result;
            }
            result = DeleteAMTProfile(profileId);

            return result;
        }

        /// <summary>
        /// Loads one profile by tenant and name. Only the first row is used. On success, Result
        /// holds the deserialized profile with ProfileId taken from its column rather than from the
        /// JSON.
        /// </summary>
        public OperationResult GetAMTProfile(Guid tenantId, string profileName)
        {
            OperationResult result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetAMTProfileSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@Name", profileName)
                }))
                {
                    if (dt.Rows.Count > 0)
                    {
                        // Deserialize amt profile

                        AMTProfile profile = new AMTProfile();
                        profile = (AMTProfile)SerializeUtils.JSONDeserializeObject(profile, dt.Rows[0]["SerializedData"].ToString());
                        // ProfileId comes from the row, so the id stored in the JSON at save time,
                        // which may be unset for a new profile, is overwritten.
                        profile.ProfileId = (int)dt.Rows[0]["ProfileId"];

                        // The lookup keys written by AddUpdateAMTProfile are used to reload the
                        // current WiFi setups. If this fetch fails, for example because there are
                        // no keys, the setups deserialized from the JSON are kept. Unlike
                        // GetAMTPRofiles, this method does not load the wired 802.1X setup.
                        var wifiOperation = GetWiFiSetupsByIds(profile.WiFiConnectionSettings.WiFiSetupLookupKeys);
                        if (wifiOperation.Success)
                        {
                            profile.WiFiConnectionSettings.WiFiSetups = wifiOperation.Result as List<WiFiSetup>;
                        }

                        result.Success = true;
                        result.Result = profile;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "No records retrieved from db.";
                    }
                }
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.GetAMTProfile: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Loads every profile of a tenant, with its WiFi setups and wired 802.1X setup attached.
        /// Result is a List&lt;AMTProfile&gt;. A tenant with no profiles gives a failed result with
        /// the message "No records retrieved from db.", which GetMeshesByProfileIdAndTenantId and
        /// CheckIf802_1XSetupIsLinkedToAMTProfile treat differently from real errors.
        /// </summary>
        public OperationResult GetAMTPRofiles(Guid tenantId)
        {
            List<AMTProfile> amtProfiles = new List<AMTProfile>();
            OperationResult result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetAMTProfilesSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId)
                }))
                {
                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            AMTProfile profile = new AMTProfile();
                            profile = (AMTProfile)SerializeUtils.JSONDeserializeObject(profile, row["SerializedData"].ToString());
                            profile.ProfileId = (int)row["ProfileId"];

                            var wifiOperation = GetWiFiSetupsByIds(profile.WiFiConnectionSettings.WiFiSetupLookupKeys);
                            if (wifiOperation.Success)
                            {
                                profile.WiFiConnectionSettings.WiFiSetups = wifiOperation.Result as List<WiFiSetup>;
                            }

                            // The wired 802.1X setup is loaded only when the settings exist and
                            // carry a lookup key; otherwise Setup keeps whatever the JSON held.
                            if (profile.Wired802_1XSettings != null && profile.Wired802_1XSettings._802_1Setup_DBLookupKey != null)
                            {
                                var _802_1LoadOperation = _RSN802_1SetupRepository.Get802_1SetupById((int)profile.Wired802_1XSettings._802_1Setup_DBLookupKey, profile.TenantId);
                                if (!_802_1LoadOperation.Success)
                                {
                                    // A failed 802.1X load ends the whole call with that failure,
                                    // and the profiles gathered so far are discarded.
                                    return _802_1LoadOperation;
                                }

                                profile.Wired802_1XSettings.Setup = (_802_1Setup)_802_1LoadOperation.Result;
                            }

                            amtProfiles.Add(profile);
                        }
                        result.Success = true;
                        result.Result = amtProfiles;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "No records retrieved from db.";
                    }
                }
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.GetAMTProfiles: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }

            return result;
        }

        /// <summary>
        /// Success is true only when the procedure returns at least one row for this tenant and
        /// name, which means a profile with that name exists. Otherwise Success stays false with no
        /// message, unless an exception occurred.
        /// </summary>
        public OperationResult IsAMTProfileNameOk(Guid tenantId, string profileName)
        {
            OperationResult result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(IsAMTProfileNameOkSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@Name", profileName)
                }))
                {
                    if (dt.Rows.Count > 0 && dt.Columns.Count > 0)
                    {
                        result.Success = true;
                    }
                }
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.IsAMTProfileNameOk: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }

            return result;
        }

        /// <summary>
        /// Looks up a profile by the new name. Success is true only when such a profile exists and
        /// its deserialized Name differs from oldName. For example, renaming "A" to "B" while "B"
        /// exists succeeds, and looking up "A" with oldName "A" does not.
        /// </summary>
        public OperationResult IsAMTEditProfileNameOk(Guid tenantId, string profileName, string oldName)
        {
            OperationResult result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(IsAMTProfileNameOkSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@Name", profileName)
                }))
                {
                    if (dt.Rows.Count > 0 && dt.Columns.Count > 0)
                    {
                        AMTProfile profile = new AMTProfile();
                        profile = (AMTProfile)SerializeUtils.JSONDeserializeObject(profile, dt.Rows[0]["SerializedData"].ToString());
                        if(profile.Name != oldName)
                            result.Success = true;
                    }
                }
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.IsAMTProfileNameOk: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }

            return result;
        }

        /// <summary>
        /// Lists the endpoint groups (meshes) assigned to a profile. Result is a Dictionary from
        /// raw NodeID bytes to group name. Byte-array keys compare by reference, so entries can be
        /// enumerated but not looked up by content.
        /// </summary>
        public OperationResult GetMeshesByProfileId(int profileId)
        {
            OperationResult result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetMeshesByProfileIdSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@ProfileId", profileId)
                }))
                {
                    if (dt.Rows.Count > 0)
                    {
                        Dictionary<byte[], string> meshes = new Dictionary<byte[], string>();
                        foreach (DataRow row in dt.Rows)
                        {
                            meshes.Add((byte[])row["NodeID"], (string)row["Name"]);
                        }

                        result.Success = true;
                        result.Result = meshes;
                    }
                    else
                    {
                        result.Success = false;
                        // GetMeshesByProfileIdAndTenantId matches on this exact text to treat "no
                        // assignments" as an empty result, so changing it changes that behavior.
                        result.Message = "No records retrieved from db.";
                    }
                }
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.GetMeshesByProfileId: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }

            return result;
        }

        /// <summary>
        /// Counts the endpoint groups a profile is assigned to and lists those the user can access.
        /// No assignments gives an empty object. Any other failure returns null, and errorMessage
        /// is set in both cases. For example, 3 assigned groups of which the user sees 1 gives
        /// EndpointGroupCount 3 and one accessible entry.
        /// </summary>
        public AmtProfileToEndpointGroupsAssignments GetMeshesByProfileIdAndTenantId(int profileId, Guid tenantId, Guid userId,
            out string errorMessage)
        {
            errorMessage = "";
            var amtProfileAssignments = new AmtProfileToEndpointGroupsAssignments();

            var amtEndpointGroupsOperationResult = GetMeshesByProfileId(profileId);
            if (!amtEndpointGroupsOperationResult.Success)
            {
                errorMessage = amtEndpointGroupsOperationResult.Message;
                if (amtEndpointGroupsOperationResult.Message.Contains("No records retrieved from db"))
                    return amtProfileAssignments;
                return null;
            }

            // The user's groups are fetched once and then searched for every assigned mesh.
            var userEndpointGroupsList = new EndpointGroupManager().GetEndpointGroupListByUserId(userId);

            foreach (var mesh in amtEndpointGroupsOperationResult.Result as Dictionary<byte[], string>)
            {
                amtProfileAssignments.EndpointGroupCount++;

                // Group ids from the manager are compared with the hex form of the NodeID bytes,
                // so both sides must use the same hex format produced by MeshUtils.BytesToHex.
                if (userEndpointGroupsList.Any(x => x.Id == MeshUtils.BytesToHex(mesh.Key)))
                {
                    amtProfileAssignments.AccessibleEndpointGroups.Add(new AccessibleEndpointGroup
                    {
                        Name = mesh.Value,
                        EndpointGroupId = MeshUtils.BytesToHex(mesh.Key)
                    });
                }
            }
            return amtProfileAssignments;
        }


        /// <summary>
        /// Reduces the tenant's profiles to summaries with id, name, description and tenant id as a
        /// string. On any failure, including a tenant with no profiles, it still returns an empty
        /// summary list alongside the failed result's message.
        /// </summary>
        public OperationResult GetAll(Guid tenantId)
        {
            OperationResult result = new OperationResult();

            var operationResult = GetAMTPRofiles(tenantId);
            if (!operationResult.Success)
            {
                result.Success = false;
                result.Message = operationResult.Message;
                result.Result = new List<AmtProfileSummary>();
                return result;
            }

            List<AMTProfile> allAmtProfileGotFromDb2 = operationResult.Result as List<AMTProfile>;
            List<AmtProfileSummary> allAmtProfilesToReturn = new List<AmtProfileSummary>();
            allAmtProfileGotFromDb2.ForEach(y =>
            {
                allAmtProfilesToReturn.Add(new AmtProfileSummary
                {
                    AmtProfileId = y.ProfileId,
                    Description = y.Description,
                    Name = y.Name,
                    TenantId = y.TenantId.ToString()
                });
            });
            result.Success = true;
            result.Result = allAmtProfilesToReturn;
            return result;
        }

        /// <summary>
        /// Finds a profile by id by loading all of the tenant's profiles and filtering in memory.
        /// Any failure of that load, including a failed 802.1X lookup on an unrelated profile, is
        /// returned unchanged.
        /// </summary>
        public OperationResult GetAMTProfileById(Guid tenantId, int amtProfileId)
        {
            var operationResult = GetAMTPRofiles(tenantId);
            if (operationResult.Success)
            {
                var amtprofile = (operationResult.Result as List<AMTProfile>)
                    .FirstOrDefault(x => x.ProfileId == amtProfileId);
                if (amtprofile == null)
                {
                    return new OperationResult
                    {
                        Success = false,
                        Message = "No Amt profile with the input Amt Profile Id found"
                    };
                }

                return new OperationResult
                {
                    Success = true,
                    Result = amtprofile
                };
            }

            return operationResult;
        }

        /// <summary>
        /// Reports in Result whether any of the tenant's profiles has a wired 802.1X lookup key
        /// equal to the given setup id. Success is true whenever the check could be made.
        /// </summary>
        public OperationResult CheckIf802_1XSetupIsLinkedToAMTProfile(int _802_1XSetupId, Guid tenantId)
        {
            OperationResult result = new OperationResult();
            bool exists = false;
            try
            {
                
                OperationResult AMTProfileFetchResult = GetAMTPRofiles(tenantId);
                
                if (!AMTProfileFetchResult.Success)
                {
                    // Only failures coming from a caught exception are escalated. A failure such
                    // as "No records retrieved from db." falls through with exists still false, so
                    // a tenant with no profiles reports the setup as not linked.
                    if (AMTProfileFetchResult.Message.Contains("Unexpected exception"))
                    {
                        throw new Exception(AMTProfileFetchResult.Message);
                    }
                }
                else
                {
                    exists = (AMTProfileFetchResult.Result as List<AMTProfile>).Where(ap => ap.Wired802_1XSettings != null && ap.Wired802_1XSettings._802_1Setup_DBLookupKey != null
                        && (int)ap.Wired802_1XSettings._802_1Setup_DBLookupKey == _802_1XSetupId).Count() > 0;
                }

                result.Success = true;
                result.Result = exists;
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.CheckIf802_1XSetupIsLinkedToAMTProfile: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Adds or edits a WiFi setup. A null SetupId adds a new one. On success, Result is the raw
        /// first cell of the procedure's single-column result, which AddUpdateAMTProfile casts to
        /// int as the setup id.
        /// </summary>
        public OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId)
        {
            OperationResult result = new OperationResult();

            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(AddWiFiSetupSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@Name", wifisetup.SetupName),
                    new SqlParameter("@SerializedData", SerializeUtils.JSONSeliazeObject(wifisetup)),
                    new SqlParameter("@UserId", UserId),
                    new SqlParameter("@SetupId", SetupId ?? (object)DBNull.Value)
                }))
                {
                    if (dt.Columns.Count > 1)
                    {
                        result = MeshDatabase.ProcessDbResult(dt);
                    }
                    else
                    {
                        result.Success = true;
                        result.Result = dt.Rows[0][0];
                    }
                }

            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.AddUpdateWiFiSetup: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Deletes a WiFi setup by id. It follows the same rule as DeleteAMTProfile: only a
        /// negative DbReturn in the first row is a failure, and anything else is success with
        /// Result 0.
        /// </summary>
        public OperationResult DeleteWiFiSetup(int setupId)
        {
            OperationResult result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(RemoveWifiSetupSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@SetupId", setupId)
                }))
                {
                    if (dt.Rows.Count > 0 && dt.Rows[0]["DbReturn"] != null && (int)dt.Rows[0]["DbReturn"] < 0)
                    {
                        result = MeshDatabase.ProcessDbResult(dt);
                    }
                    else
                    {
                        result.Success = true;
                        result.Result = 0;
                    }
                }

            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.DeleteWiFiSetup: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Loads all WiFi setups of a tenant with decrypted passphrases and their 802.1 setups
        /// attached. Result is a List&lt;WiFiSetup&gt;, and a tenant with none gives a failed "No
        /// records" result.
        /// </summary>
        public OperationResult GetWiFiSetups(Guid tenantId)
        {
            OperationResult result = new OperationResult();
            try
            {
                List<WiFiSetup> setupList = new List<WiFiSetup>();
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetWiFiSetupsSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId)
                }))
                {
                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            WiFiSetup setup = new WiFiSetup();
                            setup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                            setup.SetupId = (int)row["SetupId"];
                            // The passphrase is replaced in place by its decrypted form, so the
                            // setups returned here hold the plain value.
                            setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                            setupList.Add(setup);
                        }

                        // The 802.1 setups are loaded in one batch for the whole list, and a
                        // failure there replaces the result entirely.
                        var _802_1XLoadTask = Load802_1Setups(ref setupList);
                        if (!_802_1XLoadTask.Success)
                        {
                            return _802_1XLoadTask;
                        }

                        result.Success = true;
                        result.Result = setupList;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "No records retrieved from db.";
                    }
                }
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Loads WiFi setups by id in one query by passing the ids as a table-valued parameter. The
        /// GetAMTProfile methods call it with a profile's WiFiSetupLookupKeys and keep their own
        /// setups if it fails.
        /// </summary>
        public OperationResult GetWiFiSetupsByIds(List<object> list)
        {
            OperationResult result = new OperationResult();
            try
            {
                List<WiFiSetup> setupList = new List<WiFiSetup>();
                using (DataTable _UDT = new DataTable())
                {
                    #region datatable
                    // The table needs a single int column to match the dbo.IntegerList_TVP type.
                    // Each key is added as a row, so a key that cannot be stored as an int, or a
                    // null list, throws and is caught below as a failed result.
                    _UDT.Columns.Add("Value", typeof(int));
                    foreach (var k in list)
                    {
                        _UDT.Rows.Add(k);
                    }
                    #endregion

                    using (DataTable dt = WebTools.ExecuteDataTableSql(GetWiFiSetupByIdSpName, null, new List<SqlParameter>
                    {
                        new SqlParameter("@list", SqlDbType.Structured)
                        {
                            TypeName = "dbo.IntegerList_TVP",
                            Value = _UDT
                        }
                    }))
                    {
                        if (dt.Rows.Count > 0)
                        {
                            foreach (DataRow row in dt.Rows)
                            {
                                WiFiSetup setup = new WiFiSetup();
                                setup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                                setup.SetupId = (int)row["SetupId"];
                                setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                                setupList.Add(setup);
                            }

                            var _802_1XLoadTask = Load802_1Setups(ref setupList);
                            if (!_802_1XLoadTask.Success)
                            {
                                return _802_1XLoadTask;
                            }

                            result.Success = true;
                            result.Result = setupList;
                        }
                        else
                        {
                            result.Success = false;
                            result.Message = "No records retrieved from db.";
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }
            return result;
        }

        /// <summary>
        /// Attaches each WiFi setup's 802.1 setup using one repository call for all distinct lookup
        /// keys. Setups without a key are left alone. If no setup has a key, it returns success
        /// with a null Result and makes no call.
        /// </summary>
        private OperationResult Load802_1Setups(ref List<WiFiSetup> setupList)
        {
            var result = new OperationResult { Success = true };
            if (setupList.Count > 0 && setupList.Any(s => s._802_1_SetupLookupKey != null))
            {
                // Maps each 802.1 setup id to the index of the first WiFi setup that refers to it, with
                // the loaded setup filled in later. Example: setups [A(key 7), B(no key), C(key
                // 9)] give {7: (0, null), 9: (2, null)}.
                var _802_1DictionaryUpdateList = new Dictionary<int, KeyValuePair<int, _802_1Setup>>(); //Setup Id, { wifiSetupListIndex, Setup.value}

                for (int i = 0; i < setupList.Count; i++)
                {
                    if (setupList[i]._802_1_SetupLookupKey != null && !_802_1DictionaryUpdateList.ContainsKey((int)setupList[i]._802_1_SetupLookupKey))
                        _802_1DictionaryUpdateList.Add((int)setupList[i]._802_1_SetupLookupKey, new KeyValuePair<int, _802_1Setup>(i, null));
                }

                // The distinct ids are fetched in a single call. A failed call is returned as is,
                // and the WiFi setups keep their current RSN802_1_Setup values.
                result = _RSN802_1SetupRepository.Get802_1SetupListBySetupId(_802_1DictionaryUpdateList.Keys.ToList());
                if (result.Success && result.Result != null)
                {
                    // Each returned setup is stored under its SetupId, and the index recorded
                    // earlier is kept.
                    foreach (_802_1Setup i in (List<_802_1Setup>)result.Result)
                    {
                        _802_1DictionaryUpdateList[i.SetupId] = new KeyValuePair<int, _802_1Setup>(_802_1DictionaryUpdateList[i.SetupId].Key, i);
                    }

                    // A WiFi setup whose 802.1 id was not returned gets null here, because its
                    // dictionary entry still holds the null placeholder.
                    foreach (var w in setupList)
                    {
                        if (w._802_1_SetupLookupKey != null)
                            w.RSN802_1_Setup = _802_1DictionaryUpdateList[(int)w._802_1_SetupLookupKey].Value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loads one WiFi setup by tenant and name, using only the first row, decrypts its
        /// passphrase and attaches its 802.1 setup by id and tenant. A missing 802.1 setup or a
        /// failure loading it returns that failure instead of the WiFi setup.
        /// </summary>
        public OperationResult GetWiFiSetup(Guid tenantId, string name)
        {
            OperationResult result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetWiFiSetupSpName, null, new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@SetupName", name)
                }))
                {
                    if (dt.Rows.Count > 0)
                    {
                        var row = dt.Rows[0];
                        WiFiSetup setup = new WiFiSetup();
                        setup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                        setup.SetupId = (int)row["SetupId"];
                        setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);

                        if (setup._802_1_SetupLookupKey != null)
                        {
                            OperationResult _802_1XLoadTask = _RSN802_1SetupRepository.Get802_1SetupById((int)setup._802_1_SetupLookupKey, tenantId);
                            if (!_802_1XLoadTask.Success)
                            {
                                return _802_1XLoadTask;
                            }
                            setup.RSN802_1_Setup = (_802_1Setup)_802_1XLoadTask.Result;
                        }

                        result.Success = true;
                        result.Result = setup;
                    }
                    else
                    {
                        result.Success = false;
                        // This message differs from the "No records retrieved from db." text used
                        // elsewhere, so checks that match on that text do not treat this case as
                        // empty.
                        result.Message = "No WiFi Setup found with provided data.";
                    }
                }
            }
            catch (Exception exp)
            {
                result.Success = false;
                result.Message = $"AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}";
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exp.Message} StackTrace: {exp.StackTrace}");
            }

            return result;
        }
    }
}
