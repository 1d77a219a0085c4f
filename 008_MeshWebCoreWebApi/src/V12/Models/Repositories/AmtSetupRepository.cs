/*
 * Reads and writes AMT setup records for endpoints through stored procedures and an entity model,
 * and sends binary messages that start provisioning or activation. Profiles are stored as
 * carriage-return-separated NAME=value text. The write methods build that text with encrypted
 * admin passwords, and CreateProvisioningProfileObject parses it back. ReadDbValues combines the
 * parsed profile with the row's columns and a display key from GetStateString. PIDs are stored
 * without their hyphen, and ReadDbValues puts it back after the fourth character.
 */
using TaldaVel.MeshAgent;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.DataCast;
using static MeshServersCommon.code.EmaUtils;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.Manageability.AMT;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshWebCore.WebApi.V12.Models.EntityData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using MeshWebCore.WebApi.Models;
using MeshUtils = TaldaVel.MeshAgent.MeshUtils;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// The AMT Repository
    /// </summary>
    /// <seealso cref="MeshWebCore.WebApi.V12.Models.Repositories.IAmtSetupRepository" />
    public class AmtSetupRepository : IAmtSetupRepository
    {
        /// <summary>
        /// Turns the Creation cell into a DateTime with UTC kind for ReadDbValues.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
        /// <summary>
        /// Maps a provisioning state to a display key. A null state gives null. PendingPhase2 is
        /// the only case where the pid changes the result.
        /// </summary>
        public string GetStateString(AmtProvisioningKeyState? recordState, string pid)
        {
            if (recordState == null)
            {
                return null;
            }

            switch (recordState)
            {
                case AmtProvisioningKeyState.Creation:
                    return "RecordStateUnusedRecord";
                case AmtProvisioningKeyState.PendingPhase1:
                    return "RecordStatePendingActivation";
                case AmtProvisioningKeyState.PendingPhase2:
                    // The pid is compared in hyphenated form, because ReadDbValues reinserts the
                    // hyphen before calling. A stored "USBXXXXX" therefore matches "USBX-XXXX".
                    if (pid == "USBX-XXXX")
                    {
                        return "RecordStateUSBKey";
                    }
                    else
                    {
                        return "RecordStatePendingConfiguration";
                    }
                case AmtProvisioningKeyState.PendingAgentPush:
                    return "RecordStatePendingCredentialPush";
                case AmtProvisioningKeyState.Invalid:
                    return "RecordStateInvalidRecord";
                case AmtProvisioningKeyState.Completed:
                    return "RecordStateProvisioningCompleted";
                case AmtProvisioningKeyState.PendingDeactivate:
                    return "RecordStatePendingDeactivate";
                case AmtProvisioningKeyState.PendingDeactivateAgentPush:
                    return "RecordStatePendingDeactivateCredentialPush";
                case AmtProvisioningKeyState.DeactivateCompleted:
                    return "RecordStateDeactivateCompleted";
                case AmtProvisioningKeyState.DeactivateError:
                    return "RecordStateDeactivateError";
                case AmtProvisioningKeyState.RetryPhase1OnConnect:
                    return "RecordStateRetryActivationOnConnect";
                case AmtProvisioningKeyState.RetryPhase2OnConnect:
                    return "RecordStateRetryConfigurationOnConnect";
                case AmtProvisioningKeyState.RetryAgentPushOnConnect:
                    return "RecordStateRetryCredentialPushOnConnect";
                case AmtProvisioningKeyState.RetryDeactivateOnConnect:
                    return "RecordStateRetryDeactivateOnConnect";
                case AmtProvisioningKeyState.RetryDeactivateAgentPushOnConnect:
                    return "RecordStateRetryDeactivateCredentialPushOnConnect";
                case AmtProvisioningKeyState.MeshPolicy:
                    return "AutoProvisioningEnabled";
            }
            // Any state not listed in the switch yields null, the same as a null state.
            return null;
        }


        /// <summary>
        /// Auto-provisioning records are looked up by node id and the MeshPolicy
        /// state. Other types are looked up by node id only. Returns null when there is no row or
        /// its PID is null, and only the first row is used.
        /// </summary>
        public AmtSetup<SecureString> ReadDbValues(byte[] amtSetupId, SetupType setupType)
        {
            // Declared outside the try so the finally block can dispose the table on every exit
            // path.
            DataTable dt = null;
            var r = new AmtSetup<SecureString>();
            try
            {
                // Auto records go through MeshDatabase. Every other setup type uses WebTools and a
                // node-based procedure.
                if (setupType == SetupType.Auto)
                {
                    var parameters = new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", amtSetupId),
                        new SqlParameter("@State", AmtProvisioningKeyState.MeshPolicy)
                    };
                    dt = MeshDatabase.ExecuteDataTableSql("[dbo].[IntelAmtSetup_SelectByNodeIdAndState]", parameters: parameters);
                }
                else
                {
                    var parameters = new List<SqlParameter>
                    {
                        new SqlParameter("@NodeId", amtSetupId)
                    };
                    dt = WebTools.ExecuteDataTableSql("[dbo].[Nodes_SelectIntelAmtSetupByNodeId]", parameters: parameters);
                }

                // The checks run left to right, so Rows[0] is read only after the row count is
                // known to be non-zero.
                if (dt == null || dt.Rows.Count == 0 || dt.Rows[0]["PID"] == DBNull.Value)
                {

                    return null;
                }

                // The identifier is kept as hex text in the result, not as the raw bytes.
                r.AmtSetupId = TaldaVel.MeshAgent.MeshUtils.BytesToHex(amtSetupId);

                var pid = dt.Rows[0]["PID"].ToString();
                // Assumes the stored PID has at least 8 characters, or Substring throws. For
                // example, "ABCD1234" becomes "ABCD-1234", and any characters after the eighth are
                // dropped.
                pid = pid.Substring(0, 4) + "-" + pid.Substring(4, 4);
                r.PID = pid;
                DateTime creationTime = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dt.Rows[0]["Creation"]);
                r.Creation = creationTime;
                var profile = dt.Rows[0]["Profile"].ToString();
                r.Profile = CreateProvisioningProfileObject(profile);
                // The MebxPasswordState column wins when it is non-null. Otherwise the value
                // parsed from the profile text is used. The cell must hold a boxed short for the
                // cast to succeed.
                var passwordState = (dt.Rows[0]["MebxPasswordState"] != DBNull.Value)
                    ? (short)dt.Rows[0]["MebxPasswordState"] : (short)r.Profile.MebxPasswordState;
                // Any state other than doNotSetMebxPassword counts as a random MEBX password.
                r.SetsRandomMebxPassword = (passwordState != (short)MebxPasswordState.doNotSetMebxPassword);
                // Writes the resolved state back so Profile agrees with the column value used just
                // above.
                r.Profile.MebxPasswordState = (MebxPasswordState)passwordState;
                // A null State cell gives a null State, which in turn gives a null StateString.
                var stateShort = dt.Rows[0]["State"] != DBNull.Value ? (short?)dt.Rows[0]["State"] : null;
                r.State = stateShort != null ? (AmtProvisioningKeyState?)stateShort.Value : null;
                r.StateString = GetStateString(r.State, pid);
                // Set only when the result set has this column. Otherwise AmtProfileId keeps its
                // default.
                if (dt.Columns.Contains("ProfileId"))
                    r.AmtProfileId = dt.Rows[0]["ProfileId"] != DBNull.Value
                        ? (int?)dt.Rows[0]["ProfileId"]
                        : null;

                // ExtraInfo is parsed only when the description contains "windows" in any letter
                // case. The ExtraInfo column is not checked with Contains, so it must exist
                // whenever this condition is reached.
                if (dt.Columns.Contains("ComputerDescription") && dt.Rows[0]["ComputerDescription"] != DBNull.Value &&
                    dt.Rows[0]["ComputerDescription"].ToString().ToLower().Contains("windows") &&
                    dt.Rows[0]["ExtraInfo"] != DBNull.Value)
                {
                    try
                    {
                        var obj = JsonConvert.DeserializeObject<ExtraAMTInfo>(dt.Rows[0]["ExtraInfo"].ToString());
                        r.ExtraAmtInfo = obj;
                    }
                    catch (Exception ex)
                    {
                        // The rethrow makes a malformed ExtraInfo fail the whole read instead of
                        // returning a partly filled record.
                        MeshLogger.Log(MeshLogger.Message.Warning, $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}", "", "", 0, ex);
                        throw;
                    }
                }

                // A null cell counts as false. A missing column leaves SetsRandomAdminPassword at
                // its default.
                if (dt.Columns.Contains("IsAdminPasswordRandom"))
                {
                    r.SetsRandomAdminPassword = (dt.Rows[0]["IsAdminPasswordRandom"] != DBNull.Value) ? (bool)dt.Rows[0]["IsAdminPasswordRandom"] : false;
                }

                return r;
            }
            finally
            {
                // Runs on the early null return, the normal return and exceptions alike.
                if (dt != null)
                    dt.Dispose();
            }
        }

        /// <summary>
        /// Parses profile text into settings. Null or whitespace input yields null rather than an
        /// empty profile. Keys are case-insensitive, unknown keys are ignored, and a key that
        /// repeats overwrites its earlier value.
        /// </summary>
        public ProvisioningProfile<SecureString> CreateProvisioningProfileObject(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile)) return null;
            var settings = new ProvisioningProfile<SecureString>();
            // Only '\r' separates entries. A '\n' would stay inside the name or value.
            foreach (var parts in profile.Split('\r'))
            {
                int i = parts.IndexOf('=');
                // Skips entries with no '=' or with an empty name, such as "=1".
                if (i <= 0) continue;

                // Only the name is lowercased, so "MA=1" written by the methods below matches
                // "ma". Values keep their case.
                var name = parts.Substring(0, i).ToLower();
                // The value is everything after the first '=', so later '=' characters stay in the
                // value.
                string value = parts.Substring(i + 1);

                if (name.Equals("pps")) { settings.PPS = value; continue; }
                // The flags TL, MA and CR are true only for the exact value "1". Any other text,
                // including "true", gives false.
                if (name.Equals("tl")) { settings.UsesTLS = (value == "1"); continue; }
                if (name.Equals("ma")) { settings.UsesEmaAccount = (value == "1"); continue; }
                if (name.Equals("cr")) { settings.UsesCIRA = (value == "1"); continue; }
                if (name.Equals("cx"))
                {
                    // A value that begins with the environment-detection prefix clears the
                    // intranet suffix. Any other value is stored as given.
                    if (value.StartsWith(MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings.EnvironmentDetectionDomainSuffixStart))
                        settings.CiraIntranetSuffix = null;
                    else
                        settings.CiraIntranetSuffix = value;
                    continue;
                }
                if (name.Equals("ap"))
                {
                    // Values longer than 33 characters are decrypted, and shorter ones are taken
                    // as plain text. An empty AP, as written when the admin password is random,
                    // gives an empty SecureString.
                    var password = value.Length > 33 ? TaldaVel.MeshAgent.MeshUtils.DecryptPassword(value) : value;
                    settings.AdminPassword = new SecureString();
                    foreach (var c in password) { settings.AdminPassword.AppendChar(c); }
                    continue;
                }
                if (name.Equals("ach"))
                {
                    // An empty value becomes null. For example, "ACH=" written when there is no
                    // certificate reads back as a null hash.
                    if (value == string.Empty)
                    {
                        value = null;
                    }

                    settings.ProvisionCertificateHash = value;
                    continue;
                }
                if (name.Equals("dnx"))
                {
                    if (value == string.Empty)
                    {
                        value = null;
                    }

                    settings.ProvisioningDnsSuffix = value;
                    continue;
                }

                if (name.Equals("mebxpasswordstate"))
                {
                    if (value == string.Empty)
                    {
                        value = null;
                    }

                    if (value != null)
                    {
                        // The result of TryParse is not checked. Text it rejects assigns the
                        // enum's default value, while an empty value leaves the existing setting
                        // unchanged.
                        Enum.TryParse(value, out MebxPasswordState mebxPasswordState);
                        settings.MebxPasswordState = mebxPasswordState;
                    }

                    continue;
                }
            }

            return settings;
        }

        public void DeleteDbValues(byte[] _nodeId, Guid user)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@NodeId", _nodeId)
            };
            // Removes the node's setup row by node id alone.
            MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_DeleteByNodeId]", parameters: parameters);
        }

        public void WriteDbValues(byte[] _nodeId, string pid, string profile, Guid userId, short recordState, MebxPasswordState mebxPasswordState)
        {
            // Hyphens are stripped, so "ABCD-1234" is stored as "ABCD1234", which ReadDbValues
            // splits again. ProfileId is always written as null here.
            var parameters = new List<SqlParameter> {
                    new SqlParameter("@EndpointId", _nodeId),
                    new SqlParameter("@PID", pid.Replace("-", "")),
                    new SqlParameter("@Profile", profile),
                    new SqlParameter("@UserID", userId),
                    new SqlParameter("@State", recordState),
                    new SqlParameter("@ProfileId", DBNull.Value),
                    new SqlParameter("@MebxPasswordState", (short)mebxPasswordState)
            };

            var lastAttemptSqlParam = new SqlParameter("@LastAttempt", DBNull.Value);
            // Declared as DateTime so the parameter keeps that type even while its value is
            // DBNull.
            lastAttemptSqlParam.DbType = System.Data.DbType.DateTime;
            var lastSetupSqlParam = new SqlParameter("@LastSetup", DBNull.Value);
            lastSetupSqlParam.DbType = System.Data.DbType.DateTime;

            // Only states above Creation get timestamps. LastAttempt is backdated 20 minutes,
            // e.g. 11:40 when written at 12:00 UTC. Creation leaves both columns null.
            if (recordState > (short)AmtProvisioningKeyState.Creation)
            {
                lastAttemptSqlParam.Value = DateTime.UtcNow.AddMinutes(-20);
                lastSetupSqlParam.Value = DateTime.UtcNow;
            }

            parameters.Add(lastAttemptSqlParam);
            parameters.Add(lastSetupSqlParam);
            MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", parameters: parameters);
        }

        public void WriteDbValuesForEnablingAutoProvisioning(
            bool usesEmaAccount,
            string amtAdminPassword,
            byte[] endpointGroupId,
            bool suppressRedoPhase2,
            int? amtProfileId = null,
            AmtCertificate amtCertificate = null,
            bool SetsRandomMebxPassword = false,
            bool setsAdminRandomPassword = false,
            bool isAdminPasswordChangeNeeded = false)
        {
            // Without a certificate, both the hash and the DNS suffix are null. They then join the
            // profile as empty "ACH=" and "DNX=" entries, which parse back as null.
            var provisioningCertificateHash = amtCertificate != null ? amtCertificate.Thumbprint : null;
            var provisioningCertificateDnsSuffix = amtCertificate != null ? amtCertificate.CommonName : null;
            // When the admin password is random, no password is stored, and AP is written empty.
            var encryptedPassword = setsAdminRandomPassword
                ? string.Empty
                : TaldaVel.MeshAgent.MeshUtils.EncryptPassword(amtAdminPassword);
            // These keys match the ones CreateProvisioningProfileObject reads, which lowercases
            // them. No TL, CR or CX entries are written, so those flags parse as false.
            var profile =
                        "MA=" + (usesEmaAccount ? "1" : "0") + "\r" +
                        "AP=" + encryptedPassword + "\r" +
                        "ACH=" + provisioningCertificateHash + "\r" +
                        "DNX=" + provisioningCertificateDnsSuffix;
            // A random MEBX password is recorded as setRandomMebxPasswordPending, otherwise as
            // doNotSetMebxPassword.
            var provisioningStatus = (SetsRandomMebxPassword
                    ? MebxPasswordState.setRandomMebxPasswordPending
                    : MebxPasswordState.doNotSetMebxPassword);

            // The row is keyed by the endpoint group id passed in, with an empty user id and the
            // MeshPolicy state. ReadDbValues looks for that state when the setup type is Auto.
            var parameters = new List<SqlParameter> {
                new SqlParameter("@EndpointId", endpointGroupId),
                new SqlParameter("@Profile", profile),
                new SqlParameter("@UserID", Guid.Empty),
                new SqlParameter("@State", (int)AmtProvisioningKeyState.MeshPolicy),
                new SqlParameter("@SuppressPhase2", suppressRedoPhase2),
                new SqlParameter("@MebxPasswordState", (short)provisioningStatus),
                new SqlParameter("@IsAdminPasswordRandom", setsAdminRandomPassword),
                new SqlParameter("@IsAdminPasswordChangeNeeded", isAdminPasswordChangeNeeded)
            };

            var lastAttemptSqlParam = new SqlParameter("@LastAttempt", DBNull.Value);
            lastAttemptSqlParam.DbType = System.Data.DbType.DateTime;
            var lastSetupSqlParam = new SqlParameter("@LastSetup", DBNull.Value);
            lastSetupSqlParam.DbType = System.Data.DbType.DateTime;
            // Unlike WriteDbValues, both timestamps stay null whatever the state.
            parameters.Add(lastAttemptSqlParam);
            parameters.Add(lastSetupSqlParam);

            // The literal PID depends only on whether a certificate was supplied.
            if (amtCertificate == null)
            {
                parameters.Add(new SqlParameter("@PID", "HBPXXXXX"));
            }
            else
            {
                parameters.Add(new SqlParameter("@PID", "PKIXXXXX"));
            }

            // A null profile id is sent as DBNull explicitly, so the parameter is always present.
            if (amtProfileId != null)
            {
                parameters.Add(new SqlParameter("@ProfileId", amtProfileId));
            }
            else
            {
                parameters.Add(new SqlParameter("@ProfileId", DBNull.Value));
            }

            MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", parameters: parameters);
        }

        public void TriggerProvisioning(byte[] nodeid)
        {
            // The writer comes from a shared pool and must go back through RecycleBinaryWriter
            // once the bytes are taken.
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            // Writes the int 13 followed by the first 32 bytes of nodeid. An id shorter than 32
            // bytes makes Write throw, and bytes beyond 32 are not sent.
            writer.Write((int)13); writer.Write(nodeid, 0, 32);
            // ToArray copies the stream's contents, so the message bytes do not depend on the
            // writer after it is recycled.
            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage("SwarmAlertBlast", ((MemoryStream)writer.BaseStream).ToArray());
            MeshUtils.RecycleBinaryWriter(writer);
        }

        public void SendAmtActivationMessage(string nodeIdHex)
        {
            BinaryWriter writer = MeshUtils.GetBinaryWriter();
            // The three shorts are converted to network byte order, giving a 6-byte payload. The
            // node's hex id is used as the message destination.
            writer.Write(IPAddress.HostToNetworkOrder((short) 53));

            writer.Write(IPAddress.HostToNetworkOrder((short) 6));

            writer.Write(IPAddress.HostToNetworkOrder((short) 3));

            WebApiGlobalConfiguration.Singleton.MessageManager.SendMessage(nodeIdHex, ((MemoryStream) writer.BaseStream).ToArray());

            MeshUtils.RecycleBinaryWriter(writer);
        }

        public bool Exists(byte[] endpointId)
        {
            var exists = false; 

            // The entity context is disposed when the using block ends, after Any has run its
            // query.
            using (var amtEntities = new EmaEntityDataModel())
            {
                exists = amtEntities.IntelAmtSetups.Any(s => s.NodeID == endpointId);
            }

            return exists;
        }

        public void WriteDbValuesForEndpointAdoption(byte[] endpointId, string amtPassword, string pId, AmtSetup<SecureString> autoprovisioningRecord)
        {
            // Checked before any encryption or database work, because the profile and several
            // parameters read from this record.
            if (autoprovisioningRecord == null)
            {
                throw new ArgumentNullException(nameof(autoprovisioningRecord));
            }

            // The admin password is always encrypted here, unlike auto-provisioning, where a
            // random password leaves AP empty.
            var encryptedAmtPassword = TaldaVel.MeshAgent.MeshUtils.EncryptPassword(amtPassword);

            // Only MA and AP are written, so the adopted endpoint's profile has no certificate
            // hash or DNS suffix, and those read back as null.
            var profile =
                        "MA=" + (autoprovisioningRecord.Profile.UsesEmaAccount ? "1" : "0") + "\r" +
                        "AP=" + encryptedAmtPassword;


            // The adopted endpoint starts in PendingPhase2 with a forced admin password
            // change and CleanupNeeded. It inherits the profile id, MEBX state and
            // random-password flag from the auto-provisioning record.
            var parameters = new List<SqlParameter> {
                    new SqlParameter("@EndpointId", endpointId),
                    new SqlParameter("@PID", pId),
                    new SqlParameter("@Profile", profile),
                    new SqlParameter("@UserID", Guid.Empty),
                    new SqlParameter("@State", (short)AmtProvisioningKeyState.PendingPhase2),
                    new SqlParameter("@LastAttempt", DateTime.UtcNow.AddMinutes(-20)),
                    new SqlParameter("@LastSetup", DateTime.UtcNow),
                    new SqlParameter("@ProfileId", autoprovisioningRecord.AmtProfileId),
                    new SqlParameter("@MebxPasswordState", autoprovisioningRecord.Profile.MebxPasswordState),
                    new SqlParameter("@IsAdminPasswordRandom", autoprovisioningRecord.SetsRandomAdminPassword),
                    new SqlParameter("@IsAdminPasswordChangeNeeded", true),
                    new SqlParameter("@AdoptionState", AmtSetupRecord.EndpointAdoptionState.CleanupNeeded)
            };

            MeshDatabase.ExecuteNonQuerySql("[dbo].[IntelAmtSetup_Update]", parameters: parameters);
        }

        public void RemoveEndpointConnectInfo(byte[] endpointId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@nodeId", endpointId)
            };

            // Drops the stored connect information for the endpoint. Note that the parameter name
            // here is the lower-case @nodeId.
            MeshDatabase.ExecuteNonQuerySql("[dbo].[usp_EndpointConnectInfo_DropConnectInfo]", parameters: parameters);
        }
    }
}
