/*
 * Loads server setting rows from the repository, decrypts their values and, for the
 * server-settings type 1, turns the stored key=value text (lines split by CR or CRLF) into an
 * indented JSON object with case-insensitive keys. Writing runs the other way. The current
 * settings are read and parsed to JSON, and the caller's JSON is merged over them. The result is
 * flattened back into key=value lines, encrypted with a certificate found in the local certificate
 * stores and saved through the repository. The swarmserver, bind and serverIps lists are handled
 * specially in both directions, so a read followed by a write keeps their line form. A lazily
 * created singleton uses the default repository; the public constructor accepts any repository
 * implementation.
 */
using MeshServersCommon.code.DB.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;


namespace MeshServersCommon.code.DB.Managers
{
    public class ServerSettingManager : IServerSettingManager
    {
        /// <summary>
        /// Repository used for every read and write; a constructor sets it and nothing replaces it
        /// afterwards.
        /// </summary>
        private IServerSettingRepository serverSettingRepository;

        /// <summary>
        /// Lazy&lt;T&gt; creates the instance on the first Instance access, and its default mode
        /// runs the factory once even when threads race.
        /// </summary>
        private static readonly Lazy<ServerSettingManager> lazy = new Lazy<ServerSettingManager>(() => new ServerSettingManager());
        public static ServerSettingManager Instance { get { return lazy.Value; } }

        private ServerSettingManager()
        {
            this.serverSettingRepository = new ServerSettingRepository();
        }

        /// <summary>
        /// Takes the repository from the caller instead of building the default
        /// ServerSettingRepository.
        /// </summary>
        public ServerSettingManager(IServerSettingRepository serverSettingRepository)
        {
            this.serverSettingRepository = serverSettingRepository;
        }

        /// <summary>
        /// Returns every row of the given type with decrypted values. Each row is first copied into
        /// a new ServerSettingTable, so decryption changes the copy and leaves the repository's
        /// objects holding their stored values. No JSON parsing happens here, unlike
        /// GetServerSettings. No rows gives an empty list.
        /// </summary>
        public async Task<List<ServerSettingTable>> GetServerSettingsByType(int type)
        {
            List<ServerSettingTable> ssTableListReturn = new List<ServerSettingTable>();
            foreach (ServerSettingTable ssTableToDecrypt in await serverSettingRepository.GetSettingByType(type))
            {
                ServerSettingTable ret = new ServerSettingTable
                {
                    Name = ssTableToDecrypt.Name,
                    Value = ssTableToDecrypt.Value,
                    ValueInt = ssTableToDecrypt.ValueInt,
                    LastModified = ssTableToDecrypt.LastModified
                };

                // Value is a field passed by ref, so the decrypted text replaces the copy's value
                // in place.
                MeshSettings.DecryptSettingValue(ref ret.Value);
                ssTableListReturn.Add(ret);
            }
            return ssTableListReturn;
        }

        /// <summary>
        /// Returns the server's type 1 row with Value turned from key=value text into JSON by
        /// ParseServerSettings. Any failure from either step is logged and rethrown unchanged.
        /// </summary>
        public async Task<ServerSettingTable> GetServerSettingsAsync(string serverName)
        {
            ServerSettingTable setting;
            try
            {
                setting = await GetSecureSettingAsync(serverName, 1);
                setting = ParseServerSettings(setting);
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"Message: {ex.Message} StackTrace: {ex.StackTrace}");
                throw;
            }

            return setting;
        }

