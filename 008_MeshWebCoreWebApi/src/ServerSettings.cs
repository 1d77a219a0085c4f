/*
 * Reads and writes server settings keyed by name and numeric type through stored procedures,
 * optionally encrypting the text value. GetSetting and SetSetting do the raw row access.
 * GetSecureSetting decrypts what GetSetting returns, and SetSecureSetting encrypts before handing
 * off to SetSetting. The encrypting certificate comes from GetMeshSettingsCertificate and must be
 * passed in by the caller, while decryption passes no certificate. GetSettingKeyValue separately
 * parses multi-line key=value text.
 */
using MeshServersCommon;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;

public class ServerSettings
    {
        public static X509Certificate2 CacheCert = null;
 
        /// <summary>
        /// Takes the first certificate whose subject string from
        /// CertificateOperations.GetCertificateString starts with MeshSettingsCertificate, ignoring
        /// case. Store errors are swallowed, so the result is null when neither store yields a
        /// match.
        /// </summary>
        public static X509Certificate2 GetMeshSettingsCertificate()
        {
            X509Certificate2 cryptocert = null;

            // Try to get the settings certificate from several places
            try
            {
                using (X509Store store = new X509Store("My", StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 installedcert in store.Certificates)
                    {
                        if ((CertificateOperations.GetCertificateString(installedcert.Subject).StartsWith("MeshSettingsCertificate", StringComparison.CurrentCultureIgnoreCase)))
                        {
                            cryptocert = installedcert;
                            break;
                        }
                    }
                    store.Close();
                }
            }
            catch (Exception) { }
            // A match in the CurrentUser store wins, and LocalMachine is searched only when none
            // was found.
            if (cryptocert != null) return cryptocert;
            try
            {
                using (X509Store store = new X509Store("My", StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 installedcert in store.Certificates)
                    {
                        if ((CertificateOperations.GetCertificateString(installedcert.Subject).StartsWith("MeshSettingsCertificate", StringComparison.CurrentCultureIgnoreCase)))
                        {
                            cryptocert = installedcert;
                            break;
                        }
                    }
                    store.Close();
                }
            }
            catch (Exception) { }
            return cryptocert;
        }

        /// <summary>
        /// Returns false when the row is missing, decryption reports false or anything throws. In
        /// those cases valstr stays null, though valint may already hold the row's number.
        /// </summary>
        public static bool GetSecureSetting(string name, int type, out string valstr, out int valint)
        {
            valstr = null;
            valint = 0;
            try
            {
                string encrypted;
                if (!GetSetting(name, type, out encrypted, out valint)) return false;
                if (MeshSettings.DecryptSettingValue(ref encrypted, null) == false) return false;
                valstr = encrypted;
                return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Null covers a missing row, failed decryption and an exception alike.
        /// </summary>
        public static string GetSecureSettingStr(string name, int type)
        {
            string valstr = null;
            int valint = 0;
            if (!GetSecureSetting(name, type, out valstr, out valint)) return null;
            return valstr;
        }

        public static bool GetSetting(string name, int type, out string valstr, out int valint)
        {
            valstr = null;
            valint = 0;
            DataTable dt = WebTools.ExecuteDataTableSql("[dbo].[ServerSettings_SelectByNameAndType]", null,
                new List<System.Data.SqlClient.SqlParameter>()
                {
                new System.Data.SqlClient.SqlParameter("@Name", name),
                new System.Data.SqlClient.SqlParameter("@Type", type),
                });
            try
            {
                // Only the first row is read. A row whose Value and ValueInt are both DBNull still
                // returns true, with null and 0.
                if (dt == null || dt.Rows.Count == 0) return false;
                if (dt.Rows[0]["Value"] != System.DBNull.Value) valstr = dt.Rows[0]["Value"].ToString();
                // Unboxing with (int) needs the column to hold an Int32, and another numeric type
                // throws InvalidCastException.
                if (dt.Rows[0]["ValueInt"] != System.DBNull.Value) valint = (int)dt.Rows[0]["ValueInt"];
            }
            finally { if (dt != null) dt.Dispose(); }
            return true;
        }

        /// <summary>
        /// Returns false without touching the database when no certificate is given or when
        /// encryption returns null or throws. Otherwise the ciphertext replaces any existing row.
        /// </summary>
        public static bool SetSecureSetting(string name, int type, string valstr, int valint, X509Certificate2 cryptocert)
        {
            if (cryptocert == null) return false;
            try
            {
                valstr = MeshSettings.EncryptSettingValue(valstr, cryptocert);
                if (valstr == null) return false;
                return SetSetting(name, type, valstr, valint);
            }
            catch (Exception) { return false; }
        }

        public static bool SetSetting(string name, int type, string valstr, int valint)
        {

            // Delete the setting, then insert it again if a value is given
            MeshDatabase.ExecuteNonQuerySql("[dbo].[ServerSettings_DeleteByNameAndType]", null,
                new List<System.Data.SqlClient.SqlParameter>()
                {
                new System.Data.SqlClient.SqlParameter("@Name", name),
                new System.Data.SqlClient.SqlParameter("@Type", type),
                });
            // A null value leaves the setting deleted and valint unstored, and true is returned
            // either way.
            if (valstr != null)
            {
                MeshDatabase.ExecuteNonQuerySql("[dbo].[ServerSettings_Insert]", null,
                    new List<System.Data.SqlClient.SqlParameter>()
                    {
                    new System.Data.SqlClient.SqlParameter("@Name", name),
                    new System.Data.SqlClient.SqlParameter("@Type", type),
                    new System.Data.SqlClient.SqlParameter("@Value", valstr),
                    new System.Data.SqlClient.SqlParameter("@Valueint", valint),
                    });
            }
            return true;
        }

        /// <summary>
        /// Compares the text before the first '=' on each line with key, ignoring case, and returns
        /// everything after that '='. The last matching line wins, and no match gives an empty
        /// string. For example, "Host=a\r\nUrl=x=1" with key "url" yields "x=1".
        /// </summary>
        public static string GetSettingKeyValue(string setting , string key) 
        {
            string result = string.Empty;
            // Collapses the platform line break to a single '\r' so that splitting on one
            // character separates the lines.
            setting = setting.Replace(Environment.NewLine, "\r");
            setting.Split('\r').ToList().ForEach(r =>
            {
                if (r.Split('=')[0].ToLower() == key.ToLower())
                    result = r.Split(new[] { '=' }, 2)[1];
            });
            return result;
        }
    }
