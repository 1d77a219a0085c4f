/*
 * Stores and loads AMT profiles and their WiFi setups through SQL Server stored procedures,
 * keeping each object as JSON in a SerializedData column alongside its tenant, name and numeric
 * id. Saving a profile first saves each WiFi setup to get its id, then keeps only those ids as
 * lookup keys inside the profile. Loading reverses this: it fetches the setups by id in one
 * table-valued call and attaches 802.1X setups through a separately held repository. Results
 * travel in OperationResult objects, and every method that runs a stored procedure itself catches
 * exceptions into Success false plus a log entry. Several methods build on GetAMTPRofiles, which
 * loads a tenant's whole profile list, and some callers tell an empty result from an error only by
 * matching message text.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.AccessRight.Repository;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.DataAccess;
using MeshWebCore.WebApi.Filters;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace MeshWebCore.WebApi.Models.Repositories
{
  /// <summary>
  /// Repository over the Manageability stored procedures; it holds no per-call state apart from the
  /// 802.1X repository created in the constructor, so one instance can serve repeated calls.
  /// </summary>
  public class AMTProfileRepository : IAMTProfileRepository
  {
    /// <summary>
    /// Stored procedure names for profiles, WiFi setups and mesh lookups; GetAMTProfileSpName and
    /// IsAMTProfileNameOkSpName name the same procedure.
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
    /// <summary>
    /// Resolves the 802.1X setups referenced by wired profile settings and by WiFi setups; both
    /// profile loading and WiFi setup loading depend on it.
    /// </summary>
    private I802_1Repository _RSN802_1SetupRepository;

    /// <summary>
    /// Builds its own _802_1SetupRepository instance, so there is no way to pass in a different
    /// I802_1Repository through this constructor.
    /// </summary>
    public AMTProfileRepository()
    {
      this._RSN802_1SetupRepository = (I802_1Repository) new _802_1SetupRepository();
    }

    /// <summary>
    /// Saves a profile and its WiFi setups; Result holds the profile id as an int on success. A
    /// null profileId is sent as DBNull, which the add/edit procedure receives instead of an id.
    /// </summary>
    public OperationResult AddUpdateAMTProfile(AMTProfile profile, Guid UserId, int? profileId = null)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        List<object> o = new List<object>();
        // WiFi setups are written before the profile so their ids exist when the profile's lookup
        // keys are serialized. When the list is empty, WiFiSetupLookupKeys is left exactly as the
        // caller supplied it.
        if (profile.WiFiConnectionSettings.WiFiSetups.Count > 0)
        {
          foreach (WiFiSetup setup in profile.WiFiConnectionSettings.WiFiSetups)
          {
            int? SetupId = new int?();
            // A SetupId of zero or less is treated as a new setup and sent as null; a positive id
            // edits the existing setup.
            if (setup.SetupId > 0)
              SetupId = new int?(setup.SetupId);
            // A failed setup save throws, and the outer catch turns that into the method's failure
            // result. Setups saved before the failing one stay written; this method does not undo
            // them.
            OperationResult wiFiSetup = this.AddUpdateWiFiSetup(setup, profile.TenantId, SetupId, UserId);
            if (wiFiSetup.Success)
            {
              // Writes the id returned by the procedure back into the caller's setup object, so a
              // later save of the same profile edits the setup instead of adding a duplicate.
              setup.SetupId = (int) wiFiSetup.Result;
              // Collects the key that GetLookupSettings exposes for each saved setup; these keys
              // are what GetWiFiSetupsByIds later reads back.
              o.Add(setup.GetLookupSettings().KeyValue);
            }
            else
              throw new Exception(wiFiSetup.Message);
          }
          // The collected key list replaces any lookup keys the profile already had, so setups
          // dropped from WiFiSetups are no longer referenced by this profile.
          profile.WiFiConnectionSettings.WiFiSetupLookupKeys = o;
        }
        // Boxing a null int? yields null, so the ?? turns a missing profileId into DBNull.Value.
        // ADO.NET omits a parameter whose Value is null, but it sends DBNull as a SQL NULL.
        using (DataTable dbReturnTable = WebTools.ExecuteDataTableSql("[Manageability].[AMTProfile_AddEdit]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@TenantId", (object) profile.TenantId),
          new SqlParameter("@Name", (object) profile.Name),
          new SqlParameter("@Description", (object) profile.Description),
          new SqlParameter("@SerializedData", (object) SerializeUtils.JSONSeliazeObject<AMTProfile>(profile)),
          new SqlParameter("@UserId", (object) UserId),
          new SqlParameter("ProfileId", (object) profileId ?? (object) DBNull.Value)
        }))
        {
          // A result with more than one column is read as a status row and passed to
          // ProcessDbResult. A single column is read as the saved profile's id.
          if (dbReturnTable.Columns.Count > 1)
            operationResult = MeshDatabase.ProcessDbResult(dbReturnTable);
          else
          {
            operationResult.Success = true;
            // Reads only the first cell. A single-column table with no rows throws here and ends
            // up in the catch as a failure.
            operationResult.Result = (object) (int) dbReturnTable.Rows[0][0];
          }
        }
      }
      catch (Exception ex)
      {
        // The message carries both the exception text and its stack trace, and the same text is
        // logged.
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.AddAMTProfile: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Runs the remove procedure by id alone, with no tenant check; DeleteAMTProfileByIdAndTenantId
    /// adds that check in front.
    /// </summary>
    public OperationResult DeleteAMTProfile(int profileid)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable dbReturnTable = WebTools.ExecuteDataTableSql("[Manageability].[AMTProfile_RemoveById]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@ProfileId", (object) profileid)
        }))
        {
          // Only a negative DbReturn in the first row counts as a failure and is handed to
          // ProcessDbResult. An empty table or a non-negative value both give Success true with
          // Result 0.
          if (dbReturnTable.Rows.Count > 0 && dbReturnTable.Rows[0]["DbReturn"] != null && (int) dbReturnTable.Rows[0]["DbReturn"] < 0)
            operationResult = MeshDatabase.ProcessDbResult(dbReturnTable);
          else
          {
            operationResult.Success = true;
            operationResult.Result = (object) 0;
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.DeleteAMTProfile: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Deletes only after confirming the profile is in this tenant's list, so an id belonging to
    /// another tenant fails with the lookup's message.
    /// </summary>
    public OperationResult DeleteAMTProfileByIdAndTenantId(int profileId, Guid tenantId)
    {
      OperationResult operationResult = new OperationResult();
      // The lookup loads every profile for the tenant, including WiFi and 802.1X setups, just to
      // confirm the id exists.
      OperationResult amtProfileById = this.GetAMTProfileById(tenantId, profileId);
      if (amtProfileById.Success)
        return this.DeleteAMTProfile(profileId);
      operationResult.Success = false;
      operationResult.Message = amtProfileById.Message;
      operationResult.Result = (object) default (DbReturn);
      return operationResult;
    }

    /// <summary>
    /// Loads one profile by tenant and name, restores its database id, and rebuilds its WiFiSetups
    /// list from the stored lookup keys.
    /// </summary>
    public OperationResult GetAMTProfile(Guid tenantId, string profileName)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable table = WebTools.ExecuteDataTableSql("[Manageability].[AMTProfile_SelectByTenantIdAndName]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@TenantId", (object) tenantId),
          new SqlParameter("@Name", (object) profileName)
        }))
        {
          if (table.Rows.Count > 0)
          {
            AMTProfile amtProfile = new AMTProfile();
            // Only the first row is used if the procedure returns more than one.
            AMTProfile profile = (AMTProfile) SerializeUtils.JSONDeserializeObject<AMTProfile>(amtProfile, table.Rows[0]["SerializedData"].ToString());
            // ProfileId comes from its own column rather than from the JSON, so the database id
            // always wins over whatever was serialized.
            profile.ProfileId = (int) table.Rows[0]["ProfileId"];
            // If the key lookup fails, for example because no setups match, the profile is still
            // returned with whatever WiFiSetups the JSON held. The failure message is dropped
            // here.
            OperationResult byIds = this.GetWiFiSetupsByIds((List<object>) profile.WiFiConnectionSettings.WiFiSetupLookupKeys);
            if (byIds.Success)
              profile.WiFiConnectionSettings.WiFiSetups = (List<WiFiSetup>) byIds.Result;
            operationResult.Success = true;
            operationResult.Result = (object) profile;
          }
          else
          {
            operationResult.Success = false;
            operationResult.Message = "No records retrieved from db.";
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.GetAMTProfile: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Loads all profiles for a tenant, each with its WiFi setups and any wired 802.1X setup
    /// attached. A tenant with no profiles gets Success false with the text "No records retrieved
    /// from db.", and other methods test for that text.
    /// </summary>
    public OperationResult GetAMTPRofiles(Guid tenantId)
    {
      List<AMTProfile> amtProfileList = new List<AMTProfile>();
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable dataTable = WebTools.ExecuteDataTableSql("[Manageability].[AMTProfile_SelectByTenantId]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@TenantId", (object) tenantId)
        }))
        {
          if (dataTable.Rows.Count > 0)
          {
            foreach (DataRow row in (InternalDataCollectionBase) dataTable.Rows)
            {
              AMTProfile amtProfile1 = new AMTProfile();
              // Each row is deserialized into a new AMTProfile, and its id is then taken from the
              // ProfileId column.
              AMTProfile amtProfile2 = (AMTProfile) SerializeUtils.JSONDeserializeObject<AMTProfile>(amtProfile1, row["SerializedData"].ToString());
              amtProfile2.ProfileId = (int) row["ProfileId"];
              OperationResult byIds = this.GetWiFiSetupsByIds((List<object>) amtProfile2.WiFiConnectionSettings.WiFiSetupLookupKeys);
              if (byIds.Success)
                amtProfile2.WiFiConnectionSettings.WiFiSetups = (List<WiFiSetup>) byIds.Result;
              // A wired 802.1X setup is fetched only when the settings object and its lookup key
              // are both present; otherwise Setup keeps its deserialized value.
              if (amtProfile2.Wired802_1XSettings != null && amtProfile2.Wired802_1XSettings._802_1Setup_DBLookupKey != null)
              {
                OperationResult operationResult1 = this._RSN802_1SetupRepository.Get802_1SetupById((int) amtProfile2.Wired802_1XSettings._802_1Setup_DBLookupKey, amtProfile2.TenantId);
                // One failing 802.1X lookup stops the whole listing and returns that failure.
                // Profiles already loaded in this call are discarded.
                if (!operationResult1.Success)
                  return operationResult1;
                amtProfile2.Wired802_1XSettings.Setup = (_802_1Setup) operationResult1.Result;
              }
              amtProfileList.Add(amtProfile2);
            }
            operationResult.Success = true;
            operationResult.Result = (object) amtProfileList;
          }
          else
          {
            operationResult.Success = false;
            operationResult.Message = "No records retrieved from db.";
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.GetAMTProfiles: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Success is true only when a profile with this name already exists for the tenant. A missing
    /// name or an exception both leave Success false; only an exception sets a message.
    /// </summary>
    public OperationResult IsAMTProfileNameOk(Guid tenantId, string profileName)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable dataTable = WebTools.ExecuteDataTableSql("[Manageability].[AMTProfile_SelectByTenantIdAndName]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@TenantId", (object) tenantId),
          new SqlParameter("@Name", (object) profileName)
        })) {
          // The column check adds nothing beyond the row check when the procedure returns a result
          // set; the row count is what decides the outcome.
          if (dataTable.Rows.Count > 0 && dataTable.Columns.Count > 0)
            operationResult.Success = true;
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.IsAMTProfileNameOk: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Success is true only when a profile named profileName exists and its stored Name differs
    /// from oldName. Example: renaming "A" to "B" when "B" exists gives true, while keeping the
    /// name "A" finds "A" itself and gives false.
    /// </summary>
    public OperationResult IsAMTEditProfileNameOk(Guid tenantId, string profileName, string oldName)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable dataTable = WebTools.ExecuteDataTableSql("[Manageability].[AMTProfile_SelectByTenantIdAndName]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@TenantId", (object) tenantId),
          new SqlParameter("@Name", (object) profileName)
        }))
        {
          // The name is compared against the deserialized JSON rather than a column, using C#
          // ordinal, case-sensitive string inequality.
          if (dataTable.Rows.Count > 0 && dataTable.Columns.Count > 0 && ((AMTProfile) SerializeUtils.JSONDeserializeObject<AMTProfile>(new AMTProfile(), dataTable.Rows[0]["SerializedData"].ToString())).Name != oldName)
            operationResult.Success = true;
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.IsAMTProfileNameOk: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Result maps each mesh's NodeID bytes to its name for meshes tied to the profile. No rows
    /// gives Success false with the shared "No records retrieved from db." text.
    /// </summary>
    public OperationResult GetMeshesByProfileId(int profileId)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable dataTable = WebTools.ExecuteDataTableSql("[dbo].[IntelAmtSetup_SelectMeshesByProfileId]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@ProfileId", (object) profileId)
        }))
        {
          if (dataTable.Rows.Count > 0)
          {
            // byte[] keys compare by reference, so this dictionary can be enumerated but not
            // searched with a freshly built array. Callers here only enumerate it.
            Dictionary<byte[], string> dictionary = new Dictionary<byte[], string>();
            foreach (DataRow row in (InternalDataCollectionBase) dataTable.Rows)
              dictionary.Add((byte[]) row["NodeID"], (string) row["Name"]);
            operationResult.Success = true;
            operationResult.Result = (object) dictionary;
          }
          else
          {
            operationResult.Success = false;
            operationResult.Message = "No records retrieved from db.";
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.GetMeshesByProfileId: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Counts every mesh tied to the profile, but lists only those that also appear in the user's
    /// endpoint groups. Example: three meshes with one visible to the user gives EndpointGroupCount
    /// 3 and one accessible entry.
    /// </summary>
    public AmtProfileToEndpointGroupsAssignments GetMeshesByProfileIdAndTenantId(int profileId, Guid tenantId, Guid userId, out string errorMessage)
    {
      errorMessage = "";
      AmtProfileToEndpointGroupsAssignments endpointGroupsAssignments = new AmtProfileToEndpointGroupsAssignments();
      OperationResult meshesByProfileId = this.GetMeshesByProfileId(profileId);
      if (!meshesByProfileId.Success)
      {
        errorMessage = meshesByProfileId.Message;
        // When nothing is tied to the profile, the result is an empty assignment object with the
        // message still set in errorMessage. Any other failure returns null, so callers must check
        // for null.
        return meshesByProfileId.Message.Contains("No records retrieved from db") ? endpointGroupsAssignments : (AmtProfileToEndpointGroupsAssignments) null;
      }
      // The user's groups are fetched once, before the loop, and then matched against every mesh.
      List<Mesh> endpointGroupListByUserId = new EndpointGroupManager((MeshServersCommon.code.AccessRight.Repository.IEndpointGroupRepository) null).GetEndpointGroupListByUserId(userId);
      foreach (KeyValuePair<byte[], string> keyValuePair in (Dictionary<byte[], string>) meshesByProfileId.Result)
      {
        // The count rises for every mesh, visible or not, so it can be larger than
        // AccessibleEndpointGroups.Count.
        ++endpointGroupsAssignments.EndpointGroupCount;
        // Matching converts the NodeID bytes to hex and compares the result with Mesh.Id as an
        // ordinary string.
        if (endpointGroupListByUserId.Any<Mesh>((Func<Mesh, bool>) (x => x.Id == TaldaVel.MeshAgent.MeshUtils.BytesToHex(keyValuePair.Key))))
          endpointGroupsAssignments.AccessibleEndpointGroups.Add(new AccessibleEndpointGroup()
          {
            Name = keyValuePair.Value,
            EndpointGroupId = TaldaVel.MeshAgent.MeshUtils.BytesToHex(keyValuePair.Key)
          });
      }
      return endpointGroupsAssignments;
    }

    /// <summary>
    /// Gives lightweight summaries of the tenant's profiles. Even on failure, Result is an empty
    /// summary list rather than null, so callers can enumerate it without a null check.
    /// </summary>
    public OperationResult GetAll(Guid tenantId)
    {
      OperationResult operationResult = new OperationResult();
      OperationResult amtpRofiles = this.GetAMTPRofiles(tenantId);
      if (!amtpRofiles.Success)
      {
        operationResult.Success = false;
        operationResult.Message = amtpRofiles.Message;
        operationResult.Result = (object) new List<AmtProfileSummary>();
        return operationResult;
      }
      List<AMTProfile> result1 = (List<AMTProfile>) amtpRofiles.Result;
      List<AmtProfileSummary> allAmtProfilesToReturn = new List<AmtProfileSummary>();
      // Only id, name, description and tenant are copied; the WiFi and 802.1X data loaded by
      // GetAMTPRofiles is not included in the summaries.
      result1.ForEach((Action<AMTProfile>) (y => allAmtProfilesToReturn.Add(new AmtProfileSummary()
      {
        AmtProfileId = y.ProfileId,
        Description = y.Description,
        Name = y.Name,
        TenantId = y.TenantId.ToString()
      })));
      operationResult.Success = true;
      operationResult.Result = (object) allAmtProfilesToReturn;
      return operationResult;
    }

    /// <summary>
    /// Finds a profile by id within the tenant's full list, so the id only matches profiles of that
    /// tenant.
    /// </summary>
    public OperationResult GetAMTProfileById(Guid tenantId, int amtProfileId)
    {
      OperationResult amtpRofiles = this.GetAMTPRofiles(tenantId);
      if (amtpRofiles.Success)
      {
        // Filtering happens in memory after every profile has been loaded and its setups resolved.
        AMTProfile amtProfile = ((List<AMTProfile>) amtpRofiles.Result).FirstOrDefault<AMTProfile>((Func<AMTProfile, bool>) (x => x.ProfileId == amtProfileId));
        if (amtProfile == null)
          return new OperationResult()
          {
            Success = false,
            Message = "No Amt profile with the input Amt Profile Id found"
          };
        return new OperationResult()
        {
          Success = true,
          Result = (object) amtProfile
        };
      }
      // A listing failure, including the "no records" case for an empty tenant, is passed back
      // unchanged.
      return amtpRofiles;
    }

    /// <summary>
    /// Result is true when any of the tenant's profiles points its wired settings at this 802.1X
    /// setup id.
    /// </summary>
    public OperationResult CheckIf802_1XSetupIsLinkedToAMTProfile(int _802_1XSetupId, Guid tenantId)
    {
      OperationResult operationResult = new OperationResult();
      bool flag = false;
      try
      {
        OperationResult amtpRofiles = this.GetAMTPRofiles(tenantId);
        if (!amtpRofiles.Success)
        {
          // Only a failure whose message contains "Unexpected exception" is rethrown. A tenant
          // with no profiles therefore yields Success true with Result false.
          if (amtpRofiles.Message.Contains("Unexpected exception"))
            throw new Exception(amtpRofiles.Message);
        }
        else
          flag = ((IEnumerable<AMTProfile>) (List<AMTProfile>) amtpRofiles.Result).Where<AMTProfile>((Func<AMTProfile, bool>) (ap => ap.Wired802_1XSettings != null && ap.Wired802_1XSettings._802_1Setup_DBLookupKey != null && (int) ap.Wired802_1XSettings._802_1Setup_DBLookupKey == _802_1XSetupId)).Count<AMTProfile>() > 0;
        // Success is set only after the listing either worked or failed without an exception, so
        // Result is always a bool here.
        operationResult.Success = true;
        operationResult.Result = (object) flag;
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.CheckIf802_1XSetupIsLinkedToAMTProfile: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Saves one WiFi setup; Result is the raw first cell from the procedure, which
    /// AddUpdateAMTProfile then casts to int. The setup is serialized as given, including its
    /// Passphrase.
    /// </summary>
    public OperationResult AddUpdateWiFiSetup(WiFiSetup wifisetup, Guid tenantId, int? SetupId, Guid UserId)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable dbReturnTable = WebTools.ExecuteDataTableSql("[Manageability].[WiFiSetup_AddEdit]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@TenantId", (object) tenantId),
          new SqlParameter("@Name", (object) wifisetup.SetupName),
          new SqlParameter("@SerializedData", (object) SerializeUtils.JSONSeliazeObject<WiFiSetup>(wifisetup)),
          new SqlParameter("@UserId", (object) UserId),
          new SqlParameter("@SetupId", (object) SetupId ?? (object) DBNull.Value)
        }))
        {
          // Uses the same convention as the profile save: more than one column is a status row, a
          // single column is the id.
          if (dbReturnTable.Columns.Count > 1)
            operationResult = MeshDatabase.ProcessDbResult(dbReturnTable);
          else
          {
            operationResult.Success = true;
            operationResult.Result = dbReturnTable.Rows[0][0];
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.AddUpdateWiFiSetup: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Removes a setup by id alone. Profiles whose lookup keys still contain this id are not
    /// changed here.
    /// </summary>
    public OperationResult DeleteWiFiSetup(int setupId)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable dbReturnTable = WebTools.ExecuteDataTableSql("[Manageability].[WiFiSetup_RemoveById]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@SetupId", (object) setupId)
        }))
        {
          // Only a negative DbReturn in the first row is treated as a failure; an empty table
          // counts as success with Result 0.
          if (dbReturnTable.Rows.Count > 0 && dbReturnTable.Rows[0]["DbReturn"] != null && (int) dbReturnTable.Rows[0]["DbReturn"] < 0)
            operationResult = MeshDatabase.ProcessDbResult(dbReturnTable);
          else
          {
            operationResult.Success = true;
            operationResult.Result = (object) 0;
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.DeleteWiFiSetup: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Loads every WiFi setup for a tenant, decrypts their passphrases and attaches their 802.1X
    /// setups in one batch. An empty tenant gives Success false with "No records retrieved from
    /// db."
    /// </summary>
    public OperationResult GetWiFiSetups(Guid tenantId)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        List<WiFiSetup> wiFiSetupList = new List<WiFiSetup>();
        using (DataTable dataTable = WebTools.ExecuteDataTableSql("[Manageability].[WiFiSetup_SelectByTenantId]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@TenantId", (object) tenantId)
        }))
        {
          if (dataTable.Rows.Count > 0)
          {
            foreach (DataRow row in (InternalDataCollectionBase) dataTable.Rows)
            {
              WiFiSetup wiFiSetup1 = new WiFiSetup();
              WiFiSetup wiFiSetup2 = (WiFiSetup) SerializeUtils.JSONDeserializeObject<WiFiSetup>(wiFiSetup1, row["SerializedData"].ToString());
              wiFiSetup2.SetupId = (int) row["SetupId"];
              // The stored passphrase is replaced with its decrypted form, so the returned objects
              // carry plain text passphrases.
              wiFiSetup2.Passphrase = wiFiSetup2.GetDecryptedString(wiFiSetup2.Passphrase);
              wiFiSetupList.Add(wiFiSetup2);
            }
            // Resolves 802.1X setups in place across the whole list. A failure here returns that
            // result instead of the setups.
            OperationResult operationResult1 = this.Load802_1Setups(ref wiFiSetupList);
            if (!operationResult1.Success)
              return operationResult1;
            operationResult.Success = true;
            operationResult.Result = (object) wiFiSetupList;
          }
          else
          {
            operationResult.Success = false;
            operationResult.Message = "No records retrieved from db.";
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Loads WiFi setups whose ids are in list, using one table-valued parameter for all ids. A
    /// null list throws in the foreach and comes back as a failure through the catch.
    /// </summary>
    public OperationResult GetWiFiSetupsByIds(List<object> list)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        List<WiFiSetup> wiFiSetupList = new List<WiFiSetup>();
        using (DataTable table = new DataTable())
        {
          // The single int column must line up with the dbo.IntegerList_TVP table type the
          // procedure expects. A value that cannot be stored as int throws while the row is added.
          table.Columns.Add("Value", typeof (int));
          foreach (object obj in list)
            table.Rows.Add(obj);
          // An empty list sends an empty table. If the procedure then returns no rows, the result
          // is Success false with the "No records" text.
          using (DataTable dataTable = WebTools.ExecuteDataTableSql("[Manageability].[WiFiSetup_SelectListBySetupId]", new int?(), new List<SqlParameter>()
          {
            new SqlParameter("@list", SqlDbType.Structured)
            {
              TypeName = "dbo.IntegerList_TVP",
              Value = (object) table
            }
          }))
          {
            // Rows are decrypted and resolved exactly as in GetWiFiSetups.
            if (dataTable.Rows.Count > 0)
            {
              foreach (DataRow row in (InternalDataCollectionBase) dataTable.Rows)
              {
                WiFiSetup wiFiSetup1 = new WiFiSetup();
                WiFiSetup wiFiSetup2 = (WiFiSetup) SerializeUtils.JSONDeserializeObject<WiFiSetup>(wiFiSetup1, row["SerializedData"].ToString());
                wiFiSetup2.SetupId = (int) row["SetupId"];
                wiFiSetup2.Passphrase = wiFiSetup2.GetDecryptedString(wiFiSetup2.Passphrase);
                wiFiSetupList.Add(wiFiSetup2);
              }
              OperationResult operationResult1 = this.Load802_1Setups(ref wiFiSetupList);
              if (!operationResult1.Success)
                return operationResult1;
              operationResult.Success = true;
              operationResult.Result = (object) wiFiSetupList;
            }
            else
            {
              operationResult.Success = false;
              operationResult.Message = "No records retrieved from db.";
            }
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }

    /// <summary>
    /// Fills RSN802_1_Setup on each WiFi setup that has a lookup key, using one batch call for all
    /// distinct keys. When no setup has a key, it returns Success true without calling the
    /// repository.
    /// </summary>
    private OperationResult Load802_1Setups(ref List<WiFiSetup> setupList)
    {
      OperationResult operationResult = new OperationResult();
      operationResult.Success = true;
      if (setupList.Count > 0 && setupList.Any<WiFiSetup>((Func<WiFiSetup, bool>) (s => s._802_1_SetupLookupKey != null)))
      {
        // Keyed by 802.1X setup id; Key holds the index of the first WiFi setup using that id, and
        // Value starts as null until the fetched setup arrives.
        Dictionary<int, KeyValuePair<int, _802_1Setup>> dictionary = new Dictionary<int, KeyValuePair<int, _802_1Setup>>();
        for (int index = 0; index < setupList.Count; ++index)
        {
          // Duplicate ids are skipped, so a shared setup is fetched once. Example: keys [5, null,
          // 5, 7] give entries 5 → (0, null) and 7 → (3, null), and the fetch asks for [5, 7].
          if (setupList[index]._802_1_SetupLookupKey != null && !dictionary.ContainsKey((int) setupList[index]._802_1_SetupLookupKey))
            dictionary.Add((int) setupList[index]._802_1_SetupLookupKey, new KeyValuePair<int, _802_1Setup>(index, (_802_1Setup) null));
        }
        // The repository's result replaces the default success, so a failed fetch is what callers
        // receive.
        operationResult = this._RSN802_1SetupRepository.Get802_1SetupListBySetupId(dictionary.Keys.ToList<int>());
        if (operationResult.Success && operationResult.Result != null)
        {
          // Each fetched setup fills its slot by SetupId. A returned id that was not requested
          // throws KeyNotFoundException, which the calling method's catch handles.
          foreach (_802_1Setup _802_1Setup in (List<_802_1Setup>) operationResult.Result)
            dictionary[_802_1Setup.SetupId] = new KeyValuePair<int, _802_1Setup>(dictionary[_802_1Setup.SetupId].Key, _802_1Setup);
          for (int index = 0; index < setupList.Count; ++index)
          {
            // Every WiFi setup with a key gets the shared object for that id, or null if the fetch
            // did not return it. In the example, setups 0 and 2 receive the same instance for id
            // 5.
            if (setupList[index]._802_1_SetupLookupKey != null)
              setupList[index].RSN802_1_Setup = dictionary[(int) setupList[index]._802_1_SetupLookupKey].Value;
          }
        }
      }
      return operationResult;
    }

    /// <summary>
    /// Loads one WiFi setup by tenant and name, decrypts its passphrase, and attaches its 802.1X
    /// setup with a tenant-scoped lookup. Only the first matching row is used.
    /// </summary>
    public OperationResult GetWiFiSetup(Guid tenantId, string name)
    {
      OperationResult operationResult = new OperationResult();
      try
      {
        using (DataTable table = WebTools.ExecuteDataTableSql("[Manageability].[WiFiSetup_SelectByTenantIdAndName]", new int?(), new List<SqlParameter>()
        {
          new SqlParameter("@TenantId", (object) tenantId),
          new SqlParameter("@SetupName", (object) name)
        }))
        {
          if (table.Rows.Count > 0)
          {
            DataRow row = table.Rows[0];
            WiFiSetup wiFiSetup1 = new WiFiSetup();
            WiFiSetup wiFiSetup = (WiFiSetup) SerializeUtils.JSONDeserializeObject<WiFiSetup>(wiFiSetup1, row["SerializedData"].ToString());
            wiFiSetup.SetupId = (int) row["SetupId"];
            wiFiSetup.Passphrase = wiFiSetup.GetDecryptedString(wiFiSetup.Passphrase);
            // A failed 802.1X lookup returns that failure in place of the WiFi setup. A setup
            // without a key is returned with RSN802_1_Setup as deserialized.
            if (wiFiSetup._802_1_SetupLookupKey != null)
            {
              OperationResult operationResult1 = this._RSN802_1SetupRepository.Get802_1SetupById((int) wiFiSetup._802_1_SetupLookupKey, tenantId);
              if (!operationResult1.Success)
                return operationResult1;
              wiFiSetup.RSN802_1_Setup = (_802_1Setup) operationResult1.Result;
            }
            operationResult.Success = true;
            operationResult.Result = (object) wiFiSetup;
          }
          else
          {
            operationResult.Success = false;
            operationResult.Message = "No WiFi Setup found with provided data.";
          }
        }
      }
      catch (Exception ex)
      {
        operationResult.Success = false;
        operationResult.Message = string.Format("AMTProfileRepository.GetWiFiSetups: Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace);
        MeshLogger.Log(MeshLogger.Message.Exception, (object) string.Format("Unexpected exception -Message: {0} StackTrace: {1}", (object) ex.Message, (object) ex.StackTrace));
      }
      return operationResult;
    }
  }
}
