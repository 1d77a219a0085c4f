/*
 * Reads, writes and deletes AMT setup rows for a node or endpoint group through stored procedures,
 * and sends binary messages that ask agents to start provisioning or activation. ReadDbValues
 * loads one row, turns the stored PID into a dashed form, parses the profile text with
 * CreateProvisioningProfileObject and maps the numeric state to a resource key with
 * GetStateString. The write methods build profile text in the same format the parser reads back:
 * KEY=value pairs joined by '\r', with the admin password passed through EncryptPassword. The only
 * field is a cast helper, so no mutable state is shared between calls.
 */
using TaldaVel.MeshAgent;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models.EntityData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security;
using System.Web;
using Manageability = MeshServersCommon.Manageability;
using EmaUtils = MeshServersCommon.code.EmaUtils;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
  public class AmtSetupRepository : IAmtSetupRepository
  {
    /// <summary>
    /// Used only by ReadDbValues, to turn the Creation column into a DateTime with UTC kind.
    /// </summary>
    private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

    #region Interface implementation

    /// <summary>
    /// Maps a nullable provisioning state to a string key. A null state returns null, and so does a
    /// value that no case matches. PendingPhase2 is the only state whose answer also depends on the
    /// PID.
    /// </summary>
    public string GetStateString(Manageability.AMT.Provision.AmtProvisioningKeyState? recordState, string pid)
    {
      if (recordState == null)
      {
        return null;
      }

      switch (recordState)
      {
        case Manageability.AMT.Provision.AmtProvisioningKeyState.Creation:
          return "RecordStateUnusedRecord";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.PendingPhase1:
          return "RecordStatePendingActivation";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.PendingPhase2:
          // This compares against the dashed PID form, which is what ReadDbValues passes after
          // inserting the dash. An undashed PID would fall to the pending-configuration key.
          if (pid == "USBX-XXXX")
          {
            return "RecordStateUSBKey";
          }
          else
          {
            return "RecordStatePendingConfiguration";
          }
        case Manageability.AMT.Provision.AmtProvisioningKeyState.PendingAgentPush:
          return "RecordStatePendingCredentialPush";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.Invalid:
          return "RecordStateInvalidRecord";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.Completed:
          return "RecordStateProvisioningCompleted";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.PendingDeactivate:
          return "RecordStatePendingDeactivate";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.PendingDeactivateAgentPush:
          return "RecordStatePendingDeactivateCredentialPush";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.DeactivateCompleted:
          return "RecordStateDeactivateCompleted";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.DeactivateError:
          return "RecordStateDeactivateError";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.RetryPhase1OnConnect:
          return "RecordStateRetryActivationOnConnect";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.RetryPhase2OnConnect:
          return "RecordStateRetryConfigurationOnConnect";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.RetryAgentPushOnConnect:
          return "RecordStateRetryCredentialPushOnConnect";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.RetryDeactivateOnConnect:
          return "RecordStateRetryDeactivateOnConnect";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.RetryDeactivateAgentPushOnConnect:
          return "RecordStateRetryDeactivateCredentialPushOnConnect";
        case Manageability.AMT.Provision.AmtProvisioningKeyState.MeshPolicy:
          return "AutoProvisioningEnabled";
      }
      return null;
    }

    /// <summary>
    /// Returns null when the query yields no table, no rows, or a DBNull PID; otherwise only the
    /// first row is read. Internal setups are filtered by node id and the MeshPolicy state through
    /// MeshDatabase. Other types go through WebTools with a node-only procedure. The optional
    /// columns are read only when the returned table contains them.
    /// </summary>
    public AmtSetup<SecureString> ReadDbValues(byte[] amtSetupId, SetupType setupType)
    {
      DataTable dt = null;
      var record = new AmtSetup<SecureString>();
      try
      {
        if (setupType == SetupType.Internal)
        {
          dt = MeshDatabase.ExecuteDataTableSql("[dbo].[IntelAmtSetup_SelectByNodeIdAndState]", null,
            new List<SqlParameter>()
            {
                new SqlParameter("@NodeId", amtSetupId),
                new SqlParameter("@State", (short)Manageability.AMT.Provision.AmtProvisioningKeyState.MeshPolicy)
            });
        }
        else
        {
          dt = WebTools.ExecuteDataTableSql("[dbo].[Nodes_SelectIntelAmtSetupByNodeId]", null,
            new List<SqlParameter>()
            {
                new SqlParameter("@NodeId", amtSetupId)
            });
        }
        if (dt == null || dt.Rows.Count == 0 || dt.Rows[0]["PID"] == DBNull.Value)
        {
          return null;
        }

        record.AmtSetupId = MeshUtils.BytesToHex(amtSetupId);
        String pid = dt.Rows[0]["PID"].ToString();
        // Inserts a dash after the fourth character, so a stored "ABCD1234" becomes "ABCD-1234".
        // Characters past the eighth are dropped, and a PID shorter than eight characters makes
        // Substring throw. WriteDbValues strips the dashes again before storing.
        pid = pid.Substring(0, 4) + "-" + pid.Substring(4, 4);
        record.PID = pid;

        DateTime creation = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dt.Rows[0]["Creation"]);
        record.Creation = creation;

        string profile = dt.Rows[0]["Profile"].ToString();
        // Blank profile text gives a null Profile here.
        record.Profile = CreateProvisioningProfileObject(profile);

        // The column value takes precedence. When it is DBNull, the MebxPasswordState parsed from
        // the profile text is used, and the chosen value is then written back into the profile so
        // both agree.
        short mebxPasswordState = dt.Rows[0]["MebxPasswordState"] != DBNull.Value ? ((short)dt.Rows[0]["MebxPasswordState"]) : (short)record.Profile.MebxPasswordState;
        // Any state other than doNotSetMebxPassword, including a pending one, counts as setting a
        // random MEBx password.
        record.SetsRandomMebxPassword = mebxPasswordState != (short)EmaUtils.MebxPasswordState.doNotSetMebxPassword;
        record.Profile.MebxPasswordState = (EmaUtils.MebxPasswordState)mebxPasswordState;

        // A DBNull state becomes null, so GetStateString also returns null for this record.
        short? state = dt.Rows[0]["State"] != DBNull.Value ? (short?)dt.Rows[0]["State"] : null;
        record.State = state == null ? (Manageability.AMT.Provision.AmtProvisioningKeyState?)null : (Manageability.AMT.Provision.AmtProvisioningKeyState)state;
        record.StateString = GetStateString(record.State, pid);

        if (dt.Columns.Contains("ProfileId"))
        {
          record.AmtProfileId = dt.Rows[0]["ProfileId"] != DBNull.Value ? ((int?)dt.Rows[0]["ProfileId"]) : null;
        }

        // ExtraInfo JSON is parsed only when the description contains "windows", in any letter
        // case. A parse failure is logged and rethrown, so the whole read fails instead of
        // returning a partial record.
        if (dt.Columns.Contains("ComputerDescription") && dt.Rows[0]["ComputerDescription"] != DBNull.Value && dt.Rows[0]["ComputerDescription"].ToString().ToLower().Contains("windows"))
        {
          if (dt.Rows[0]["ExtraInfo"] != DBNull.Value)
          {
            try
            {
              ExtraAMTInfo extraInfo = JsonConvert.DeserializeObject<ExtraAMTInfo>(dt.Rows[0]["ExtraInfo"].ToString());
              record.ExtraAmtInfo = extraInfo;
            }
            catch (Exception ex)
            {
              MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}");
              throw;
            }
          }
        }


        if (dt.Columns.Contains("IsAdminPasswordRandom"))
        {
          // DBNull reads as false. When the column is absent, the property keeps its default.
          record.SetsRandomAdminPassword = dt.Rows[0]["IsAdminPasswordRandom"] != DBNull.Value && (bool)dt.Rows[0]["IsAdminPasswordRandom"];
        }
      }
      finally
      {
        // Runs on every exit, including the early null return and the rethrown JSON error.
        if (dt != null)
        {
          dt.Dispose();
        }
      }
      return record;
    }

    /// <summary>
    /// Creates an instance of ProvisioningProfile based on a serialized profile.
    /// </summary>
    /// <param name="profile">The profile to deserialize and assign an instance of ProvisioningProfile.</param>
    public ProvisioningProfile<SecureString> CreateProvisioningProfileObject(string profile)
    {
      // Blank input returns null. Each '\r'-separated segment is split at its first '=', so a
      // value may itself contain '='. Segments with no '=', or that start with '=', are skipped.
      // Keys are matched case-insensitively, unknown keys are ignored, and a repeated key
      // overwrites the earlier one. Example: "MA=1\rAP=abc\rACH=" gives UsesEmaAccount true, an
      // AdminPassword of "abc" and a null ProvisionCertificateHash.
      if (string.IsNullOrWhiteSpace(profile))
      {
        return null;
      }

      var item = new ProvisioningProfile<SecureString>();
      string[] items = profile.Split(new char[] { '\r' });
      if (items != null)
      {
        foreach (string temp in items)
        {
          int offset = temp.IndexOf('=');
          if (offset > 0)
          {
            string name = temp.Substring(0, offset).ToLower();
            string value = temp.Substring(offset + 1);
            if (name.Equals("pps"))
            {
              item.PPS = value;
            }
            else if (name.Equals("tl"))
            {
              // This and the other flags are true only for the exact text "1". Anything else,
              // including "true", gives false.
              item.UsesTLS = (value == "1");
            }
            else if (name.Equals(("ma")))
            {
              item.UsesEmaAccount = (value == "1");
            }
            else if (name.Equals(("cr")))
            {
              item.UsesCIRA = (value == "1");
            }
            else if (name.Equals(("cx")))
            {
              // A value that begins with the CIRASettings prefix constant clears the suffix to
              // null. Any other value is stored unchanged.
              if (value.StartsWith(MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings.EnvironmentDetectionDomainSuffixStart))
              {
                item.CiraIntranetSuffix = null;
              }
              else
              {
                item.CiraIntranetSuffix = value;
              }
            }
            else if (name.Equals(("ap")))
            {
              // A value longer than 33 characters is treated as encrypted and decrypted. Shorter
              // values are used as plain text. An empty value yields an empty SecureString, which
              // is what "AP=" from the random-password path produces.
              string amtPassword = (value.Length > 33) ? MeshUtils.DecryptPassword(value) : value;
              item.AdminPassword = new System.Security.SecureString();
              foreach (var ch in amtPassword)
              {
                item.AdminPassword.AppendChar(ch);
              }
            }
            else if (name.Equals(("ach")))
            {
              // An empty value becomes null. WriteDbValuesForEnablingAutoProvisioning writes
              // "ACH=" and "DNX=" with empty values when it has no certificate, and these read
              // back as null here.
              if (value == String.Empty)
              {
                value = null;
              }
              item.ProvisionCertificateHash = value;
            }
            else if (name.Equals(("dnx")))
            {
              if (value == String.Empty)
              {
                value = null;
              }
              item.ProvisioningDnsSuffix = value;
            }
            else if (name.Equals(("mebxpasswordstate")))
            {
              if (value == String.Empty)
              {
                value = null;
              }
              if (value != null)
              {
                EmaUtils.MebxPasswordState parsedValue;
                // The TryParse result is ignored. Unparseable text leaves parsedValue at the
                // enum's default (zero), and that value is still assigned. Both member names and
                // numeric strings parse.
                Enum.TryParse(value, out parsedValue);
                item.MebxPasswordState = parsedValue;
              }
            }
          }
        }
      }
      return item;
    }

    /// <summary>
    /// Removes the setup row keyed by node id through a stored procedure.
    /// </summary>
    public void DeleteDbValues(byte[] _nodeId, Guid user)
    {
      MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_DeleteByNodeId]", null,
        new List<SqlParameter>()
        {
            new SqlParameter("@NodeId", _nodeId)
        });
    }

    /// <summary>
    /// Upserts a node's setup row through IntelAmtSetup_Update. Dashes are stripped from the PID,
    /// so "ABCD-1234" is stored as "ABCD1234", the form ReadDbValues expects. ProfileId is always
    /// written as DBNull.
    /// </summary>
    public void WriteDbValues(byte[] _nodeId, string pid, string profile, Guid userId, short recordState, EmaUtils.MebxPasswordState mebxPasswordState)
    {
      List<SqlParameter> param = new List<SqlParameter>()
            {
                new SqlParameter("@EndpointId", _nodeId),
                new SqlParameter("@PID", pid.Replace("-", "")),
                new SqlParameter("@Profile", profile),
                new SqlParameter("@UserID", userId),
                new SqlParameter("@State", recordState),
                new SqlParameter("@ProfileId", DBNull.Value),
                new SqlParameter("@MebxPasswordState", mebxPasswordState)
            };
      // The type is set explicitly because the DBNull value alone carries no type for the
      // parameter.
      var lastAttempt = new SqlParameter("@LastAttempt", DBNull.Value);
      lastAttempt.DbType = DbType.DateTime;
      var lastSetup = new SqlParameter("@LastSetup", DBNull.Value);
      lastSetup.DbType = DbType.DateTime;

      // Only a positive state sets timestamps: LastSetup becomes now and LastAttempt 20 minutes
      // earlier. A state of zero or below leaves both as DBNull.
      if (recordState > 0)
      {
        lastAttempt.Value = DateTime.UtcNow.AddMinutes(-20);
        lastSetup.Value = DateTime.UtcNow;
      }

      param.Add(lastAttempt);
      param.Add(lastSetup);
      MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", null, param);
    }

    /// <summary>
    /// Writes the endpoint group's auto-provisioning row with state MeshPolicy, an empty user Guid
    /// and both timestamps as DBNull. ReadDbValues with SetupType.Internal reads the same state
    /// back. The ACH and DNX entries take the certificate's thumbprint and common name.
    /// </summary>
    public void WriteDbValuesForEnablingAutoProvisioning(bool usesEmaAccount, string amtAdminPassword, byte[] endpointGroupId, bool suppressRedoPhase2, int? amtProfileId = null, AmtCertificate amtCertificate = null, bool SetsRandomMebxPassword = false, bool setsAdminRandomPassword = false, bool isAdminPasswordChangeNeeded = false)
    {
      string certificatethumbprint = amtCertificate?.Thumbprint;
      string certificatedns = amtCertificate?.CommonName;
      // When a random admin password is requested, AP is written empty, so the stored profile
      // carries no password.
      string state = setsAdminRandomPassword ? string.Empty : MeshUtils.EncryptPassword(amtAdminPassword);
      string profile = $"MA={(usesEmaAccount ? "1" : "0")}\rAP={state}\rACH={certificatethumbprint}\rDNX={certificatedns}";
      // Requesting a random MEBx password stores the pending state. Otherwise the row is marked as
      // not setting one.
      short amtPwState = SetsRandomMebxPassword ? (short)EmaUtils.MebxPasswordState.setRandomMebxPasswordPending : (short)EmaUtils.MebxPasswordState.doNotSetMebxPassword;
      List<SqlParameter> param = new List<SqlParameter>()
            {
                new SqlParameter("@EndpointId", endpointGroupId),
                new SqlParameter("@Profile", profile),
                new SqlParameter("@UserID", Guid.Empty),
                new SqlParameter("@State", Manageability.AMT.Provision.AmtProvisioningKeyState.MeshPolicy),
                new SqlParameter("@SuppressPhase2", suppressRedoPhase2),
                new SqlParameter("@MebxPasswordState", amtPwState),
                new SqlParameter("@IsAdminPasswordRandom", setsAdminRandomPassword),
                new SqlParameter("@IsAdminPasswordChangeNeeded", isAdminPasswordChangeNeeded),
            };
      var lastAttempt = new SqlParameter("@LastAttempt", DBNull.Value);
      lastAttempt.DbType = DbType.DateTime;
      var lastSetup = new SqlParameter("@LastSetup", DBNull.Value);
      lastSetup.DbType = DbType.DateTime;

      param.Add(lastAttempt);
      param.Add(lastSetup);

      // The PID placeholder depends only on whether a certificate was supplied.
      if (amtCertificate == null)
      {
        param.Add(new SqlParameter("@PID", "HBPXXXXX"));
      }
      else
      {
        param.Add(new SqlParameter("@PID", "PKIXXXXX"));
      }

      // A missing profile id is sent as DBNull rather than left out, so the procedure always
      // receives the parameter.
      if (amtProfileId.HasValue)
      {
        param.Add(new SqlParameter("@ProfileId", amtProfileId));
      }
      else
      {
        param.Add(new SqlParameter("@ProfileId", DBNull.Value));
      }

      MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", null, param);
    }

    /// <summary>
    /// Writes the 4-byte integer 13 followed by exactly the first 32 bytes of nodeid. A shorter
    /// array makes BinaryWriter.Write throw. The message goes to the "SwarmAlertBlast" target.
    /// ToArray produces a new array before the pooled writer is recycled, so the send does not
    /// depend on the writer afterward.
    /// </summary>
    public void TriggerProvisioning(byte[] nodeid)
    {
      BinaryWriter bw = MeshUtils.GetBinaryWriter();
      bw.Write(13);
      bw.Write(nodeid, 0, 32);
      WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)bw.BaseStream).ToArray());
      TaldaVel.MeshAgent.MeshUtils.RecycleBinaryWriter(bw);
    }

    /// <summary>
    /// Sends three 16-bit values, each converted to network byte order: the AMTPROVISIONING block
    /// id, then 6, then 3. The message is addressed to the node given by its hex id.
    /// </summary>
    public void SendAmtActivationMessage(string nodeIdHex)
    {
      BinaryWriter bw = MeshUtils.GetBinaryWriter();
      bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.AMTPROVISIONING));
      bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)6));
      bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)3)); // AMT activate
      WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(nodeIdHex, ((MemoryStream)bw.BaseStream).ToArray());
      TaldaVel.MeshAgent.MeshUtils.RecycleBinaryWriter(bw);
    }

    #endregion
    #region Supportive methods

    /// <summary>
    /// The entity context is disposed by the using block before the result is returned. It returns
    /// true when any setup row has this node id.
    /// </summary>
    public bool Exists(byte[] endpointId)
    {
      bool result = false;
      using (EmaEntityDataModel emaEntityDataModel = new EmaEntityDataModel())
      {
        result = emaEntityDataModel.IntelAmtSetups.Any(s => s.NodeID == endpointId);
      }
      return result;
    }

    /// <param name="endpointId">NodeId associated with this record</param>
    /// <param name="amtPassword">The new Intel AMT admin password</param>
    /// <param name="pId">PID of the node in question</param>
    /// <param name="autoprovisioningRecord">The auto-provisioning record supplying the profile settings</param>
    public void WriteDbValuesForEndpointAdoption(byte[] endpointId, string amtPassword, string pId, AmtSetup<SecureString> autoprovisioningRecord)
    {
      if (autoprovisioningRecord == null)
      {
        throw new ArgumentNullException(nameof(autoprovisioningRecord));
      }
      string profile = $"MA={(autoprovisioningRecord.Profile.UsesEmaAccount ? "1" : "0")}\rAP={MeshUtils.EncryptPassword(amtPassword)}";
      List<SqlParameter> param = new List<SqlParameter>()
            {
                new SqlParameter("@EndpointId", endpointId),
                new SqlParameter("@PID", pId),
                new SqlParameter("@Profile", profile),
                new SqlParameter("@UserID", Guid.Empty),
                new SqlParameter("@State", (short)Manageability.AMT.Provision.AmtProvisioningKeyState.PendingPhase2),
                new SqlParameter("@LastAttempt", DateTime.UtcNow.AddMinutes(-20)),
                new SqlParameter("@LastSetup", DateTime.UtcNow),
                new SqlParameter("@ProfileId", autoprovisioningRecord.AmtProfileId),
                new SqlParameter("@MebxPasswordState", autoprovisioningRecord.Profile.MebxPasswordState),
                new SqlParameter("@IsAdminPasswordRandom", autoprovisioningRecord.SetsRandomAdminPassword),
                new SqlParameter("@IsAdminPasswordChangeNeeded", true),
                new SqlParameter("@AdoptionState", AmtSetupRecord.EndpointAdoptionState.CleanupNeeded),
            };

      MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", null, param);
    }

    /// <summary>
    /// Drops the node's connect info through a stored procedure keyed by node id.
    /// </summary>
    public void RemoveEndpointConnectInfo(byte[] endpointId)
    {
      var param = new List<SqlParameter>
        {
          new SqlParameter("@nodeId", endpointId)
        };

      MeshDatabase.ExecuteNonQuerySql("[dbo].[usp_EndpointConnectInfo_DropConnectInfo]", null, param);
    }
    #endregion
  }
}
