/*
 * Reads AMT provisioning data for one endpoint. It builds a full setup record from a
 * stored-procedure row, decrypts the MEBx password from the stored profile string, and takes admin
 * credentials from a setup record that is already loaded. Each lookup returns null rather than
 * throwing when the row, profile or value it needs is absent.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Net;
using System.Security;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Databases;
using MeshServersCommon.Manageability.AMT.Provision;
using static MeshServersCommon.code.EmaUtils;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class AmtCredentialsRepository : IAmtCredentialsRepository
    {
        /// <summary>
        /// Credentials are produced only when both the record and its profile's admin password are
        /// present. The user name is fixed to "admin", and the same SecureString instance is handed
        /// on.
        /// </summary>
        public AmtCredentialsSecuredPassword ParseAmtCredentials(AmtSetup<SecureString> amtSetupRecord)
        {
            return amtSetupRecord == null
             ? null
             : amtSetupRecord.Profile.AdminPassword != null
             ? new AmtCredentialsSecuredPassword() { UserName = "admin", Password = amtSetupRecord.Profile.AdminPassword }
             : null;
        }

        public NetworkCredential GetMebxPassword(byte[] endpointId)
        {
            // An empty or missing profile string ends the lookup with null before any decoding is
            // tried.
            var profileString = MeshDatabase.GetAmtProvisioningProfileStringByEPId(endpointId);
            var emaUtils = new EmaUtils();
            if (string.IsNullOrEmpty(profileString))
            {
                return null;
            }
            var h = default(Hashtable);
            // The decoded profile is a key/value table; without a MEBXPASSWORD entry there is no
            // password to return.
            h = MeshSettings.DecodeProfile(profileString, true);
            if (!h.ContainsKey("MEBXPASSWORD"))
            {
                return null;
            }
            // The stored value is decrypted here and wrapped in a credential whose user name is
            // null.
            return new NetworkCredential(null, emaUtils.DecryptPassword(h["MEBXPASSWORD"].ToString()));
        }

        public AmtSetup<SecureString> GetAmtSetupRecord(byte[] endpointId)
        {
            var emaAdminDatabase = new EmaAdminDatabase();

            var deviceIdSqlParam = new SqlParameter("@NodeId", endpointId);
            var filterSqlParam = new SqlParameter("@Filter", EmaAdminDatabase.FilterIntelAmtSetup.BYENDPOINTID);
            var pidSqlParam = new SqlParameter("@PId", string.Empty);

            // The stored procedure is told to filter by endpoint id, and the PID parameter is sent
            // as an empty string.
            var parameters = new List<DbParameter> { pidSqlParam, filterSqlParam, deviceIdSqlParam };
            var result = emaAdminDatabase.ExecuteRowsSPRs("[dbo].[IntelAmtSetup_SelectProvisioningRecord]", parameters);

            // A null result or an empty row set means the endpoint has no provisioning record.
            if (result == null || result.Rows.Count == 0)
            {
                return null;
            }

            // Only the first row is used, and its State must pass ValidateNode or no record is
            // returned.
            if (!ValidateNode((short) result.Rows[0]["State"])) return null;

            var repository = new AmtSetupRepository();
            var nodeForProv = new AmtSetup<SecureString>();

            var profileString = result.Rows[0]["Profile"].ToString();
            // The profile text is parsed into an object; a null result aborts the whole lookup.
            nodeForProv.Profile = repository.CreateProvisioningProfileObject(profileString);
            if (nodeForProv.Profile == null) return null;

            // A database NULL leaves the state the parsed profile already carries; otherwise the
            // column's short is cast to the enum.
            nodeForProv.Profile.MebxPasswordState = result.Rows[0]["MebxPasswordState"] != System.DBNull.Value
                    ? (EmaUtils.MebxPasswordState)(short)result.Rows[0]["MebxPasswordState"]
                    : nodeForProv.Profile.MebxPasswordState;
            nodeForProv.State = (AmtProvisioningKeyState?)(short)result.Rows[0]["State"];
            nodeForProv.PID = result.Rows[0]["PID"].ToString();
            return nodeForProv;
        }
    }
}
