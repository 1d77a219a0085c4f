/*
 * Stores and reads Intel AMT setup records for single endpoints and for endpoint groups through
 * SQL stored procedures, and builds small binary messages that it hands to the message manager. A
 * profile is kept in the database as a carriage-return separated list of KEY=value pairs.
 * WriteDbValuesForEnablingAutoProvisioning builds that text and CreateProvisioningProfileObject
 * parses it back, so the two must agree on keys and encoding. ReadDbValues loads one row and turns
 * it into an AmtSetup with a parsed profile, a nullable state and a display key from
 * GetStateString. Every write method calls IntelAmtSetup_Update, each with a different set of
 * parameters.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshWebCore.WebApi.Models.EntityData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security;
using CIRASettings = MeshWebCore.WebApi.V12.Models.CIRASettings;

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// Holds no state besides a DataCastUtils instance, so each call works only from its arguments
    /// and the database.
    /// </summary>
    public class AmtSetupRepository : IAmtSetupRepository
    {
        /// <summary>
        /// Used only to read the Creation column as a DateTime with UTC kind.
        /// </summary>
        readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        /// <summary>
        /// Maps a provisioning state to a resource-style key string; a null state, or a value not
        /// listed in the switch, gives null.
        /// </summary>
        public string GetStateString(AmtProvisioningKeyState? recordState, string pid)
        {
            if (!recordState.HasValue)
            {
                return null;
            }

            if (recordState.HasValue)
            {
                switch (recordState.Value)
                {
                    case AmtProvisioningKeyState.Creation: return "RecordStateUnusedRecord";
                    case AmtProvisioningKeyState.PendingPhase1: return "RecordStatePendingActivation";
                    case AmtProvisioningKeyState.PendingPhase2:
                        // Compared with the dashed PID form, which ReadDbValues passes after
                        // inserting the dash, so an undashed PID falls through to the
                        // pending-configuration key.
                        if (pid == "USBX-XXXX")
                        {
                            return "RecordStateUSBKey";
                        }
                        return "RecordStatePendingConfiguration";
                    case AmtProvisioningKeyState.PendingAgentPush: return "RecordStatePendingCredentialPush";
                    case AmtProvisioningKeyState.Invalid: return "RecordStateInvalidRecord";
                    case AmtProvisioningKeyState.Completed: return "RecordStateProvisioningCompleted";
                    case AmtProvisioningKeyState.PendingDeactivate: return "RecordStatePendingDeactivate";
                    case AmtProvisioningKeyState.PendingDeactivateAgentPush: return "RecordStatePendingDeactivateCredentialPush";
                    case AmtProvisioningKeyState.DeactivateCompleted: return "RecordStateDeactivateCompleted";
                    case AmtProvisioningKeyState.DeactivateError: return "RecordStateDeactivateError";
                    case AmtProvisioningKeyState.RetryPhase1OnConnect: return "RecordStateRetryActivationOnConnect";
                    case AmtProvisioningKeyState.RetryPhase2OnConnect: return "RecordStateRetryConfigurationOnConnect";
                    case AmtProvisioningKeyState.RetryAgentPushOnConnect: return "RecordStateRetryCredentialPushOnConnect";
                    case AmtProvisioningKeyState.RetryDeactivateOnConnect: return "RecordStateRetryDeactivateOnConnect";
                    case AmtProvisioningKeyState.RetryDeactivateAgentPushOnConnect: return "RecordStateRetryDeactivateCredentialPushOnConnect";
                    // MeshPolicy is the state WriteDbValuesForEnablingAutoProvisioning stores for
                    // group records, so those records read back with this key.
                    case AmtProvisioningKeyState.MeshPolicy: return "AutoProvisioningEnabled";
                    default: break;
                }
            }

            return null;
        }


        /// <summary>
        /// Loads the setup record for a node or, for SetupType.EndpointGroup, the group's
        /// auto-provisioning record, and returns null when there is no row or its PID is NULL.
        /// </summary>
        public AmtSetup<SecureString> ReadDbValues(byte[] amtSetupId, SetupType setupType)
        {
            // Declared outside the try so the finally block can dispose it on every path,
            // including the early null return.
            DataTable table = null;
            var result = new AmtSetup<SecureString>();
            try
            {
                if (setupType == SetupType.EndpointGroup)
                {
                    // Group records are looked up by id together with the MeshPolicy state that
                    // WriteDbValuesForEnablingAutoProvisioning writes; other setup types go
                    // through WebTools and a node-based procedure.
                    table = MeshDatabase.ExecuteDataTableSql("[dbo].[IntelAmtSetup_SelectByNodeIdAndState]", null, new List<SqlParameter>() { new SqlParameter("@NodeId", amtSetupId), new SqlParameter("@State", (int) AmtProvisioningKeyState.MeshPolicy) });
                }
                else
                {
                    table = WebTools.ExecuteDataTableSql("[dbo].[Nodes_SelectIntelAmtSetupByNodeId]", null, new List<SqlParameter>() { new SqlParameter("@NodeId", amtSetupId) });
                }

                // Only the first row is used; any further rows are ignored.
                if (table == null || table.Rows.Count == 0 || table.Rows[0]["PID"] == DBNull.Value)
                {
                    return null;
                }

                var row = table.Rows[0];
                result.AmtSetupId = TaldaVel.MeshAgent.MeshUtils.BytesToHex(amtSetupId);
                var pid = row["PID"].ToString();
                // Reinserts the dash that WriteDbValues removes, so a stored "ABCD1234" becomes
                // "ABCD-1234". The stored value needs at least eight characters, otherwise
                // Substring throws ArgumentOutOfRangeException; characters past the eighth are
                // dropped.
                pid = pid.Substring(0, 4) + "-" + pid.Substring(4, 4);
                result.PID = pid;
                result.Creation = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["Creation"]);
                var profile = row["Profile"].ToString();
                // Parsed from the KEY=value text handled by CreateProvisioningProfileObject.
                result.Profile = CreateProvisioningProfileObject(profile);

                // The MebxPasswordState column wins over the value parsed from the profile text,
                // which is used only when the column is NULL. The chosen value is then written
                // back into the profile so both agree.
                short mebxPasswordState = row["MebxPasswordState"] != DBNull.Value ? (short)row["MebxPasswordState"] : (short)result.Profile.MebxPasswordState;
                // Any state other than doNotSetMebxPassword, pending states included, counts as
                // setting a random MEBx password.
                result.SetsRandomMebxPassword = mebxPasswordState != (short)EmaUtils.MebxPasswordState.doNotSetMebxPassword;
                result.Profile.MebxPasswordState = (EmaUtils.MebxPasswordState)mebxPasswordState;

                // A NULL State column yields a null State and, through GetStateString, a null
                // StateString.
                short? state = row["State"] != DBNull.Value ? (short?)row["State"] : null;
                result.State = state.HasValue ? (AmtProvisioningKeyState?)(AmtProvisioningKeyState)state.Value : null;
                result.StateString = GetStateString(result.State, pid);

                // The column checks are needed because the two procedures return different column
                // sets; a missing column leaves the property at its default.
                if (table.Columns.Contains("ProfileId"))
                {
                    result.AmtProfileId = row["ProfileId"] != DBNull.Value ? (int?)row["ProfileId"] : null;
                }

                // ExtraInfo JSON is read only when the description contains "windows" in any
                // letter case and ExtraInfo is not NULL. A JSON error is logged and rethrown, so
                // the whole read fails instead of returning a partial result.
                if (table.Columns.Contains("ComputerDescription") && row["ComputerDescription"] != DBNull.Value && row["ComputerDescription"].ToString().ToLower().Contains("windows") && row["ExtraInfo"] != DBNull.Value)
                {
                    try
                    {
                        result.ExtraAmtInfo = JsonConvert.DeserializeObject<ExtraAMTInfo>(row["ExtraInfo"].ToString());
                    }
                    catch (Exception ex)
                    {
                        MeshLogger.Log(MeshLogger.Message.Exception, string.Format("Unexpected exception -Message: {0} StackTrace: {1}", ex.Message, ex.StackTrace), "", "", 1, null);
                        throw;
                    }
                }

                if (table.Columns.Contains("IsAdminPasswordRandom"))
                {
                    // A NULL column counts as false.
                    result.SetsRandomAdminPassword = row["IsAdminPasswordRandom"] != DBNull.Value && (bool)row["IsAdminPasswordRandom"];
                }
            }
            finally
            {
                if (table != null)
                {
                    table.Dispose();
                }
            }
            return result;
        }

        /// <summary>
        /// Parses profile text such as "MA=1\rAP=x\rACH=\rDNX=" into a ProvisioningProfile; null,
        /// empty or whitespace input gives null.
        /// </summary>
        public ProvisioningProfile<SecureString> CreateProvisioningProfileObject(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile))
            {
                return null;
            }

            var result = new ProvisioningProfile<SecureString>();
            // Splits only on carriage return, so with "\r\n" separators each following key keeps a
            // leading line feed and then matches no key below.
            var p = profile.Split('\r');
            if (p != null)
            {
                foreach (var line in p)
                {
                    // Lines without '=' or starting with it are skipped. The value is everything
                    // after the first '=', so it may contain more '=' characters. Keys are
                    // compared in lower case, so "MA" and "ma" match the same key; unknown keys
                    // are ignored and a repeated key overwrites the earlier one.
                    var i = line.IndexOf('=');
                    if (i > 0)
                    {
                        var key = line.Substring(0, i).ToLower();
                        var value = line.Substring(i + 1);
                        // For TL, MA and CR only the exact value "1" sets the flag. A CX value
                        // beginning with EnvironmentDetectionDomainSuffixStart clears the intranet
                        // suffix instead of storing it. An AP value longer than 33 characters goes
                        // through DecryptPassword, and a shorter one is taken as is; either is
                        // then copied character by character into a new SecureString, so an empty
                        // AP gives an empty password. Empty ACH and DNX values become null,
                        // matching the empty entries written when there is no certificate.
                        if (key.Equals("pps")) { result.PPS = value; }
                        else if (key.Equals("tl")) { result.UsesTLS = (value == "1"); }
                        else if (key.Equals("ma")) { result.UsesEmaAccount = (value == "1"); }
                        else if (key.Equals("cr")) { result.UsesCIRA = (value == "1"); }
                        else if (key.Equals("cx")) { if (value.StartsWith(MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings.EnvironmentDetectionDomainSuffixStart)) { result.CiraIntranetSuffix = null; } else { result.CiraIntranetSuffix = value; } }
                        else if (key.Equals("ap")) { var x = (value.Length > 33) ? TaldaVel.MeshAgent.MeshUtils.DecryptPassword(value) : value; result.AdminPassword = new SecureString(); foreach (char c in x) { result.AdminPassword.AppendChar(c); } } // Prevent this string from being copied around in memory, create and use SecureString. 
                        else if (key.Equals("ach")) { if (value == string.Empty) { value = null; } result.ProvisionCertificateHash = value; }
                        else if (key.Equals("dnx")) { if (value == string.Empty) { value = null; } result.ProvisioningDnsSuffix = value; }
                        else if (key.Equals("mebxpasswordstate"))
                        {
                            // An empty value is treated as absent and leaves the profile's current
                            // MEBx state untouched.
                            if (value == string.Empty) { value = null; }
                            // If TryParse fails, the out value is the enum's default and is still
                            // assigned, so unparseable text sets that default instead of keeping
                            // the earlier value.
                            if (value != null) { Enum.TryParse(value, out EmaUtils.MebxPasswordState parsedState); result.MebxPasswordState = parsedState; }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Removes the node's setup record through IntelAmtSetup_DeleteByNodeId.
        /// </summary>
        public void DeleteDbValues(byte[] _nodeId, Guid user)
        {
            MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_DeleteByNodeId]", null, new List<SqlParameter>() { new SqlParameter("@NodeId", _nodeId) });

        }

        /// <summary>
        /// Writes a node's setup record with the given profile text and state through
        /// IntelAmtSetup_Update.
        /// </summary>
        public void WriteDbValues(byte[] _nodeId, string pid, string profile, Guid userId, short recordState, EmaUtils.MebxPasswordState mebxPasswordState)
        {
            // The PID is stored without dashes, and ReadDbValues restores them: "ABCD-1234" is
            // sent as "ABCD1234". ProfileId is always NULL here.
            var parameters = new List<SqlParameter>() {
            new SqlParameter("@EndpointId", _nodeId),
            new SqlParameter("@PID", pid.Replace("-","")),
            new SqlParameter("@Profile", profile),
            new SqlParameter("@UserID", userId),
            new SqlParameter("@State", recordState),
            new SqlParameter("@ProfileId", DBNull.Value),
            new SqlParameter("@MebxPasswordState", (short) mebxPasswordState)
            };

            // DbType is set explicitly so the parameters still carry a DateTime type while their
            // value is DBNull.
            SqlParameter lastAttempt = new SqlParameter("@LastAttempt", DBNull.Value);
            lastAttempt.DbType = DbType.DateTime;
            SqlParameter lastSetup = new SqlParameter("@LastSetup", DBNull.Value);
            lastSetup.DbType = DbType.DateTime;

            // For a positive state, LastSetup is set to the current UTC time and LastAttempt to
            // twenty minutes earlier; a zero or negative state keeps both NULL.
            if (recordState > 0)
            {
                lastAttempt.Value = DateTime.UtcNow.AddMinutes(-20);
                lastSetup.Value = DateTime.UtcNow;
            }

            parameters.Add(lastAttempt);
            parameters.Add(lastSetup);

            MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", null, parameters);
        }

        /// <summary>
        /// Writes the group-level auto-provisioning record under the group id, with the MeshPolicy
        /// state and an empty user id; ReadDbValues reads this record back for
        /// SetupType.EndpointGroup.
        /// </summary>
        public void WriteDbValuesForEnablingAutoProvisioning(bool usesEmaAccount, string amtAdminPassword, byte[] endpointGroupId, bool suppressRedoPhase2, int? amtProfileId = null, AmtCertificate amtCertificate = null, bool SetsRandomMebxPassword = false, bool setsAdminRandomPassword = false, bool isAdminPasswordChangeNeeded = false)
        {
            // Without a certificate both values are null, and the string concatenation below
            // writes them as empty text.
            var certificateHash = amtCertificate?.Thumbprint;
            var domainName = amtCertificate?.CommonName;
            // With a random admin password the AP entry is left empty; otherwise the supplied
            // password is encrypted before it goes into the profile text.
            var adminPassword = setsAdminRandomPassword ? string.Empty : TaldaVel.MeshAgent.MeshUtils.EncryptPassword(amtAdminPassword);
            // For an EMA account, password p and no certificate, the text is "MA=1\rAP=<encrypted
            // p>\rACH=\rDNX=", the format CreateProvisioningProfileObject parses.
            var profile = "MA=" + (usesEmaAccount ? "1" : "0") + "\rAP=" + adminPassword + "\rACH=" + certificateHash + "\rDNX=" + domainName;

            // Only setRandomMebxPasswordPending or doNotSetMebxPassword is written here, cast to
            // short for the column.
            var mebxPasswordState = (short)(SetsRandomMebxPassword ? EmaUtils.MebxPasswordState.setRandomMebxPasswordPending : EmaUtils.MebxPasswordState.doNotSetMebxPassword);

            var parameters = new List<SqlParameter>() {
            new SqlParameter("@EndpointId", endpointGroupId),
            new SqlParameter("@Profile", profile),
            new SqlParameter("@UserID", Guid.Empty),
            new SqlParameter("@State", (int) AmtProvisioningKeyState.MeshPolicy),
            new SqlParameter("@SuppressPhase2", suppressRedoPhase2),
            new SqlParameter("@MebxPasswordState", mebxPasswordState),
            new SqlParameter("@IsAdminPasswordRandom", setsAdminRandomPassword),
            new SqlParameter("@IsAdminPasswordChangeNeeded", isAdminPasswordChangeNeeded)
            };


            SqlParameter lastAttempt = new SqlParameter("@LastAttempt", DBNull.Value);
            lastAttempt.DbType = DbType.DateTime;
            SqlParameter lastSetup = new SqlParameter("@LastSetup", DBNull.Value);
            lastSetup.DbType = DbType.DateTime;
            parameters.Add(lastAttempt);
            parameters.Add(lastSetup);

            // The PID depends only on whether a certificate was given.
            if (amtCertificate == null)
            {
                parameters.Add(new SqlParameter("@PID", (string)"HBPXXXXX"));
            }
            else
            {
                parameters.Add(new SqlParameter("@PID", (string)"PKIXXXXX"));
            }

            // A missing profile id is sent as DBNull.
            if (amtProfileId.HasValue)
            {
                parameters.Add(new SqlParameter("@ProfileId", amtProfileId));
            }
            else
            {
                parameters.Add(new SqlParameter("@ProfileId", DBNull.Value));
            }

            MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", null, parameters);
        }

        public void TriggerProvisioning(byte[] nodeid)
        {
            // Notify Server that this key changed.
            System.IO.BinaryWriter bw = TaldaVel.MeshAgent.MeshUtils.GetBinaryWriter();
            // BinaryWriter writes this int in little-endian order, unlike the network-order fields
            // in SendAmtActivationMessage.
            bw.Write(13);
            // Copies exactly the first 32 bytes of nodeid; a shorter array makes Write throw
            // ArgumentException.
            bw.Write(nodeid, 0, 32);
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", ((System.IO.MemoryStream)bw.BaseStream).ToArray());
            // The writer is handed back only after ToArray has copied the bytes out.
            TaldaVel.MeshAgent.MeshUtils.RecycleBinaryWriter(bw);
        }
        /// <summary>
        /// Sends the node a six-byte frame of command, length and subcommand, each a 16-bit value
        /// in network byte order.
        /// </summary>
        public void SendAmtActivationMessage(string nodeIdHex)
        {
            System.IO.BinaryWriter bw = TaldaVel.MeshAgent.MeshUtils.GetBinaryWriter();
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)ProtocolBlocks.AMTPROVISIONING)); // Command
            // Equals the size of the frame: three 16-bit fields, 3 × 2 = 6 bytes.
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)6)); // Length
            bw.Write(System.Net.IPAddress.HostToNetworkOrder((short)3)); // SubCommand: AMT activate
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(nodeIdHex, ((System.IO.MemoryStream)bw.BaseStream).ToArray());
            TaldaVel.MeshAgent.MeshUtils.RecycleBinaryWriter(bw);
        }

        /// <summary>
        /// Reports whether any IntelAmtSetups row has this NodeID; the entity model is disposed as
        /// soon as the query has run.
        /// </summary>
        public bool Exists(byte[] endpointId)
        {
            bool result = false;
            using (EmaEntityDataModel dataModel = new EmaEntityDataModel())
            {
                result = dataModel.IntelAmtSetups.Any(s => s.NodeID == endpointId);
            }
            return result;
        }

        /// <summary>
        /// Writes the setup record for an adopted endpoint in the PendingPhase2 state, marks an
        /// admin password change as needed and sets the adoption state to CleanupNeeded.
        /// </summary>
        public void WriteDbValuesForEndpointAdoption(byte[] endpointId, string profileString, string pId, AmtSetup<SecureString> autoprovisioningRecord)
        {
            // DBNull when there is no record or the record has no profile id; otherwise the boxed
            // id.
            var profileId = autoprovisioningRecord == null || autoprovisioningRecord.AmtProfileId == null ? DBNull.Value : (object)autoprovisioningRecord.AmtProfileId;

            // Timestamps follow WriteDbValues for a positive state: LastSetup is now and
            // LastAttempt twenty minutes earlier. Without a record, the MEBx state falls back to
            // doNotSetMebxPassword and the random-admin flag to false.
            var parameters = new List<SqlParameter>() {
                new SqlParameter("@EndpointId", endpointId),
                new SqlParameter("@PID", pId),
                new SqlParameter("@Profile", profileString),
                new SqlParameter("@UserID", Guid.Empty),
                new SqlParameter("@State", (short) AmtProvisioningKeyState.PendingPhase2),
                new SqlParameter("@LastAttempt", DateTime.UtcNow.AddMinutes(-20)),
                new SqlParameter("@LastSetup", DateTime.UtcNow),
                new SqlParameter("@ProfileId", profileId),
                new SqlParameter("@MebxPasswordState", autoprovisioningRecord?.Profile.MebxPasswordState ?? EmaUtils.MebxPasswordState.doNotSetMebxPassword),
                new SqlParameter("@IsAdminPasswordRandom", autoprovisioningRecord?.SetsRandomAdminPassword ?? false),
                new SqlParameter("@IsAdminPasswordChangeNeeded", true),
                new SqlParameter("@AdoptionState", AmtSetupRecord.EndpointAdoptionState.CleanupNeeded)
            };

            MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", null, parameters);
        }

        /// <summary>
        /// Drops the endpoint's stored connect information through
        /// usp_EndpointConnectInfo_DropConnectInfo.
        /// </summary>
        public void RemoveEndpointConnectInfo(byte[] endpointId)
        {
            var parameters = new List<SqlParameter>()
            {
                new SqlParameter("@nodeId", endpointId),
            };

            MeshDatabase.ExecuteNonQuerySql("[dbo].[usp_EndpointConnectInfo_DropConnectInfo]", null, parameters);
        }
    }
}
