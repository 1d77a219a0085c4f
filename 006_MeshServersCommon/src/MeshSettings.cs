using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.CryptoEma;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Data.SqlClient;
using System.Configuration;
using System.Windows.Forms;
using Crypto.Lib;
using System.Formats.Nrbf;
using Intel.LANRAVO.CryptoExtensions;
using System.DirectoryServices.Protocols;
using System.Net.Http;
using System.Linq.Expressions;
using System.Data;

namespace MeshServersCommon
{
    /// <summary>
    /// This class implements methods shared between multiple servers with no direct access to the web server. (For example:
    /// EMAService, Scheduler and the Security Server)
    /// </summary>
    public class MeshSettings : IEmaSettings
    {
        public static string[] Settings = null; // Server settings, different depending on the server name we are running under.
        private enum SettingsType { Generic = 1, MachineIdentifiers = 2 }; // Used in EMADatabase -> ServerSettings -> Type
        public static string SettingsDir = null; // Folder where EmaSettings.txt is located
        public static Hashtable extraServerSettings = new Hashtable();
        private static string companyName = "Intel";
        private const string GetSecureSettingsSqlCmd = "SELECT Name, Value FROM ServerSettings WHERE Type=@type";

        private static string ProgramFilesX86 = System.Environment.ExpandEnvironmentVariables("%SystemDrive%\\Program Files (x86)\\");
        private static string EMAPlatformManagerFolderPath = ProgramFilesX86 + companyName + "\\Platform Manager";
        public static string EMAPlatformManagerRunTimeSettingPath =
            EMAPlatformManagerFolderPath + "\\Runtime\\MeshSettings";

        public static X509Certificate2 SettingsEncodeCert = null;

        // Cache certificate to avoid searching it by thumbprint everytime we need it.
        public static X509Certificate2 CacheCert = null;

        // The userkey used to manage the IDER credentials for the local system. Features include clearing HECI, connection status, HW, FW versions, etc...
        public const string amtUserNameForEMA = "EMA-user";

        /// <summary>
        /// Converts a sting of CR and = seperated name / values into a Hashtable. All names are converted to upper case.
        /// </summary>
        public static Hashtable DecodeProfile(string settings, bool upperkey = true)
        {
            Hashtable r = new Hashtable();
            if ((settings == null) || (settings.Length == 0)) return r;
            string[] nsets = settings.Replace("\r\n", "\r").Split('\r');
            foreach (string nset in nsets)
            {
                int i = nset.IndexOf('=');
                if (i > 1)
                {
                    string name = nset.Substring(0, i);
                    string value = nset.Substring(i + 1);
                    if (upperkey) { name = name.ToUpper(); }
                    r[name] = value;
                }
            }
            return r;
        }

        /// <summary>
        /// Converts a Hashtable of name/values into a a sting of CR and = seperated values. No encryption applied.
        /// </summary>
        public static string EncodeProfile(Hashtable settings)
        {
            StringBuilder sb = MeshUtils.GetStringBuilder();

            foreach (string key in settings.Keys)
            {
                if (key != null)
                {
                    object v = settings[key];
                    if (v != null && v.GetType() == typeof(string))
                    {
                        sb.Append(key);
                        sb.Append("=");
                        sb.Append((string)v);
                        sb.Append("\r");
                    }
                }
            }

            string retStr = sb.ToString();
            MeshUtils.RecycleStringBuilder(sb);
            return retStr;

        }