        /// <summary>
        /// Synchronous twin of GetServerSettingsAsync. isLoggingEnabled only decides whether the
        /// log entry is written; the exception is rethrown either way.
        /// </summary>
        public ServerSettingTable GetServerSettings(string serverName, bool isLoggingEnabled = true)
        {
            ServerSettingTable setting;
            try
            {
                setting = GetSecureSetting(serverName, 1);
                setting = ParseServerSettings(setting);
            }
            catch (Exception ex)
            {
                if (isLoggingEnabled)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $"Message: {ex.Message} StackTrace: {ex.StackTrace}");

                }
                throw;
            }

            return setting;
        }

        /// <summary>
        /// Fetches one row and decrypts its value in place on the returned object; the value stays
        /// raw key=value text, not JSON.
        /// </summary>
        public ServerSettingTable GetSecureSetting(string name, int type)
        {
            ServerSettingTable ret = serverSettingRepository.GetSetting(name, type);

            MeshSettings.DecryptSettingValue(ref ret.Value);
            return ret;
        }

        /// <summary>
        /// Looks up one key in the decrypted raw text of the server's type 1 row. The lookup itself
        /// is done by MeshSettings.GetSettingKeyValue.
        /// </summary>
        public string GetSettingKeyValue(string serverName, string key)
        {
            int type = 1;
            ServerSettingTable setting = GetSecureSetting(serverName, type);
            return MeshSettings.GetSettingKeyValue(setting.Value, key);
        }

        public async Task<ServerSettingTable> GetSecureSettingAsync(string name, int type)
        {
            ServerSettingTable ret = await serverSettingRepository.GetSettingAsync(name, type);

            MeshSettings.DecryptSettingValue(ref ret.Value);
            return ret;
        }

        public async Task<string> GetSettingKeyValueAsync(string serverName, string key)
        {
            int type = 1;
            ServerSettingTable setting = await GetSecureSettingAsync(serverName, type);
            return MeshSettings.GetSettingKeyValue(setting.Value, key);
        }

        /// <summary>
        /// Splits the profile on CR and checks every line containing "ACH", returning the text
        /// between its first and second '='. When several lines match, the last one wins; with no
        /// match the result is an empty string. For example, "A=1\rACH=abc" gives "abc".
        /// </summary>
        public string GetProvisioningAmtCertificateHash(string profile)
        {
            string instanceHash = string.Empty;
            profile.Split('\r').ToList().ForEach(r =>
            {
                if (r.Contains("ACH"))
                {
                    instanceHash = r.Split('=')[1];
                }
            });

            return instanceHash;
        }

        /// <summary>
        /// Passes the tenant id straight to the repository.
        /// </summary>
        public List<string> GetProvisioningAmtCertificatesProfilesByTenantId(Guid tenantId)
        {
            return serverSettingRepository.GetProvisioningAmtCertificatesProfilesByTenantId(tenantId);
        }

        /// <summary>
        /// The existing settings are read and parsed first so the merge has a base. Then the
        /// certificate is looked up, and the merged text is encrypted and stored under type 1 with
        /// integer value 0. A missing certificate surfaces as an exception from
        /// SetSecureSettingAsync, which is logged here and rethrown.
        /// </summary>
        public async Task SetServerSettingsAsync(string serverName, string latestJson, DateTime lastModified)
        {
            try
            {
                ServerSettingTable existingServerSetting = await GetServerSettingsAsync(serverName);
                X509Certificate2 settingsCertificate = GetMeshSettingsCertificate();
                string latestSettings = PrepareToBeSetSettingsString(existingServerSetting, latestJson);
                await SetSecureSettingAsync(serverName, 1, latestSettings, 0, lastModified, settingsCertificate);
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"Message: {ex.Message} StackTrace: {ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Synchronous twin of SetServerSettingsAsync, with the same order of steps and the same
        /// log-and-rethrow handling.
        /// </summary>
        public void SetServerSettings(string serverName, string latestJson, DateTime lastModified)
        {
            try
            {
                var existingServerSetting = GetServerSettings(serverName);

                var settingsCertificate = GetMeshSettingsCertificate();
                var latestSettings = PrepareToBeSetSettingsString(existingServerSetting, latestJson);
                
                SetSecureSetting(serverName, 1, latestSettings, 0, lastModified, settingsCertificate);
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"Message: {ex.Message} StackTrace: {ex.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Writes one line per array element: the token's path, the element's ServerID, '=' and its
        /// EndPoint. For settings["swarmserver"] the path is "swarmserver", so an element with
        /// ServerID 3 and EndPoint "h:443" becomes "swarmserver3=h:443", the reverse of
        /// ParseServerSettings. A missing property leaves its part empty.
        /// </summary>
        private string CreateStringFromLoadBalanceSettingList(JToken settings)
        {
            var serverString = string.Empty;
            foreach (var server in settings)
            {
                serverString += settings.Path + server.SelectToken("ServerID")?.ToString() + "=" + server.SelectToken("EndPoint")?.ToString() + "\r\n";
            }
            return serverString;
        }

        /// <summary>
        /// Writes one "path=element" line per element; bind entries ["a","b"] become
        /// "bind=a\r\nbind=b\r\n".
        /// </summary>
        private string CreateStringFromList(JToken settings)
        {
            var loadBalanceList = string.Empty;
            foreach (var loadBalance in settings)
            {
                loadBalanceList = $"{loadBalanceList}{settings.Path}={loadBalance}\r\n";
            }
            return loadBalanceList;
        }

        private string CreateStringFromArrayWithCharSeparator(JToken settings, char separator)
        {
            var serverIp = settings.Path + "=";
            foreach (var server in settings)
            {
                serverIp += server.ToString() + separator;
            }
            serverIp = serverIp.TrimEnd(separator);
            return serverIp + "\r\n";
        }

        /// <summary>
        /// With a null certificate nothing is written and an exception is thrown before the
        /// repository is called.
        /// </summary>
        private async Task SetSecureSettingAsync(string name, int type, string valstr, int valint, DateTime lastModified, X509Certificate2 cryptocert)
        {
            if (cryptocert != null)
            {
                valstr = MeshSettings.EncryptSettingValue(valstr, cryptocert);
            }
            else
            {
                throw new Exception("Could not encrypt server settings since a certificate was not provided.");
            }
            await serverSettingRepository.SetSettingAsync(name, type, valstr, valint, lastModified);
        }

        /// <summary>
        /// Same rule as SetSecureSettingAsync, but a missing certificate throws
        /// InvalidOperationException.
        /// </summary>
        private void SetSecureSetting(string name, int type, string valStr, int valInt, DateTime lastModified, X509Certificate2 cert)
        {
            string encryptedStr;
            if (cert != null)
            {
                encryptedStr = MeshSettings.EncryptSettingValue(valStr, cert);
            }
            else
            {
                throw new InvalidOperationException("Could not encrypt server settings since a certificate was not provided.");
            }
            serverSettingRepository.SetSetting(name, type, encryptedStr, valInt, lastModified);
        }

        /// <summary>
        /// Searches the current user's personal store and then the local machine's, taking the
        /// first certificate whose subject, as returned by
        /// CertificateOperations.GetCertificateString, starts with "MeshSettingsCertificate"
        /// ignoring case. Errors while opening or reading a store are swallowed, so the result is
        /// null when neither store yields a match.
        /// </summary>
        public X509Certificate2 GetMeshSettingsCertificate()
        {
            X509Certificate2 cert = null;

            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 x509Certificate2 in store.Certificates)
                    {
                        if (CertificateOperations.GetCertificateString(x509Certificate2.Subject).StartsWith("MeshSettingsCertificate", StringComparison.CurrentCultureIgnoreCase))
                        {
                            cert = x509Certificate2;
                            break;
                        }
                    }
                    store.Close();
                }
            }
            catch (Exception)
            {

            }

            // The machine store is searched only when the user store gave no match.
            if (cert != null)
            {
                return cert;
            }
            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 x509Certificate2 in store.Certificates)
                    {
                        if (CertificateOperations.GetCertificateString(x509Certificate2.Subject).StartsWith("MeshSettingsCertificate", StringComparison.CurrentCultureIgnoreCase))
                        {
                            cert = x509Certificate2;
                            break;
                        }
                    }
                    store.Close();
                }
            }
            catch (Exception) { }
            return cert;
        }

        /// <summary>
        /// Normalising CRLF to CR lets both line endings split the same way, and blank lines are
        /// skipped. Each line splits at its first '=' only, so values may contain '='. A
        /// "swarmserver2=h:443" line becomes LoadBalanceSetting(2, "h:443"), "bind" lines collect
        /// into one list, and a serverIps line splits on ';'. Other keys keep their first
        /// occurrence, keys containing '#' are dropped, and key matching ignores case. The passed
        /// object's Value is replaced and the same object is returned.
        /// </summary>
        private ServerSettingTable ParseServerSettings(ServerSettingTable serverSetting)
        {
            var serverSettingInJson = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var settings = serverSetting.Value.Replace("\r\n", "\r").Split('\r');
            var swarmServerList = new List<LoadBalanceSetting>();
            var binds = new List<string>();
            foreach (var setting in settings)
            {
                if (string.IsNullOrEmpty(setting))
                {
                    continue;
                }

                var keysplit = setting.Split(new[] { '=' }, 2);
                if (keysplit[0].StartsWith("swarmserver"))
                {
                    var swarmServer = new LoadBalanceSetting(int.Parse(keysplit[0].Replace("swarmserver", "")), keysplit[1]);
                    swarmServerList.Add(swarmServer);
                    continue;
                }
                if (keysplit[0].StartsWith("bind"))
                {
                    binds.Add(keysplit[1]);
                    continue;
                }
                if (keysplit[0].Contains("serverIps"))
                {
                    var serverIpList = keysplit[1].Split(';').Where(ip => !string.IsNullOrWhiteSpace(ip));//Skips empty or whitespace-only entries between ;
                    serverSettingInJson.Add("serverIps", serverIpList);
                    continue;
                }
                if (!serverSettingInJson.ContainsKey(keysplit[0])) //If the entry is not duplicated => Valid Entry
                {
                    if (!keysplit[0].Contains("#"))
                        serverSettingInJson.Add(keysplit[0], keysplit[1]);
                }
            }

            // The lists are added only when non-empty, so the JSON has no swarmserver or bind key
            // when there are no such lines.
            if (swarmServerList.Count > 0)
            {
                serverSettingInJson.Add("swarmserver", swarmServerList);
            }
            if (binds.Count > 0)
            {
                serverSettingInJson.Add("bind", binds);
            }

            serverSetting.Value = JsonConvert.SerializeObject(serverSettingInJson, Formatting.Indented);
            return serverSetting;
        }

        /// <summary>
        /// Keys in latestJson override existing ones, keys missing from it are kept, and any array
        /// it holds replaces the existing array whole. The special list keys are then written in
        /// their line form and removed, so the final loop does not write them again. Every
        /// remaining key becomes a key=value line. Both strings must be JSON objects, or
        /// JObject.Parse throws.
        /// </summary>
        private string PrepareToBeSetSettingsString(ServerSettingTable existingServerSetting, string latestJson)
        {
            var parsedLatestJson = JObject.Parse(latestJson);

            var settings = JObject.Parse(existingServerSetting.Value);

            settings.Merge(
                parsedLatestJson,
                new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace }
            );

            var serverSetting = string.Empty;
            if (settings.ContainsKey("swarmserver"))
            {
                serverSetting += CreateStringFromLoadBalanceSettingList(settings["swarmserver"]);
                settings.Remove("swarmserver");
            }
            if (settings.ContainsKey("bind"))
            {
                serverSetting += CreateStringFromList(settings["bind"]);
                settings.Remove("bind");
            }
            if (settings["ciraserver_ip"] != null && parsedLatestJson["ciraserver_ip"] == null) //=> Remove CIRA server so that it's not attempted to be set again
            {
                settings.Remove("ciraserver_ip");
            }
            if (settings.ContainsKey("serverIps"))
            {
                serverSetting += CreateStringFromArrayWithCharSeparator(settings["serverIps"], ';');
                settings.Remove("serverIps");
            }
            foreach (var setting in settings)
            {
                if (!string.IsNullOrEmpty(setting.Key))
                {
                    serverSetting = serverSetting + setting.Key + "=" + setting.Value?.ToString() + "\r\n";
                }
            }
            return serverSetting;
        }
    }
}
