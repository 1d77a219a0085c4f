/*
 * Stores and reads AMT profiles and their WiFi setups by running stored procedures, and returns
 * outcomes as OperationResult values; most methods catch exceptions and log them instead of
 * rethrowing. Saving a profile first saves each of its WiFi setups, writes the returned ids back
 * into the setups, and stores their lookup keys in the profile before the profile is serialized to
 * JSON. Reading a profile deserializes that JSON, reattaches WiFi setups by those keys and, for
 * the tenant-wide list, the wired 802.1X setup through the 802.1 repository built in the
 * constructor. Read WiFi setups have their passphrase decrypted and their own 802.1X setups
 * attached in one batch. Lookups by id, summary listings and link checks all load every profile of
 * a tenant and filter in memory.
 */
using TaldaVel.MeshAgent;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.DataAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// Callers must check Success on the returned OperationResult, because failures from the
    /// database, from deserialization and from missing rows come back in the result, not as
    /// exceptions.
    /// </summary>
    public class AMTProfileRepository : IAMTProfileRepository
    {

        #region StoreProcedure names
        /// <summary>
        /// Each name is passed to WebTools.ExecuteDataTableSql. The profile-by-name constant and
        /// the name-check constant name the same procedure; the two name-check methods pass that
        /// procedure name as a literal.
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

        #endregion StoreProcedure names

        /// <summary>
        /// Serves both the wired 802.1X setup of a profile (by single id) and the 802.1X setups of
        /// WiFi setups (by batch of ids).
        /// </summary>
        private I802_1Repository _RSN802_1SetupRepository { get; set; }

        public AMTProfileRepository()
        {
            // Created here with no way to pass in another implementation, so every instance of
            // this repository talks to the 802.1 setup store directly.
            _RSN802_1SetupRepository = new _802_1SetupRepository();
        }

        /// <summary>
        /// A null profileId is sent as DBNull so the procedure inserts; a value makes it edit that
        /// profile. The passed profile is mutated: its WiFi setups receive their saved ids and its
        /// lookup-key list is replaced.
        /// </summary>
        public OperationResult AddUpdateAMTProfile(AMTProfile profile,Guid UserId, int? profileId = null)
        {
            var result = new OperationResult();

            try
            {
                var settingIds = new List<object>();

                // With zero WiFi setups this block is skipped, so whatever WiFiSetupLookupKeys the
                // profile already carries is serialized unchanged.
                if (profile.WiFiConnectionSettings.WiFiSetups.Count > 0)
                {
                    foreach (var setup in profile.WiFiConnectionSettings.WiFiSetups)
                    {
                        int? SetupId = null;
                        // A SetupId of 0 or below is treated as a new setup and sent as null; for
                        // example, a setup with id 12 is edited while one with id 0 is inserted.
                        if (setup.SetupId > 0)
                        {
                            SetupId = setup.SetupId;
                        }
                        // Setups are saved one at a time before the profile. If a later setup
                        // fails, the earlier ones stay saved while the profile is not written.
                        OperationResult opResult = AddUpdateWiFiSetup(setup, profile.TenantId, SetupId, UserId);
                        if (opResult.Success)
                        {
                            // The cast needs the first cell returned by AddUpdateWiFiSetup to hold
                            // a boxed int; any other type throws and lands in the catch below.
                            setup.SetupId = (int)opResult.Result;
                            settingIds.Add(setup.GetLookupSettings().KeyValue);
                        }
                        else
                        {
                            // Throwing stops the loop and skips the profile save; the catch turns
                            // it into a failed result whose message embeds the setup's message.
                            throw new Exception(opResult.Message);
                        }
                    }

                    // The key list is rebuilt from scratch, so keys of setups removed from the
                    // profile are dropped from the stored JSON.
                    profile.WiFiConnectionSettings.WiFiSetupLookupKeys = settingIds;
                }
                // Serialization comes after the keys are set so the stored JSON carries them;
                // reads use those keys to fetch the setups back.
                var amtProfileData = SerializeUtils.JSONSeliazeObject(profile);

                using (DataTable dt = WebTools.ExecuteDataTableSql(AddAMTProfileSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                {  
                        new System.Data.SqlClient.SqlParameter("@TenantId",profile.TenantId),
                        new System.Data.SqlClient.SqlParameter("@Name",profile.Name),
                        new System.Data.SqlClient.SqlParameter("@Description",profile.Description),
                        new System.Data.SqlClient.SqlParameter("@SerializedData",amtProfileData),
                        new System.Data.SqlClient.SqlParameter("@UserId",UserId),
                        new System.Data.SqlClient.SqlParameter("ProfileId",profileId == null ? DBNull.Value : (object)profileId),
                }))
                {
                    // More than one column means the procedure returned a status row, which
                    // ProcessDbResult turns into the result; a single column carries the profile
                    // id in its first cell. An empty single-column table throws on Rows[0] and is
                    // reported through the catch.
                    if (dt.Columns.Count > 1)
                    {
                        result = MeshDatabase.ProcessDbResult(dt);
                    }
                    else
                    {
                        result.Success = true;
                        result.Result = (int)dt.Rows[0][0];
                    }
                }
            }
            catch (Exception ex)
            {
                // The message holds the exception text and stack trace for the caller, and the
                // same details are logged.
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.AddAMTProfile: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return result;
        }

        /// <summary>
        /// Removes by id alone, with no tenant check; DeleteAMTProfileByIdAndTenantId adds that
        /// check first.
        /// </summary>
        public OperationResult DeleteAMTProfile(int profileid)
        {
            var result = new OperationResult();

            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(RemoveAMTProfileSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                        {
                         new System.Data.SqlClient.SqlParameter("@ProfileId",profileid)
                        }))
                {
                    // Only a negative DbReturn in the first row counts as a database-reported
                    // failure. An empty table, or a zero or positive DbReturn, is treated as
                    // success.
                    if (dt.Rows.Count > 0 && dt.Rows[0]["DbReturn"] != null && (int)dt.Rows[0]["DbReturn"] < 0)
                    {
                        result = MeshDatabase.ProcessDbResult(dt);
                    }
                    else
                    {
                        // Result is fixed at 0 on success; it does not report how many rows were
                        // removed.
                        result.Success = true;
                        result.Result = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.DeleteAMTProfile: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return result;
        }
        public OperationResult DeleteAMTProfileByIdAndTenantId(int profileId, Guid tenantId)
        {
            var result = new OperationResult();
            // The lookup loads every profile of the tenant and matches by id, so a profile id that
            // belongs to another tenant is not found and nothing is deleted.
            var profileResult = GetAMTProfileById(tenantId, profileId);
            if (!profileResult.Success)
            {
                result.Success = false;
                result.Message = profileResult.Message;
                // Any lookup failure, including a database error, is reported as Nothing with
                // the lookup's message.
                result.Result = DbReturn.Nothing;
                return result;
            }
            // Deletion only runs after the profile was found in this tenant.
            result = DeleteAMTProfile(profileId);
            return result;
        }

        /// <summary>
        /// Returns the profile whose row comes first for the tenant and name. Unlike
        /// GetAMTPRofiles, this does not attach the wired 802.1X setup.
        /// </summary>
        public OperationResult GetAMTProfile(Guid tenantId, string profileName)
        {
            var result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetAMTProfileSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {
                        new System.Data.SqlClient.SqlParameter("@TenantId",tenantId),
                        new System.Data.SqlClient.SqlParameter("@Name",profileName)
                    }))

                {
                    // An empty result is reported as failure with the shared "No records retrieved
                    // from db." message, which some callers test for by text.
                    if (dt.Rows.Count > 0)
                    {
                        AMTProfile profile = new AMTProfile();
                        // JSONDeserializeObject receives a fresh instance and returns the filled
                        // object, which is cast back to AMTProfile.
                        profile = (AMTProfile)SerializeUtils.JSONDeserializeObject(profile, dt.Rows[0]["SerializedData"].ToString());
                        // The id column overrides any id inside the JSON, because an inserted
                        // profile is serialized before the database assigns its id.
                        profile.ProfileId = (int)dt.Rows[0]["ProfileId"];
                        // If the WiFi lookup fails, for example because no key matches or the key
                        // list is null, the profile keeps whatever WiFiSetups its JSON held and
                        // the overall result still succeeds.
                        var wifiSetupResult = GetWiFiSetupsByIds(profile.WiFiConnectionSettings.WiFiSetupLookupKeys);
                        if (wifiSetupResult.Success)
                        {
                            profile.WiFiConnectionSettings.WiFiSetups = (List<WiFiSetup>)wifiSetupResult.Result;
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

            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.GetAMTProfile: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }



            return result;
        }

        /// <summary>
        /// Builds the full list for a tenant. GetAll, GetAMTProfileById,
        /// DeleteAMTProfileByIdAndTenantId and CheckIf802_1XSetupIsLinkedToAMTProfile all depend on
        /// this method.
        /// </summary>
        public OperationResult GetAMTPRofiles(Guid tenantId)
        {

            var profilesResult = new List<AMTProfile>();
            var result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetAMTProfilesSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {
                        new System.Data.SqlClient.SqlParameter("@TenantId",tenantId),
                    }))

                {
                    if (dt.Rows.Count > 0)
                    {

                        // Every row is deserialized and enriched in turn; an exception in any row,
                        // such as bad JSON, fails the whole list through the catch.
                        foreach (DataRow row in dt.Rows)
                        {
                            AMTProfile profile = new AMTProfile();
                            profile = (AMTProfile)SerializeUtils.JSONDeserializeObject(profile, row["SerializedData"].ToString());
                            profile.ProfileId = (int)row["ProfileId"];
                            var wifiSetupResult = GetWiFiSetupsByIds(profile.WiFiConnectionSettings.WiFiSetupLookupKeys);
                            if (wifiSetupResult.Success)
                            {
                                profile.WiFiConnectionSettings.WiFiSetups = (List<WiFiSetup>)wifiSetupResult.Result;
                            }
                            // Only profiles that have wired settings and a stored 802.1X key get
                            // their Setup object filled; the others keep their deserialized
                            // values.
                            if (profile.Wired802_1XSettings != null && profile.Wired802_1XSettings._802_1Setup_DBLookupKey != null)
                            {
                                // The tenant id read from the profile's own JSON is passed, not
                                // the tenantId argument.
                                var _802_1SetupResult = _RSN802_1SetupRepository.Get802_1SetupById((int)profile.Wired802_1XSettings._802_1Setup_DBLookupKey, profile.TenantId);
                                // A failed 802.1X lookup for any one profile abandons the whole
                                // list and returns the 802.1 repository's result as is.
                                if (!_802_1SetupResult.Success) { return _802_1SetupResult; }
                                profile.Wired802_1XSettings.Setup = (MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems._802_1Setup)_802_1SetupResult.Result;
                            }
                            profilesResult.Add(profile);
                        }
                        result.Success = true;
                        result.Result = profilesResult;
                    }
                    else
                    {
                        // A tenant with no profiles yields failure, not an empty list; GetAll
                        // turns this into an empty summary list with Success false.
                        result.Success = false;
                        result.Message = "No records retrieved from db.";
                    }
                }


            }

            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.GetAMTProfiles: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return result;
        }

        /// <summary>
        /// Success is set to true only when a profile with this name already exists for the tenant.
        /// With no match, Success is left at the OperationResult default and Message stays empty.
        /// </summary>
        public OperationResult IsAMTProfileNameOk(Guid tenantId, string profileName)
        {
            var result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql("[Manageability].[AMTProfile_SelectByTenantIdAndName]", null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {
                        new System.Data.SqlClient.SqlParameter("@TenantId",tenantId),
                        new System.Data.SqlClient.SqlParameter("@Name",profileName)
                    }))
                {
                    // Any returned row counts as a match; the row's contents are not read.
                    if (dt.Rows.Count > 0 && dt.Columns.Count > 0)
                    {
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.IsAMTProfileNameOk: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return result;
        }
        /// <summary>
        /// Success is set only when a profile with profileName exists and its stored name differs
        /// from oldName. For example, renaming "A" to "B" while "B" exists sets it, while saving
        /// "A" under its own name "A" does not.
        /// </summary>
        public OperationResult IsAMTEditProfileNameOk(Guid tenantId, string profileName, string oldName)
        {
            var result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql("[Manageability].[AMTProfile_SelectByTenantIdAndName]", null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {
                        new System.Data.SqlClient.SqlParameter("@TenantId",tenantId),
                        new System.Data.SqlClient.SqlParameter("@Name",profileName)
                    }))
                {
                    if (dt.Rows.Count > 0 && dt.Columns.Count > 0)
                    {
                        // The comparison uses the Name inside the stored JSON, not a column value,
                        // and only the first returned row is checked.
                        var deserprofile = (AMTProfile)SerializeUtils.JSONDeserializeObject(new AMTProfile(), dt.Rows[0]["SerializedData"].ToString());
                        // The check uses plain string inequality, so it is case-sensitive.
                        if (deserprofile.Name != oldName)
                        {
                            result.Success = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.IsAMTProfileNameOk: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return result;
        }

        /// <summary>
        /// On success, Result is a Dictionary of node id bytes to mesh name;
        /// GetMeshesByProfileIdAndTenantId casts it back to that type.
        /// </summary>
        public OperationResult GetMeshesByProfileId(int profileId)
        {
            var result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetMeshesByProfileIdSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {  
                        new System.Data.SqlClient.SqlParameter("@ProfileId",profileId)
                }))
                {
                    if (dt.Rows.Count > 0)
                    {

                        // NodeId and Name mapping
                        Dictionary<byte[], string> selectedEndpointGroupsDictionary = new Dictionary<byte[], string>();
                        // Each row's NodeID is a separate array, and byte[] keys compare by
                        // reference, so Add never rejects repeated ids. A lookup with a new array
                        // finds nothing; callers enumerate the entries instead.
                        foreach (DataRow row in dt.Rows)
                        {
                            selectedEndpointGroupsDictionary.Add((byte[])row["NodeID"], (string)row["Name"]);
                        }
                        result.Success = true;
                        result.Result = selectedEndpointGroupsDictionary;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "No records retrieved from db.";
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.GetMeshesByProfileId: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return result;
        }

        /// <summary>
        /// Returns an empty assignment set when the profile is on no mesh, null on any other lookup
        /// failure, and otherwise the count of all meshes plus the subset the user can access.
        /// </summary>
        public AmtProfileToEndpointGroupsAssignments GetMeshesByProfileIdAndTenantId(int profileId, Guid tenantId, Guid userId, out string errorMessage)
        {
            errorMessage = "";
            AmtProfileToEndpointGroupsAssignments assignments = new AmtProfileToEndpointGroupsAssignments();
            var profileMeshResult = GetMeshesByProfileId(profileId);
            if (!profileMeshResult.Success)
            {
                errorMessage = profileMeshResult.Message;
                // The "no records" case is matched by message text; errorMessage is still filled
                // even though an empty assignment set is returned, so callers cannot treat a
                // non-empty errorMessage as failure.
                if (profileMeshResult.Message.Contains("No records retrieved from db"))
                {
                    return assignments;
                }
                return null;
            }
            // The user's accessible groups are fetched once, outside the loop, and this call is
            // outside any try block, so its exceptions reach the caller.
            var accessibleEndpointGroups = new EndpointGroupManager().GetEndpointGroupListByUserId(userId);
            foreach (var mesh in (Dictionary<byte[], string>)profileMeshResult.Result)
            {
                // The count includes every mesh, including ones the user cannot see. For example,
                // a profile on 3 meshes with 1 accessible gives EndpointGroupCount 3 and one
                // listed group.
                assignments.EndpointGroupCount++;
                // Node ids are turned to hex text with MeshUtils.BytesToHex and compared with the
                // group Id strings exactly.
                if (accessibleEndpointGroups.Any(x => x.Id == MeshUtils.BytesToHex(mesh.Key)))
                {
                    assignments.AccessibleEndpointGroups.Add(new AccessibleEndpointGroup { Name = mesh.Value, EndpointGroupId = MeshUtils.BytesToHex(mesh.Key) });
                }
            }
            return assignments;
        }
        /// <summary>
        /// Returns lightweight summaries; the TenantId is sent as text from the Guid in each
        /// profile's JSON.
        /// </summary>
        public OperationResult GetAll(Guid tenantId)
        {
            var operationResult = new OperationResult();
            var allAmtProfilesToReturn = new List<AmtProfileSummary>();

            var getProfilesResult = GetAMTPRofiles(tenantId);
            // Every failure, including a tenant that has no profiles, returns Success false with
            // an empty list in Result, so callers can still cast Result to a list.
            if (!getProfilesResult.Success)
            {
                operationResult.Success = false;
                operationResult.Message = getProfilesResult.Message;
                operationResult.Result = new List<AmtProfileSummary>();
                return operationResult;
            }
           
            var _allAmtProfiles = (List<AMTProfile>)getProfilesResult.Result;
            _allAmtProfiles.ForEach(y => allAmtProfilesToReturn.Add(new AmtProfileSummary { AmtProfileId = y.ProfileId, Description = y.Description, Name = y.Name, TenantId = y.TenantId.ToString() }));
            operationResult.Success = true;
            operationResult.Result = allAmtProfilesToReturn;
            return operationResult;
        }

        /// <summary>
        /// Loads all of the tenant's profiles, with WiFi and 802.1X data, only to pick one, so its
        /// cost grows with the number of profiles the tenant has.
        /// </summary>
        public OperationResult GetAMTProfileById(Guid tenantId, int amtProfileId)
        {
            var _allAmtProfilesResult = GetAMTPRofiles(tenantId);
            if (_allAmtProfilesResult.Success)
            {
                var allProfiles = (List<AMTProfile>)_allAmtProfilesResult.Result;
                // If ids repeat, the first match in database row order is returned.
                var profileToReturn = allProfiles.FirstOrDefault(x => x.ProfileId == amtProfileId);
                if (profileToReturn == null)
                {
                    return new OperationResult { Success = false, Message = "No Amt profile with the input Amt Profile Id found" };
                }
                return new OperationResult { Success = true, Result = profileToReturn };

            }
            else
            {
                // The failure from the list load is passed through unchanged, so a tenant with no
                // profiles reports "No records retrieved from db." rather than the not-found
                // message.
                return _allAmtProfilesResult;
            }

        }
        /// <summary>
        /// On success, Result is a bool telling whether any profile of the tenant uses this 802.1X
        /// setup id for its wired settings.
        /// </summary>
        public OperationResult CheckIf802_1XSetupIsLinkedToAMTProfile(int _802_1XSetupId, Guid tenantId)
        {
            var result = new OperationResult();
            bool isSetupLinkedToAMProfile = false;

            try
            {
                var allAMTProfilesResult = GetAMTPRofiles(tenantId);
                if (!allAMTProfilesResult.Success)
                {
                    // Only failures whose message contains "Unexpected exception" are rethrown.
                    // Others, such as a tenant with no profiles or an 802.1 lookup failure with a
                    // different message, fall through and report Success true with Result false.
                    if (allAMTProfilesResult.Message.Contains("Unexpected exception"))
                    {
                        throw new Exception(allAMTProfilesResult.Message);
                    }
                }
                else
                {

                    // Profiles without wired settings or without a stored key are skipped; for
                    // example, keys 4 and null checked against id 4 give true.
                    isSetupLinkedToAMProfile = ((List<AMTProfile>)allAMTProfilesResult.Result).Where(ap => ap.Wired802_1XSettings != null && ap.Wired802_1XSettings._802_1Setup_DBLookupKey != null && (int)ap.Wired802_1XSettings._802_1Setup_DBLookupKey == _802_1XSetupId).Count() > 0;
                }
                result.Success = true;
                result.Result = isSetupLinkedToAMProfile;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.CheckIf802_1XSetupIsLinkedToAMTProfile: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return result;
        }

        /// <summary>
        /// Sends a null SetupId as DBNull to insert, or the given id to edit. On success, Result
        /// holds the raw first cell, which AddUpdateAMTProfile casts to int.
        /// </summary>
        public OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId)
        {
            var result = new OperationResult();

            try
            {
                // The setup is serialized as passed in, with no encryption step here; the read
                // methods call GetDecryptedString on Passphrase after deserializing.
                var wifiSetupData = SerializeUtils.JSONSeliazeObject(wifisetup);

                using (DataTable dt = WebTools.ExecuteDataTableSql(AddWiFiSetupSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {  
                        new System.Data.SqlClient.SqlParameter("@TenantId",tenantId),
                        new System.Data.SqlClient.SqlParameter("@Name",wifisetup.SetupName),
                        new System.Data.SqlClient.SqlParameter("@SerializedData",wifiSetupData),
                        new System.Data.SqlClient.SqlParameter("@UserId",UserId),
                        new System.Data.SqlClient.SqlParameter("@SetupId",SetupId == null ? DBNull.Value : (object)SetupId),
                    }))
                {
                    // Same column-count rule as the profile save: more than one column is a status
                    // row for ProcessDbResult, and a single column holds the new or edited id.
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
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.AddUpdateWiFiSetup: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return result;
        }

        /// <summary>
        /// Removes by id alone, with no tenant check, and reports success unless the first row
        /// carries a negative DbReturn.
        /// </summary>
        public OperationResult DeleteWiFiSetup(int setupId)
        {
            var result = new OperationResult();

            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(RemoveWifiSetupSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                        {
                         new System.Data.SqlClient.SqlParameter("@SetupId",setupId)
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
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.DeleteWiFiSetup: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return result;
        }
        /// <summary>
        /// On success, Result is a List of WiFiSetup with passphrases decrypted and 802.1X setups
        /// attached. No setups for the tenant is a failure, not an empty list.
        /// </summary>
        public OperationResult GetWiFiSetups(Guid tenantId)
        {
            var result = new OperationResult();
            try
            {
                List<WiFiSetup> setupList = new List<WiFiSetup>();
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetWiFiSetupsSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {
                        new System.Data.SqlClient.SqlParameter("@TenantId",tenantId),
                    }))

                {
                    if (dt.Rows.Count > 0)
                    {

                        //deserialize wifi settings
                        foreach (DataRow row in dt.Rows)
                        {
                            WiFiSetup setup = new WiFiSetup();
                            // The JSON in SerializedData fills a fresh WiFiSetup, and the cast
                            // recovers the concrete type.
                            setup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                            // The id column overrides the JSON, because an inserted setup is
                            // serialized before its id exists.
                            setup.SetupId = (int)row["SetupId"];
                            // Passphrase is replaced in place with its decrypted form, so the
                            // returned objects hold plain text passphrases.
                            setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                            setupList.Add(setup);
                        }
                        // All 802.1X setups are fetched in one batch after every row is read; a
                        // failure returns the 802.1 result and discards the list built so far.
                        var _802_1Setups = Load802_1Setups(ref setupList);
                        if (!_802_1Setups.Success)
                        {
                            return _802_1Setups;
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

            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return result;
        }

        /// <summary>
        /// Fetches setups for a list of ids and enriches them as GetWiFiSetups does. A null list
        /// throws in the loop and is reported as a failed result.
        /// </summary>
        public OperationResult GetWiFiSetupsByIds(List<object> list)
        {
            var result = new OperationResult();
            try
            {
                List<WiFiSetup> setupList = new List<WiFiSetup>();
                using (var table = new DataTable())
                {
                    // The single int column must match the table type named in the parameter
                    // below, which the procedure reads as its list of ids.
                    table.Columns.Add("Value", typeof(int));
                    foreach (var id in list)
                    {
                        // Each object is converted to int when the row is added; a value that
                        // cannot convert throws and is reported through the catch.
                        table.Rows.Add(id);
                    }
                    // The table goes to the procedure as a table-valued parameter;
                    // SqlDbType.Structured with TypeName is required for that.
                    using (DataTable dt = WebTools.ExecuteDataTableSql(GetWiFiSetupByIdSpName, null,
                           new List<System.Data.SqlClient.SqlParameter>()
                        {
                        new System.Data.SqlClient.SqlParameter("@list", SqlDbType.Structured) { TypeName = "dbo.IntegerList_TVP", Value = table },
                        }))
                    {
                        // When no row comes back, the result is failure; the profile read methods
                        // then leave the deserialized WiFiSetups in place.
                        if (dt.Rows.Count > 0)
                        {

                            //deserialize wifi settings
                            foreach (DataRow row in dt.Rows)
                            {
                                WiFiSetup setup = new WiFiSetup();
                                setup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                                setup.SetupId = (int)row["SetupId"];
                                setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                                setupList.Add(setup);
                            }

                            // As in GetWiFiSetups, one batch call attaches the 802.1X setups, and
                            // its failure replaces the whole result.
                            var _802_1Setups = Load802_1Setups(ref setupList);
                            if (!_802_1Setups.Success)
                            {
                                return _802_1Setups;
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
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }
            return result;
        }

        /// <summary>
        /// Fills RSN802_1_Setup on every setup that carries an 802.1X key, using one repository
        /// call for all keys. It returns success without a call when the list is empty or has no
        /// keys. Otherwise it returns the repository's result, and on failure the setups are left
        /// unfilled.
        /// </summary>
        private OperationResult Load802_1Setups(ref List<WiFiSetup> setupList)
        {
            OperationResult getResult = new OperationResult() { Success = true };
            // The initial success result is what callers receive when there is nothing to look up.
            if (setupList.Count > 0)
            {
                // Skips the repository call entirely when no setup references an 802.1X setup.
                if (setupList.Any(s => s._802_1_SetupLookupKey != null))
                {
                    Dictionary<int, KeyValuePair<int, MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems._802_1Setup>> _802_1SetupDictionary = new Dictionary<int, KeyValuePair<int, _802_1Setup>>();
                    // Indexer assignment rather than Add, so repeated keys overwrite one entry
                    // instead of throwing.
                    for (int i = 0; i < setupList.Count; i++)
                    {
                        if (setupList[i]._802_1_SetupLookupKey != null)
                        {
                            // Maps 802.1X id to (index in setupList, fetched setup). For example,
                            // with A(key 7), B(no key) and C(key 9), the map is {7:(0,null),
                            // 9:(2,null)}. Setups sharing a key share one entry, and each
                            // setup is filled by its own key below.
                            _802_1SetupDictionary[(int)setupList[i]._802_1_SetupLookupKey] = new KeyValuePair<int, _802_1Setup>(i, null);
                        }
                    }

                    //Get _802_1setups by the keys contained in the dictionary keys 
                    getResult = _RSN802_1SetupRepository.Get802_1SetupListBySetupId(_802_1SetupDictionary.Keys.ToList());
                    // A success with a null Result is returned as success while the setups stay
                    // unfilled.
                    if (getResult.Success && getResult.Result != null)
                    {

                        // Each fetched setup replaces its key's entry by SetupId. A returned id
                        // that was not requested throws KeyNotFoundException, which is not caught
                        // here and reaches the caller's catch.
                        foreach (var _802_1_Setup in (List<_802_1Setup>)getResult.Result)
                        {

                            //assign _802_1_Setup to their correct setup objects using the keyvalue pair
                            _802_1SetupDictionary[_802_1_Setup.SetupId] = new KeyValuePair<int, _802_1Setup>(_802_1SetupDictionary[_802_1_Setup.SetupId].Key, _802_1_Setup);
                        }
                        //load back the _802_1Setups to the setupList, mutation of var objects are reflected back to the caller
                        foreach (var wifiSetup in setupList)
                        {
                            if (wifiSetup._802_1_SetupLookupKey != null)
                            {
                                // A key for which the repository returned no setup still maps to
                                // the null placeholder, so that setup gets a null RSN802_1_Setup.
                                wifiSetup.RSN802_1_Setup = _802_1SetupDictionary[(int)wifiSetup._802_1_SetupLookupKey].Value;
                            }
                        }
                    }

                }
            }
            return getResult;
        }
        /// <summary>
        /// Returns the first setup for the tenant and name, with passphrase decrypted and its
        /// 802.1X setup fetched by single id for the given tenant.
        /// </summary>
        public OperationResult GetWiFiSetup(Guid tenantId, string name)
        {
            var result = new OperationResult();
            try
            {
                using (DataTable dt = WebTools.ExecuteDataTableSql(GetWiFiSetupSpName, null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {
                        new System.Data.SqlClient.SqlParameter("@TenantId",tenantId),
                        new System.Data.SqlClient.SqlParameter("@SetupName",name),
                    }))

                {
                    // The empty case has its own message, "No WiFi Setup found with provided
                    // data.", instead of the shared no-records text.
                    if (dt.Rows.Count > 0)
                    {

                        //deserialize wifi settings
                        var row = dt.Rows[0];
                        WiFiSetup setup = new WiFiSetup();
                        setup = (WiFiSetup)SerializeUtils.JSONDeserializeObject(setup, row["SerializedData"].ToString());
                        setup.SetupId = (int)row["SetupId"];
                        setup.Passphrase = setup.GetDecryptedString(setup.Passphrase);
                        // Only setups with a stored key trigger the extra lookup; the others keep
                        // their deserialized RSN802_1_Setup.
                        if (setup._802_1_SetupLookupKey != null)
                        {
                            // Unlike the list methods, this uses a single-id lookup scoped to the
                            // tenantId argument.
                            var _802_1_DbResult = _RSN802_1SetupRepository.Get802_1SetupById((int)setup._802_1_SetupLookupKey, tenantId);
                            if (!_802_1_DbResult.Success)
                            {
                                return _802_1_DbResult;
                            }
                            setup.RSN802_1_Setup = (_802_1Setup)_802_1_DbResult.Result;
                        }
                        result.Success = true;
                        result.Result = setup;


                    }
                    else
                    {
                        result.Success = false;
                        // Here, with no matching row, Success is false and the message names the
                        // WiFi setup lookup, not the generic database text.
                        result.Message = "No WiFi Setup found with provided data.";
                    }
                }

            }

            catch (Exception ex)
            {
                result.Success = false;
                result.Message = string.Format("AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace);
                MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace));
            }

            return result;
        }
    }
}
