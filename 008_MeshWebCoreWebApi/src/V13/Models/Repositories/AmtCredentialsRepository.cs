namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security;
    using System.Net;

    using MeshServersCommon;
    using MeshServersCommon.code;
    using MeshServersCommon.code.DB.Databases;
    using MeshServersCommon.Manageability.AMT.Provision;

    /// <summary>
    /// Reads AMT credentials from the setup record stored for an endpoint.
    /// </summary>
    public class AmtCredentialsRepository : IAmtCredentialsRepository
    {
        /// <summary>
        /// Parse all kinds of credentials from an AMT setup record.
        /// </summary>
        /// <param name="amtSetupRecord">An AMT setup record</param>
        /// <returns>A model consolidating the credentials in the record</returns>
        public AmtCredentialsSecuredPassword ParseAmtCredentials(AmtSetup<SecureString> amtSetupRecord)
        {
            if (amtSetupRecord == null)
            {
                return null;
            }

            // The user name is always "admin". No credentials are returned when the profile has no
            // admin password. Profile is never null on records built by GetAmtSetupRecord.
            return amtSetupRecord.Profile.AdminPassword == null ? null : new AmtCredentialsSecuredPassword
            {
                UserName = "admin",
                Password = amtSetupRecord.Profile.AdminPassword
            };
        }

        /// <summary>
        /// Gets the MEBx password for an endpoint
        /// </summary>
        /// <param name="endpointId">An endpoint ID</param>
        /// <returns>A network credential model with a MEBx password</returns>
        public NetworkCredential GetMebxPassword(byte[] endpointId)
        {
            // Get the AMT provisioning profile from the database
            string profileXmlString = MeshDatabase.GetAmtProvisioningProfileStringByEPId(endpointId);

            // Create an EMA utils object
            EmaUtils emaUtils = new EmaUtils();

            // Make sure the XML string is valid
            if (string.IsNullOrEmpty(profileXmlString))
            {
                // A missing or empty stored profile means no MEBx password.
                return null;
            }

            // Get the profile hash table
            Hashtable ht = MeshSettings.DecodeProfile(profileXmlString, true);

            // Check if the MEBx password is there
            if (!ht.ContainsKey("MEBXPASSWORD"))
            {
                return null;
            }

            // Get the MEBx password from the profile hash table
            var mebxPassword = emaUtils.DecryptPassword(ht["MEBXPASSWORD"].ToString());

            // Only the password is set, and the user name is null.
            return new NetworkCredential(null, mebxPassword);
        }

        /// <summary>
        /// Gets the AMT setup record of an endpoint.
        /// </summary>
        /// <param name="endpointId">An endpoint</param>
        /// <returns></returns>
        public AmtSetup<SecureString> GetAmtSetupRecord(byte[] endpointId)
        {
            AmtSetup<SecureString> amtSetup = null;

            List<SqlParameter> sqlParams = new List<SqlParameter>
            {
                new SqlParameter("@PId", ""),
                new SqlParameter("@Filter", (int)EmaAdminDatabase.FilterIntelAmtSetup.BYENDPOINTID),
                new SqlParameter("@NodeId", endpointId)
            };

            // Only the first returned row is used.
            using (DataTable dt = WebTools.ExecuteDataTableSql(MeshWebCore.Globals.StoredProcedures.SelectIntelAmtSetupProvisioningRecordSpName, null, sqlParams))
            {
                if ((dt == null) || (dt.Rows.Count == 0))
                {
                    return null;
                }

                // Only the states whose credentials may be handed out yield a record.
                short? state = (short)dt.Rows[0]["State"];

                // Return null if we aren't in a managed state
                if (!EmaUtils.ValidateNode(state.Value))
                {
                    return null;
                }

                AmtSetupRepository as_repository = new AmtSetupRepository();

                amtSetup = new AmtSetup<SecureString>();

                // Create a provisioning profile from the profile that is stored as XML in the DB
                string profileXmlString = dt.Rows[0]["Profile"].ToString();
                amtSetup.Profile = as_repository.CreateProvisioningProfileObject(profileXmlString);

                // A profile that cannot be built from the stored XML gives null, so a returned
                // record always has a Profile.
                if (amtSetup.Profile == null)
                {
                    return null;
                }

                // A NULL column keeps the state parsed from the profile XML. A stored value
                // overrides it.
                amtSetup.Profile.MebxPasswordState = dt.Rows[0]["MebxPasswordState"] != (object)System.DBNull.Value
                    ? (EmaUtils.MebxPasswordState)(short)dt.Rows[0]["MebxPasswordState"]
                    : amtSetup.Profile.MebxPasswordState;

                amtSetup.State = (AmtProvisioningKeyState)state.Value;
                amtSetup.PID = dt.Rows[0]["PID"].ToString();
            };

            return amtSetup;
        }
    }
}