        public static void GetSettingsForAutoScaling(string servername, bool skipself_swarm, out Hashtable swarmservers)
        {
            swarmservers = new Hashtable();
            //read the vault - check for any new or remove swarmServer entry
            string str;
            int n;
            if (GetSecureSetting(servername, 1, out str, out n) == true)
            {
                // This overwrites the static Settings that Setup filled, so GetTextFile, GetLines
                // and GetTargetCertNameAndHashFromSettings then see this server's vault text.
                Settings = str.Replace("\r\n", "\r").Split('\r');
                foreach (string s in Settings)
                {
                    n = s.IndexOf('=');
                    if (n > 1)
                    {
                        string name = s.Substring(0, n).ToLower();
                        string value = s.Substring(n + 1);
                        if (name.StartsWith("swarmserver"))
                        {
                            ushort sid = 0;
                            if (ushort.TryParse(name.Substring(11), out sid))
                            {
                                Boolean validEntry = true;
                                if (skipself_swarm)
                                {
                                    // When skipself_swarm is set, only the entry whose number
                                    // equals this machine's DBCore.ServerId is dropped.
                                    if (sid != DBCore.ServerId)
                                        validEntry = true;
                                    else
                                        validEntry = false;
                                }


                                if (validEntry == true)
                                {
                                    string[] v = value.Split(':');
                                    // The value must hold exactly one ':'. An IPv6 literal
                                    // contains more colons and is skipped.
                                    if (v.Length == 2)
                                    {
                                        int port = 0; ;
                                        if (int.TryParse(v[1], out port))
                                        {
                                            IPAddress ip = null;
                                            if (IPAddress.TryParse(v[0], out ip))
                                            {
                                                // A later entry with the same sid replaces an
                                                // earlier one.
                                                swarmservers[sid] = new IPEndPoint(ip, port);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Setup this application, load settings and start loggin.
        /// </summary>
        public static bool Setup(string servername)
        {
            // Get the database connection string
            try
            {
                string optype, method, targetgrp, location;
                // Get connection string for Service, don't worry about which Database backend (it will be sqlserver by default for V7)
                DBCore.DbConnectionString = DBCore.GetConnStrSettings(out optype, out method, out targetgrp, out location);
            }
            catch (ConfigurationErrorsException)
            {
                throw;
            }
            // This fallback points at a local default instance with integrated security, and it is
            // kept only if a test connection succeeds.
            if (DBCore.DbConnectionString == null)
            {
                // Can't find the connection string. Setup a default one.
                DBCore.DbConnectionString = @"Data Source=.;Initial Catalog=EMADatabase;Integrated Security=True;Connect Timeout=15;Encrypt=False;TrustServerCertificate=False";
                if (DBCore.TestDatabaseConnection(false) == false) { DBCore.DbConnectionString = null; return false; }
            }

            // Once we have a valid database connection, setup the rest.
            if (DBCore.ServerId == 0)
            {
                DBCore.ServerId = GetServerIdentifier();
                // An id of 0 means no usable identifier. Clearing the connection string makes
                // later IsDbSet checks fail as well.
                if (DBCore.ServerId == 0) { DBCore.DbConnectionString = null; return false; }
                string str; int n;
                if (GetSecureSetting(servername, (int)SettingsType.Generic, out str, out n) == true)
                {
                    Settings = str.Replace("\r\n", "\r").Split('\r');
                    foreach (string s in Settings)
                    {
                        n = s.IndexOf('=');
                        if (n > 1)
                        {
                            string name = s.Substring(0, n).ToLower();
                            string value = s.Substring(n + 1);
                            // A log path is applied only when the directory already exists.
                            // Otherwise file logging stays in its current state.
                            if (name.Equals("logfilepath")) { if (Directory.Exists(value)) { MeshUtils.LogFilePath = value; MeshLogger.FileLogActive = true; } }
                            // If a path for the Service or the Event log is specified, enable logging (Old format)
                            else if (name.Equals("windowslog") && value == "1") { MeshLogger.WindowsLogActive = true; }
                            else if (name.Equals("tracelog") && (value.ToLower() == "append")) { MeshLogger.StartTrace(null); }
                        }
                    }
                }
            }

            // Success requires both a connection string and a non-zero server id.
            return (DBCore.DbConnectionString != null && DBCore.ServerId != 0);
        }

        /// <summary>
        /// Setup this application, load settings and start loggin.
        /// </summary>
        public static bool SetupDatabaseConnection(string servername)
        {
            // Get the database connection string
            try
            {
                string optype, method, targetgrp, location;
                // Get connection string for Service, don't worry about which Database backend (it will be sqlserver by default for V7)
                DBCore.DbConnectionString = DBCore.GetConnStrSettings(out optype, out method, out targetgrp, out location);
            }
            catch (ConfigurationErrorsException)
            {
                throw;
            }
            if (DBCore.DbConnectionString == null)
            {
                // Can't find the connection string. Setup a default one.
                DBCore.DbConnectionString = @"Data Source=.;Initial Catalog=EMADatabase;Integrated Security=True;Connect Timeout=15;Encrypt=False;TrustServerCertificate=False";
                if (DBCore.TestDatabaseConnection(false) == false) { DBCore.DbConnectionString = null; return false; }
            }

            // Once we have a valid database connection, setup the rest.
            if (DBCore.ServerId == 0)
            {
                DBCore.ServerId = GetServerIdentifier();
                if (DBCore.ServerId == 0) { DBCore.DbConnectionString = null; return false; }
                string str; int n;
                if (GetSecureSetting(servername, (int)SettingsType.Generic, out str, out n) == true)
                {
                    Settings = str.Replace("\r\n", "\r").Split('\r');
                    foreach (string s in Settings)
                    {
                        n = s.IndexOf('=');
                        if (n > 1)
                        {
                            string name = s.Substring(0, n).ToLower();
                            string value = s.Substring(n + 1);
                            if (name.Equals("logfilepath")) { if (Directory.Exists(value)) { MeshUtils.LogFilePath = value; MeshLogger.FileLogActive = true; } }
                            // If a path for the Service or the Event log is specified, enable logging (Old format)
                            else if (name.Equals("windowslog") && value == "1") { MeshLogger.WindowsLogActive = true; }
                            else if (name.Equals("tracelog") && (value.ToLower() == "append")) { MeshLogger.StartTrace(null); }
                        }
                    }
                }
            }
            return (DBCore.DbConnectionString != null && DBCore.ServerId != 0);
        }

        /// <summary>
        /// Returns the unique server instance identifier. This number is incremental and if two server instance is started, they will have a different number.
        /// </summary>
        internal static ushort GetServerIdentifier()
        {
            if (DBCore.ServerId != 0) return DBCore.ServerId;
            if (DBCore.IsDbSet() == false) return 0;

            // Read the server identifier from the database settings
            int n;
            string str;
            // Machine ids are stored under the machine name with Type 2, and the number is kept in
            // ValueInt.
            if (GetSetting(System.Environment.MachineName, (int)SettingsType.MachineIdentifiers, out str, out n))
            {
                // The id must fit in a ushort. A value above 65535 yields 0, which callers treat
                // as failure.
                if (n > 65535) return 0;
                return (ushort)n;
            }

            // If if the server identifier is not found, create a new one
            if (!SetSettingMachineId(System.Environment.MachineName)) return 0;

            // Read the new server identifier from the database settings
            if (GetSetting(System.Environment.MachineName, (int)SettingsType.MachineIdentifiers, out str, out n))
            {
                if (n > 65535) return 0;
                return (ushort)n;
            }

            // We failed to get a server identifier, this is bad.
            return 0;
        }


        /// <summary>
        /// Get a text settings file. First the server will try to load the text from the file name given. If the file does not exists, it will
        /// try to load the file from ServerSettings. If all else fails, return null. The input file name is the default file name.
        /// </summary>
        /// <param name="name">Name of the setting, often the name of the file.</param>
        /// <param name="dbname">Name of the setting used in the EMADatabase -> ServerSettings table, often similar to the file name.</param>
        public static string GetTextFile(string name, string dbname)
        {
            string path = null;
            // Settings must already be loaded by Setup, because a null array throws here. When a
            // name repeats, the last match wins.
            for (int i = 0; i < Settings.Length; i++)
            {
                int n = Settings[i].IndexOf('=');
                if (n > 1)
                {
                    string setname = Settings[i].Substring(0, n).ToLower();
                    string value = Settings[i].Substring(n + 1);
                    if (String.Compare(setname, name, true) == 0)
                    {
                        path = value;
                    }
                }
            }
            if (path != null)
            {
                // A relative or moved path is also looked up in SettingsDir and in the startup
                // folder.
                path = CorrectFilePath(path);
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }

            // Look to see if the file is in the database.
            string str; int n2;
            // The database fallback is read under dbname, not under name, and with Type 1.
            if (GetSecureSetting(dbname, (int)SettingsType.Generic, out str, out n2) == true) return str;

            return null;
        }

        /// <summary>
        /// Get all of any name from the servername settings file
        /// </summary>
        /// <param name="name">Name of the setting, often the name of the file.</param>
        public static string[] GetLines(string name)
        {
            List<string> lines = new List<string>();
            // Unlike GetTextFile, this keeps every matching value in file order, and it compares
            // names without case.
            foreach (string s in Settings)
            {
                int n = s.IndexOf('=');
                if (n > 1)
                {
                    string setname = s.Substring(0, n);
                    string value = s.Substring(n + 1);
                    if (String.Compare(setname, name, true) == 0)
                    {
                        lines.Add(value);
                    }
                }
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Get a text settings file, first try it from a local file, if that fails, try the database, of that fails, return null.
        /// </summary>
        /// <param name="name">Name of the file</param>
        /// <param name="dbname">Database key</param>
        /// <returns></returns>
        public static string[] GetTextFileLines(string name, string dbname)
        {
            string str = GetTextFile(name, dbname);
            if (str == null) return null;
            return str.Replace("\r\n", "\r").Split('\r');
        }


        /// <summary>
        /// Returns the certificate with the given thumbprint, searching the "My" store of the current user first and then of the local machine.
        /// The certificate found is cached.
        /// </summary>
        /// <param name="thumbprint">Thumbprint of the certificate to look for.</param>
        /// <returns>The certificate, or null if it was not found.</returns>
        public static X509Certificate2 GetCertificateFromThumbprint(string thumbprint)
        {
            // The thumbprint comparison ignores case, so a hit on the single cached certificate
            // skips both store scans.
            if (CacheCert != null && string.Compare(CacheCert.Thumbprint, thumbprint, true) == 0)
            {
                return CacheCert;
            }

            // The current user's store is searched before the machine store, so a match there
            // wins. Any store error is swallowed and the next store is tried.
            try
            {
                // Get the certificate from the "current user" store
                X509Certificate2 meshrootcert = null; X509Store store;
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 rootcert in store.Certificates)
                {
                    if (String.Compare(rootcert.Thumbprint, thumbprint, true) == 0) { meshrootcert = rootcert; break; }
                }
                store.Close();
                if (meshrootcert != null)
                {
                    CacheCert = meshrootcert;
                    return CacheCert;
                }
            }
            catch (Exception) { }

            try
            {
                // Get the certificate from the "local machine" store
                X509Certificate2 meshrootcert = null; X509Store store;
                store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                //Since we're only reading the store and not modifiying it, we'll open it on ReadOnly mode.
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 rootcert in store.Certificates)
                {
                    if (String.Compare(rootcert.Thumbprint, thumbprint, true) == 0) { meshrootcert = rootcert; break; }
                }
                store.Close();
                if (meshrootcert != null)
                {
                    CacheCert = meshrootcert;
                    return CacheCert;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Get and decode a setting from the database. Not process based, so that setting can be shared with multiple processes. 
        /// If not found in the database, look in older formats.
        /// </summary>
        /// <param name="cryptoCert">Certificate provided by the caller to avoid searching it in the store everytime</param>
        /// <returns>If falis, settings are not set, if succeeds, settings are set.</returns>
        public static bool GetSecureSetting(string name, int type, out string valstr, out int valint, X509Certificate2 cryptoCert = null)
        {
            valstr = null;
            valint = 0;
            try
            {
                string encrypted;
                if (GetSetting(name, type, out encrypted, out valint) == false)
                {
                    return false;
                }

                string decrypted = encrypted;

                // The current AES-GCM format is tried first; the legacy path then starts again
                // from the untouched database text, because the first attempt may have overwritten
                // it.
                if (!DecryptSettingValue(ref decrypted, cryptoCert))
                {
                    decrypted = encrypted;
                    if (!LegacyDecryptSettingValue(ref decrypted, cryptoCert))
                    {
                        return false;
                    }
                }

                valstr = decrypted;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Get and decode a setting from the database. Not process based, so that setting can be shared with multiple processes. 
        /// Just legacy format.
        /// </summary>
        public static bool GetLegacySecureSetting(string name, int type, out string valstr, out int valint, X509Certificate2 cryptoCert = null)
        {
            valstr = null;
            valint = 0;
            try
            {
                string decrypted;
                if (GetSetting(name, type, out decrypted, out valint) == false)
                {
                    return false;
                }

                if (!LegacyDecryptSettingValue(ref decrypted, cryptoCert))
                {
                    return false;
                }

                valstr = decrypted;
                return true;
            }
            catch (Exception) { return false; }
        }


        /// <summary>
        /// Get and decode a setting from the database as string. Not process based, so that setting can be shared with multiple processes. Returns null if not present.
        /// </summary>
        public static string GetSecureSettingStr(string name, int type)
        {
            string str = null;
            int n = 0;
            if (GetSecureSetting(name, type, out str, out n) == false) return null;
            return str;
        }

        /// <summary>
        /// Get a value from the server database or return false.
        /// </summary>
        public static bool GetSetting(string name, int type, out string valstr, out int valint)
        {
            valstr = null; valint = 0;

            bool exists = false;
            DateTime start = DateTime.Now;
            // Validate ServerSettings table exists
            using (SqlCommand ct = new SqlCommand("select case when exists((select * from information_schema.tables where table_name = 'ServerSettings')) then 1 else 0 end"))
            {
                try
                {
                    using (var dbWrap = DBCore.ExecuteQuerySafe(ct).Result)
                    {
                        try
                        {
                            // An empty or unreadable result counts as "no such setting".
                            if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.HasRows || !dbWrap.DbDataReader.Read())
                            {
                                return false;
                            }

                            // The first query only checks that the ServerSettings table exists, so
                            // a missing table reads as "not found" instead of throwing.
                            exists = dbWrap.DbDataReader.GetSqlInt32(0).Value > 0;
                        }
                        catch (Exception ex)
                        {
                            MeshLogger.Log(MeshLogger.Message.DbWarning, string.Format("ExecuteQuerySafe warning: {0} - {1} - {2}ms", ct.CommandText, ex.ToString(), DateTime.Now.Subtract(start).TotalMilliseconds));
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MeshLogger.Log(MeshLogger.Message.DbWarning, string.Format("ExecuteQuerySafe warning: {0} - {1} - {2}ms", "Validate ServerSettings", ex.ToString(), DateTime.Now.Subtract(start).TotalMilliseconds));
                    exists = false;
                }
            }

            // Retrieve value from table
            if (exists)
            {
                try
                {
                    using (SqlCommand cmd = new SqlCommand(@"SELECT Value, ValueInt FROM ServerSettings WHERE Name=@name AND Type=@type"))
                    {

                        try
                        {
                            cmd.Parameters.AddWithValue("@name", name);
                            cmd.Parameters.AddWithValue("@type", type);

                            using (var dbWrap = DBCore.ExecuteQuerySafe(cmd).Result)
                            {
                                // If no row matches Name and Type, the method returns false with
                                // both outputs left at their defaults.
                                if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.HasRows || !dbWrap.DbDataReader.Read())
                                {
                                    return false;
                                }
                                // Value and ValueInt are read independently. A NULL in either
                                // column leaves that output at null or 0.
                                if (!dbWrap.DbDataReader.IsDBNull(0)) { valstr = dbWrap.DbDataReader.GetSqlString(0).Value; }
                                if (!dbWrap.DbDataReader.IsDBNull(1)) { valint = dbWrap.DbDataReader.GetSqlInt32(1).Value; }
                            }
                        }
                        catch (Exception ex)
                        {
                            MeshLogger.Log(MeshLogger.Message.DbWarning, string.Format("ExecuteQuerySafe warning: {0} - {1} - {2}ms", cmd.CommandText, ex.ToString(), DateTime.Now.Subtract(start).TotalMilliseconds));
                        }
                    }
                }
                catch (Exception ex)
                {
                    MeshLogger.Log(MeshLogger.Message.DbWarning, string.Format("ExecuteQuerySafe warning: {0} - {1} - {2}ms", "Retrieve ServerSettings", ex.ToString(), DateTime.Now.Subtract(start).TotalMilliseconds));
                }

                // After this point the method returns true whenever the table exists, including
                // when the row query itself logged an exception.
                return true;
            }

            return false;
        }

        public static bool GetLegacySecureSettingsByType(int type, out Hashtable values, X509Certificate2 legacyCert)
        {
            values = new Hashtable();
            if (DBCore.IsDbSet() == false) { return false; }
            using (SqlCommand cmd = new SqlCommand(GetSecureSettingsSqlCmd))
            {
                cmd.Parameters.AddWithValue("@type", type);
                using (var dbWrap = DBCore.ExecuteQuerySafe(cmd).Result)
                {
                    // This also returns false when the type has no rows. Rows that fail legacy
                    // decryption are left out silently.
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.HasRows)
                        return false;
                    while (dbWrap.DbDataReader.Read())
                    {
                        if (dbWrap.DbDataReader.IsDBNull(0) || dbWrap.DbDataReader.IsDBNull(1))
                            continue;
                        string s1 = dbWrap.DbDataReader.GetSqlString(1).Value;
                        if (!LegacyDecryptSettingValue(ref s1, legacyCert))
                        {
                            continue;
                        }
                        // Names are trimmed before being added, and Hashtable.Add throws if two
                        // names trim to the same key.
                        values.Add(dbWrap.DbDataReader.GetSqlString(0).Value.Trim(), s1);
                    }
                }
            }
            return true;
        }

        public static bool DecryptSettingValue(ref string valstr, X509Certificate2 cryptoCert = null)
        {
            try
            {
                IAesGcmEncryption aesGcmEncryption = new AesGcmEncryption();
                // The decrypt uses the fixed master key id. A null result is treated the same as
                // an exception.
                valstr = aesGcmEncryption.Decrypt(valstr, AesGcmKey.Key.gcmkey_master, cryptoCert);

                if (valstr == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public static bool LegacyDecryptSettingValue(ref string valstr, X509Certificate2 cryptocertOriginal = null)
        {
            // Split the message
            string strreg = valstr;
            // Legacy values have the form "01\r<thumbprint>\r<base64 RSA-wrapped key>\r<base64
            // serialized blob>", so anything without the "01\r" prefix is not this format.
            if ((strreg == null) || (strreg.StartsWith("01\r") == false)) return false;
            string[] args = strreg.Split('\r');
            // Exactly four CR-separated parts are required. A value that itself contains a CR
            // splits into more parts and is rejected here.
            if (args.Length != 4) { MeshLogger.Trace("DecryptSettingValue() -> args.Length != 4", SoftwareManager.EventSeverity.Console); return false; }

            // Get the certificate
            X509Certificate2 cryptocert;
            // A certificate supplied by the caller is used as given, without checking its
            // thumbprint against args[1] and without checking HasPrivateKey here.
            if (cryptocertOriginal != null)
            {
                cryptocert = cryptocertOriginal;
            }
            else
            {
                // The thumbprint stored inside the value picks the certificate, so each row can
                // name its own key. The lookup also replaces CacheCert.
                cryptocert = GetCertificateFromThumbprint(args[1]);

                if (cryptocert == null || !cryptocert.HasPrivateKey)
                {
                    MeshLogger.Trace("DecryptSettingValue() -> Unable to get certificate with hash: " + args[1], SoftwareManager.EventSeverity.Console);
                    return false;
                }
            }

            // Decrypt using the private key
            byte[] data = Convert.FromBase64String(args[2]);
            try
            {
                // The key is unwrapped with RSA and OAEP padding (the true argument). If the
                // decrypt throws, data still holds the wrapped bytes and is left for the length
                // check below.
                data = ((System.Security.Cryptography.RSACryptoServiceProvider)cryptocert.PrivateKey).Decrypt(data, true);
            }
            catch (Exception)
            {
            }
            // Only a 32-byte result is accepted, which is the key length that
            // Aes256GcmUnprotectData expects.
            if ((data == null) || (data.Length != 32)) { MeshLogger.Trace("DecryptSettingValue() -> Decrypt key failed", SoftwareManager.EventSeverity.Console); return false; }

            // Get the message
            byte[] cipherData = Convert.FromBase64String(args[3]);
            if (cipherData == null || cipherData.Length == 0)
            {
                MeshLogger.Trace("DecryptSettingValue() -> cipher is empty.", SoftwareManager.EventSeverity.Console);
                return false;
            }
            Intel.LANRAVO.CryptoExtensions.AesGcmProtectedBlob aesGcmProtectedBlob = new Intel.LANRAVO.CryptoExtensions.AesGcmProtectedBlob();
            using (MemoryStream stream = new MemoryStream(cipherData))
            {
                try
                {
                    // The blob is parsed as an NRBF record instead of being deserialized into an
                    // object, and it is accepted only if its type name matches
                    // AesGcmProtectedBlob.
                    ClassRecord classRecord = NrbfDecoder.DecodeClassRecord(stream);
                    if (!classRecord.TypeNameMatches(typeof(AesGcmProtectedBlob)))
                    {
                        MeshLogger.Trace("LegacyDecryptSettingValue() -> cannot decrypt the data.", SoftwareManager.EventSeverity.Console);
                        return false;
                    }

                    // A field missing from the record leaves the matching property null. The
                    // unprotect call below then fails inside the try and is logged.
                    aesGcmProtectedBlob.CiphertextAndMac = classRecord.GetArrayRecord("CiphertextAndMac")?.GetArray(typeof(byte[]), true) as byte[];
                    aesGcmProtectedBlob.IV = classRecord.GetArrayRecord("IV")?.GetArray(typeof(byte[]), true) as byte[];
                    aesGcmProtectedBlob.Aad = classRecord.GetArrayRecord("Aad")?.GetArray(typeof(byte[]), true) as byte[];

                    byte[] plainText = CryptoDataProtection.Aes256GcmUnprotectData(aesGcmProtectedBlob, data);
                    valstr = Encoding.UTF8.GetString(plainText);
                    return true;
                }
                catch (Exception ex)
                {
                    MeshLogger.Trace("LegacyDecryptSettingValue() -> cannot decrypt the data. " + ex?.ToString(), SoftwareManager.EventSeverity.Console);
                }
                finally
                {
                    // The cipher buffer and the blob are cleared on every path, including success,
                    // so they must not be used after this block.
                    Array.Clear(cipherData, 0, cipherData.Length);
                    AesGcmProtectedBlob.Clear(aesGcmProtectedBlob);
                }
            }

            return false;
        }

        /// <summary>
        /// Encrypt master ket with public key
        /// </summary>
        /// <param name="masterKey">master key to encrypt</param>
        /// <param name="cryptocert">certificate object</param>
        /// <returns></returns>
        public string EncryptMasterKey(string masterKey, X509Certificate2 cryptocert)
        {
            if (cryptocert == null)
            {
                MeshLogger.Trace("EncryptMasterKey() -> Invalid cryptocert", SoftwareManager.EventSeverity.Console);
                return null;
            }

            string encryptedValue = null;
            try
            {
                // The master key is wrapped with the certificate's RSA public key and OAEP
                // padding, which matches DecryptMasterKey. On failure, null is returned.
                System.Security.Cryptography.RSACryptoServiceProvider rsaa = (System.Security.Cryptography.RSACryptoServiceProvider)cryptocert.PublicKey.Key;
                encryptedValue = Convert.ToBase64String(rsaa.Encrypt(Encoding.UTF8.GetBytes(masterKey), true));
            }
            catch (Exception ex)
            {
                MeshLogger.Trace("EncryptMasterKey() -> Error on Encrypt Operation" + ex.ToString(), SoftwareManager.EventSeverity.Console);
            }
            return encryptedValue;
        }

        /// <summary>
        /// Decrypt master key by using server private key 
        /// </summary>
        /// <param name="encryptedMasterKey"></param>
        /// <param name="cryptocert"></param>
        /// <returns></returns>
        public string DecryptMasterKey(string encryptedMasterKey, X509Certificate2 cryptocert)
        {
            if (cryptocert == null || cryptocert.HasPrivateKey == false)
            {
                MeshLogger.Trace("DecryptMasterKey() -> Invalid cryptocert", SoftwareManager.EventSeverity.Console);
                return null;
            }

            // Invalid base64 throws here, outside the try, and the exception reaches the caller.
            byte[] data = Convert.FromBase64String(encryptedMasterKey);
            try
            {
                System.Security.Cryptography.RSACryptoServiceProvider rsaa = (System.Security.Cryptography.RSACryptoServiceProvider)cryptocert.PrivateKey;
                data = rsaa.Decrypt(data, true);
            }
            catch (Exception ex)
            {
                MeshLogger.Trace("DecryptMasterKey() -> Decrypt key failed" + ex.ToString(), SoftwareManager.EventSeverity.Console);
                return null;
            }

            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Encode a value to be stored in the database
        /// </summary>
        /// <param name="cryptoCert">Certificate provided by the caller to avoid searching it in the store everytime</param>
        public static string EncryptSettingValue(string valstr, X509Certificate2 cryptoCert = null)
        {
            try
            {
                IAesGcmEncryption aesGcmEncryption = new AesGcmEncryption();
                valstr = aesGcmEncryption.Encrypt(valstr, AesGcmKey.Key.gcmkey_master, cryptoCert);
                return valstr;
            }
            catch (Exception ex)
            {
                MeshLogger.Trace("EncryptSettingValue() -> encrypt value error : " + ex.ToString(), SoftwareManager.EventSeverity.Console);
                // On failure this returns an empty string instead of null. Callers that store the
                // result would then save an empty value.
                return string.Empty;
            }
        }

        /// <summary>
        /// Encrypt and store a value in the database.
        /// <param name="cryptoCert">Certificate provided by the caller to avoid searching it in the store everytime</param>
        /// </summary>
        public static bool SetSecureSetting(string name, int type, string valstr, int valint, X509Certificate2 cryptoCert = null)
        {
            // Use AESGCM algorithm to encrypt our value
            try
            {
                IAesGcmEncryption aesGcmEncryption = new AesGcmEncryption();
                // If the encryption throws, nothing is written to the database.
                valstr = aesGcmEncryption.Encrypt(valstr, AesGcmKey.Key.gcmkey_master, cryptoCert);
                return SetSetting(name, type, valstr, valint);
            }
            catch (Exception ex)
            {
                MeshLogger.Trace("SetSecureSetting() -> set value error:  " + ex.ToString(), SoftwareManager.EventSeverity.Console);
                return false;
            }

        }

        /// <summary>
        /// Set a value in the database
        /// </summary>
        public static bool SetSetting(string name, int type, string valstr, int valint)
        {
            if (DBCore.IsDbSet() == false) return false;
            // A null valstr only deletes the row. Otherwise the row is deleted and inserted again
            // in one batch, which keeps a single row per Name and Type. The insert depends on the
            // table's column order: Name, Type, Value, ValueInt and a UTC timestamp.
            using (SqlCommand cmd = new SqlCommand(valstr == null ? "DELETE FROM ServerSettings WHERE Type=@xtype AND Name=@xname;" : "DELETE FROM ServerSettings WHERE Type=@xtype AND Name=@xname; INSERT INTO ServerSettings VALUES (@xname, @xtype, @value, @valueint, GETUTCDATE())"))
            {
                cmd.Parameters.AddWithValue("@xname", name);
                cmd.Parameters.AddWithValue("@xtype", type);
                if (valstr != null)
                {
                    cmd.Parameters.AddWithValue("@value", valstr);
                    cmd.Parameters.AddWithValue("@valueint", valint);
                }
                // The call blocks until the command completes, and the method reports true
                // regardless of how many rows changed.
                DBCore.ExecuteNonQuerySafe(cmd).Wait();
            }
            return true;
        }

        public static bool SetSettingMachineId(string name)
        {
            if (DBCore.IsDbSet() == false) return false;
            using (SqlCommand cmd = new SqlCommand("[dbo].[usp_ServerSettings_SetMachineId]") { CommandType = System.Data.CommandType.StoredProcedure })
            {
                cmd.Parameters.AddWithValue("@MachineName", name);
                DBCore.ExecuteNonQuerySafe(cmd).Wait();
            }
            return true;
        }

        /// <summary>
        /// Create new aes base64 key
        /// </summary>
        /// <returns></returns>
        public static string CreateAesGcmKey()
        {
            var opResult = new AuthenticatedAESCryptoHelper().GenerateKey();
            if (opResult.Success)
                return opResult.Result.ToString();
            return null;
        }

        /// <summary>
        /// Convert a Certificate to a string
        /// </summary>
        public static string CertToStr(X509Certificate2 certificate)
        {
            try
            {
                RandomStringGenerator generator = new RandomStringGenerator();
                byte[] data; NetworkCredential decodedCredentials = new NetworkCredential();
                // A private key can only be exported as PFX with a password. A random password is
                // generated and then appended after a CR, so StrToCert can split the two parts
                // again.
                if (certificate.HasPrivateKey)
                {
                    // Note: We really want to convert the cert and key without a password but this broke in .NET 2.0, so we are setting
                    // a really long. password (Export really want a password to export a key, which seems rather odd)
                    decodedCredentials.Password = generator.GenerateAmtRandomPassword();
                    data = certificate.Export(X509ContentType.Pfx, decodedCredentials.Password);
                }
                else
                {
                    data = certificate.Export(X509ContentType.Cert);
                }

                if (data != null)
                {
                    if (decodedCredentials.Password != null)
                    {
                        // The output has two forms: "base64Pfx\rpassword" when a key is present,
                        // or plain "base64Cert" without one.
                        return Convert.ToBase64String(data) + "\r" + decodedCredentials.Password;
                    }
                    else
                    {
                        return Convert.ToBase64String(data);
                    }
                }
                else return null;
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Convert a string to a Certificate
        /// </summary>
        public static X509Certificate2 StrToCert(string str, bool includePrivateKey = true)
        {
            try
            {
                string[] s = str.Split('\r');
                // One part means a public-only certificate. Two parts mean PFX plus password. Any
                // other count returns null.
                if (s.Length == 1) return new X509Certificate2(Convert.FromBase64String(s[0]));
                if (s.Length == 2)
                {
                    X509Certificate2 keyCert = null;
                    try
                    {
                        // First try.
                        keyCert = new X509Certificate2(Convert.FromBase64String(s[0]), s[1], X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    }
                    catch (Exception)
                    {
                        keyCert = null;
                    }

                    if (keyCert == null)
                    {
                        // Try again... weird problems with network service / local service search for certificates, can only detect certicates from localmachine
                        keyCert = new X509Certificate2(Convert.FromBase64String(s[0]), s[1], X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    }

                    if (includePrivateKey == false)
                    {
                        // Create a new cert without the private key.
                        X509Certificate2 newkeyCert = new X509Certificate2(keyCert.Export(X509ContentType.Cert));
                        // There is a bug in .net fx 4.5.1 when importing a cert that uses a certificate private which uses a CNG key. This is how we clean the CNG private key.
                        var ceroAux = new CertificateOperations(null, null);
                        ceroAux.CleanUpPrivateKeyAndDisposeCert(keyCert, false);
                        return newkeyCert;
                    }

                    return keyCert;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Delete a setting
        /// </summary>
        public static bool DeleteSetting(string name, int type)
        {
            if (DBCore.IsDbSet() == false) return false;
            using (SqlCommand cmd = new SqlCommand("DELETE FROM ServerSettings WHERE Name=@xname AND Type=@xtype;"))
            {
                cmd.Parameters.AddWithValue("@xname", name);
                cmd.Parameters.AddWithValue("@xtype", type);
                DBCore.ExecuteNonQuerySafe(cmd).Wait();
            }
            return true;
        }

        /// <summary>
        /// Check if the file is in the current folder, might be different that the startup path.
        /// </summary>
        public static string CorrectFilePath(string file)
        {
            FileInfo f = new FileInfo(file);
            if (f.Exists) { return f.FullName; }
            if (SettingsDir != null)
            {
                // Only the file name is kept for the fallbacks, so the search order is the path as
                // given, then SettingsDir, then the startup folder.
                f = new FileInfo(SettingsDir + "\\" + f.Name);
                if (f.Exists) { return f.FullName; }
            }
            f = new FileInfo(Application.StartupPath + "\\" + f.Name);
            if (f.Exists) { return f.FullName; }
            return file;
        }

        /// <summary>
        /// Find and get the Mesh management certificate
        /// </summary>
        public X509Certificate2 GetSettingsCertificate()
        {
            try
            {
                // Search for the managament certificates in all certifciate stores
                foreach (StoreLocation _storeLocation in Enum.GetValues(typeof(StoreLocation)))
                {
                    X509Store localmachineMyStore = new X509Store("My", _storeLocation);
                    localmachineMyStore.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 cert in localmachineMyStore.Certificates)
                    {
                        if (GetCertificateString(cert.Subject).StartsWith("MeshSettingsCertificate", StringComparison.CurrentCultureIgnoreCase))
                        {
                            localmachineMyStore.Close();
                            return cert;
                        }
                    }
                    localmachineMyStore.Close();
                }
            }
            catch { }

            return null;
        }
        
        /// <summary>   Gets master key. </summary>
        /// <param name="serverSettingsCert">   The server settings cert. </param>
        /// <returns>   The master key. </returns>
        public static string GetMasterKey(X509Certificate2 serverSettingsCert)
        {
            //check DB first
            if (serverSettingsCert != null)
            {
                try
                {
                    string encryptedMasterKey = MeshDatabase.GetMasterKeyByThumbprint(serverSettingsCert.Thumbprint);
                    // An empty string, not null, is returned when no key is stored, when
                    // decryption fails, or when no certificate is given.
                    if (encryptedMasterKey == null)
                    {
                        //no value found.
                        return string.Empty;
                    }
                    MeshSettings ms = new MeshSettings();
                    string masterKey = ms.DecryptMasterKey(encryptedMasterKey, serverSettingsCert);
                    if (masterKey == null)
                    {
                        //invalid master key - decryption failed
                        return string.Empty;
                    }
                    return masterKey;
                }
                catch (Exception ex)
                {
                    MeshLogger.Trace("GetMasterKey() -> error: " + ex.ToString(), SoftwareManager.EventSeverity.Console);
                    return string.Empty;
                }
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Get the certificate hostname from a certificate string passed in.
        /// </summary>
        /// <param name="certDataStr"></param>
        /// <returns></returns>
        public static string GetCertificateString(string certDataStr)
        {
            string cn = ""; int i;

            // CN takes priority over O. For example, "CN=host1, O=Org" gives "host1", and "O=\"A,
            // B\"" gives "A, B".
            i = certDataStr.IndexOf("CN=");
            if (i >= 0)
            {
                cn = certDataStr.Substring(i + 3);
                i = cn.IndexOf(",");
                if (i > 0) { cn = cn.Substring(0, i); }
                return cn;
            }

            i = certDataStr.IndexOf("O=");
            if (i >= 0)
            {
                cn = certDataStr.Substring(i + 2);
                // If "O=" ends the string, cn is empty and cn[0] throws.
                if (cn[0] == '\"')
                {
                    cn = cn.Substring(1); i = cn.IndexOf("\"");
                    if (i >= 0) { cn = cn.Substring(0, i); }
                }
                else
                {
                    i = cn.IndexOf(",");
                    if (i > 0) { cn = cn.Substring(0, i); }
                }
                return cn;
            }

            return "Unknown";
        }

        /// <summary>
        /// set setting value based on key provided
        /// </summary>
        /// <param name="setting">setting string</param>
        /// <param name="key">key in setting to find</param>
        /// <param name="value">key in setting to replace with</param>
        /// <returns>setting</returns>
        public static string SetSettingKeyValue(string setting, string key, string value)
        {
            string retSetting = setting;
            try
            {
                setting = setting.Replace(Environment.NewLine, "\r");
                string[] settings = setting.Split('\r');
                string newKeyValue = key + "=" + value;
                string oldKeyValue = string.Empty;
                foreach (string s in settings)
                {
                    // Only the first line whose key matches (ignoring case) is used.
                    if (s.Split('=')[0].ToLower() == key.ToLower())
                    {
                        oldKeyValue = s.ToString();
                        break;
                    }
                }
                // Replace changes every occurrence of the old "key=value" text. If the key is
                // absent, oldKeyValue stays empty and String.Replace throws, so the catch returns
                // the input with CRLF already turned into CR.
                retSetting = setting.Replace(oldKeyValue, newKeyValue); //new items value relplaced
                retSetting = retSetting.Replace("\r", Environment.NewLine);
            }
            catch
            {
                //on error return same setting with no changes
                retSetting = setting;
            }
            return retSetting;
        }

        /// <summary>
        /// Get Setting value based on key.
        /// </summary>
        /// <param name="setting">setting value</param>
        /// <param name="key">key to find</param>
        /// <returns>value</returns>
        public static string GetSettingKeyValue(string setting, string key)
        {
            string result = string.Empty;
            setting = setting.Replace(Environment.NewLine, "\r");
            setting.Split('\r').ToList().ForEach(r =>
            {
                if (r.Split('=')[0].ToLower() == key.ToLower())
                {
                    // The whole text after the first '=' is returned, so "k=a=b" gives "a=b". The last
                    // matching line wins, and no match gives an empty string.
                    result = r.Split(new[] { '=' }, 2)[1];
                }
            });

            return result;
        }
        /// <summary>Gets certificate from database.</summary>
        /// <param name="settingName">      Name of the setting.</param>
        /// <param name="includePrivateKey"></param>
        /// <returns>The certificate from database.</returns>
        public X509Certificate2 GetCertificateFromDatabase(string settingName, bool includePrivateKey = true)
        {
            (string certName, string certHash) = GetTargetCertNameAndHashFromSettings(settingName);

            //try to get the cert by name
            X509Certificate2 targetCert = GetTargetCertByNameFromDatabase(certName, includePrivateKey);
            if (targetCert != null)
            {
                return targetCert;
            }

            //fallback to get the cert by thumbprint
            return GetTargetCertByThumbprintFromDatabase(certHash, includePrivateKey);
        }


        /// <summary>
        /// Gets the MeshServer certificate from the database
        /// </summary>
        /// <param name="includePrivateKey"></param>
        /// <returns>X509Certificate2 object that contains both the public and private key</returns>
        public X509Certificate2 GetTargetCertByNameFromDatabase(string certName, bool includePrivateKey = true)
        {
            if (certName == null) return null;
            string str; int n;
            //Assume if db has the cert then will be encrypted
            if (GetSecureSetting(certName, 3, out str, out n) == false)
                return null;

            return CreateCertificateObjectFromCertString(str, includePrivateKey);
        }

        public X509Certificate2 GetEmaRootCert(bool includePrivateKey = true)
        {
            X509Certificate2 rootcert = null;
            string str; int n;
            if (GetSecureSetting("MeshRootCert", 3,
                out str, out n) == true)
            {
                rootcert = CreateCertificateObjectFromCertString(str, includePrivateKey);
            }

            return rootcert;
        }

        /// <summary>
        /// Get all of the certificate string stored in the database. 
        /// </summary>
        /// <returns></returns>
        public Hashtable GetCertificateStringFromSecureSettings()
        {
            if (DBCore.IsDbSet() == false) { return new Hashtable(); }
            Hashtable certTable = new Hashtable();
            using (SqlCommand cmd = new SqlCommand(GetSecureSettingsSqlCmd))
            {
                cmd.Parameters.AddWithValue("@type", 3);
                using (var dbWrap = DBCore.ExecuteQuerySafe(cmd).Result)
                {
                    if (dbWrap.DbDataReader == null || !dbWrap.DbDataReader.HasRows)
                        return new Hashtable();
                    while (dbWrap.DbDataReader.Read())
                    {
                        if (dbWrap.DbDataReader.IsDBNull(0) || dbWrap.DbDataReader.IsDBNull(1))
                            continue;
                        string s1 = dbWrap.DbDataReader.GetSqlString(1).Value;
                        // Only the current format is decrypted here, so legacy-encrypted
                        // certificate rows are skipped.
                        if (DecryptSettingValue(ref s1))
                            certTable.Add(dbWrap.DbDataReader.GetSqlString(0).Value.Trim(), s1);
                    }
                }
            }

            return certTable;
        }

        public X509Certificate2 CreateCertificateObjectFromCertString(string certString, bool includePrivateKey = true)
        {
            return StrToCert(certString, includePrivateKey);
        }

        public bool GetSettings(string name, int type, out string valStr, out int valInt, System.Security.Cryptography.X509Certificates.X509Certificate2 cryptoCert = null)
        {
            return GetSecureSetting(name, type, out valStr, out valInt, cryptoCert);
        }

        public bool GetSettingWithoutDecrypt(string name, int type, out string valStr, out int valInt)
        {
            return GetSetting(name, type, out valStr, out valInt);
        }

        public string GetSettingValueFromKey(string settingString, string key)
        {
            return GetSettingKeyValue(settingString, key);
        }

        public void DisposeCertificateObject(X509Certificate2 cert)
        {
            cert?.Dispose();
        }

        private static (string, string) GetTargetCertNameAndHashFromSettings(string name)
        {
            string certHash = null;
            string certName = null;
            //get cert name and hash from local settings
            for (int i = 0; i < Settings.Length; i++)
            {
                int n = Settings[i].IndexOf('=');
                if (n > 1)
                {
                    string name2 = Settings[i].Substring(0, n).ToLower();
                    string value = Settings[i].Substring(n + 1);
                    // Keys are compared in lower case, so name must be passed in lower case. For
                    // example, "meshserver" matches "meshserverhash" and "meshservername".
                    if (name2.Equals($"{name}hash"))
                    {
                        certHash = value.ToUpper();
                    }

                    else if (name2.Equals($"{name}name"))
                    {
                        certName = value;
                    }
                }
            }

            if (certName == null)
            {
                // With no name entry, the thumbprint is used as the setting name for the lookup by
                // name.
                certName = certHash;
            }

            return (certName, certHash);
        }


        private X509Certificate2 GetTargetCertByThumbprintFromDatabase(string certHash, bool includePrivateKey)
        {
            if (certHash == null)
            {
                return null;
            }
            //get the MeshServer certificate from database
            Hashtable certTable = GetCertificateStringFromSecureSettings();
            if (certTable.Count == 0) { return null; }
            foreach (string certString in certTable.Values)
            {
                X509Certificate2 cert = CreateCertificateObjectFromCertString(certString, includePrivateKey);
                // Stored thumbprints were upper-cased when read. Each candidate is upper-cased and
                // has its spaces removed before the compare. Certificates that do not match are
                // not disposed.
                if (cert != null && cert.Thumbprint != null && cert.Thumbprint.Replace(" ", "").ToUpper() == certHash)
                {
                    return cert;
                }
            }

            //can't find the certificate with specified thumbprint
            return null;
        }
    }
}
