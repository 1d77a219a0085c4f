/*
 * Reads AMT credentials for an endpoint from provisioning data. The admin login comes from a
 * parsed setup record, the MEBX password from the endpoint's encrypted provisioning profile, and
 * the setup record itself from the first row of a stored procedure result. A setup record is built
 * only for the usable provisioning states checked below; in every other case callers get null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net;
using System.Security;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Provision;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class AmtCredentialsRepository : IAmtCredentialsRepository
    {
        public AmtCredentialsSecuredPassword ParseAmtCredentials(AmtSetup<SecureString> amtSetupRecord)
        {
            // A null record, or a profile without an admin password, yields null; otherwise the
            // user name is the fixed "admin".
            if (amtSetupRecord == null) { return null; }
            return amtSetupRecord.Profile.AdminPassword != null
                ? new AmtCredentialsSecuredPassword { UserName = "admin", Password = amtSetupRecord.Profile.AdminPassword }
                : null;
        }
        public NetworkCredential GetMebxPassword(Byte[] endpointId)
        {
            var profile = MeshDatabase.GetAmtProvisioningProfileStringByEPId(endpointId);
            var emaUtils = new EmaUtils();

            if (string.IsNullOrEmpty(profile)) { return null; }
            var details = MeshSettings.DecodeProfile(profile, true); //The profile is encrypted
            // Returns null when the decoded profile has no MEBXPASSWORD key. Otherwise the stored
            // value is decrypted and wrapped in a credential with a null user name.
            return !details.ContainsKey("MEBXPASSWORD") ? null : new NetworkCredential(null, emaUtils.DecryptPassword(details["MEBXPASSWORD"].ToString()));
        }

        public AmtSetup<SecureString> GetAmtSetupRecord(byte[] endpointId)
        {
            // Queries by node id with an empty PId and a Filter of 1; only the first returned row
            // is used.
            var pSql = new List<SqlParameter>
            {
                new SqlParameter("@PId", String.Empty),
                new SqlParameter("@Filter", 1),
                new SqlParameter("@NodeId", endpointId),
            };

            using var tab = WebTools.ExecuteDataTableSql("[dbo].[IntelAmtSetup_SelectProvisioningRecord]", null, pSql);
            if (tab == null || tab.Rows.Count == 0) { return null; }

            // The "as short?" cast gives null when the column is DBNull or not a short, and the
            // state check then rejects that null.
            var state = tab.Rows[0]["State"] as short?;

            // Only Completed, DeactivateError, PendingAgentPush or RetryDeactivateOnConnect records
            // are usable. Any other state, including null, returns no record.
            if (state != (short)AmtProvisioningKeyState.Completed && state != (short)AmtProvisioningKeyState.DeactivateError && state != (short)AmtProvisioningKeyState.PendingAgentPush && state != (short)AmtProvisioningKeyState.RetryDeactivateOnConnect)
            {
                return null;  // no amt record to use
            }

            var amtSetupRepo = new AmtSetupRepository();
            var amtSetupRecord = new AmtSetup<SecureString>();
            
            var profileString = tab.Rows[0]["Profile"].ToString();
            amtSetupRecord.Profile = amtSetupRepo.CreateProvisioningProfileObject(profileString);

            // A profile string that cannot be turned into a profile object yields null.
            if (amtSetupRecord.Profile == null) { return null; }
            // A DBNull MebxPasswordState keeps whatever value the parsed profile already holds.
            amtSetupRecord.Profile.MebxPasswordState = tab.Rows[0]["MebxPasswordState"] != DBNull.Value ? (EmaUtils.MebxPasswordState)(short)tab.Rows[0]["MebxPasswordState"] : amtSetupRecord.Profile.MebxPasswordState;
            // state is non-null here because the check above rejects null.
            amtSetupRecord.State = (AmtProvisioningKeyState)state;
            amtSetupRecord.PID = tab.Rows[0]["PID"].ToString();
            return amtSetupRecord;
        }
    }
}
