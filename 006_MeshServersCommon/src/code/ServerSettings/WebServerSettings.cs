/*
 * Maps the web server's settings JSON onto typed properties and back, and produces or patches the
 * key=value settings text. The load methods first let the base class load, then deserialize
 * SerializedServerSettings into a second WebServerSettings and copy its fields onto this instance.
 * SetServerSettings serializes this instance and stores it under ServerName through the setting
 * manager. CreateSettings writes a full set of CRLF-terminated lines from install-time values.
 * FixSettings appends a default line for each key the existing text lacks and leaves present keys
 * unchanged.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using MeshServersCommon.code.DB.Managers;

namespace MeshServersCommon.code.ServerSettings
{
    public class WebServerSettings : WebServerPublicSettings
    {
        /// <summary>
        /// These keys are the JSON property names used below. HttpsCertValue, AdminsValue and
        /// Name2Value match the defaults that CreateSettings also writes as literal text.
        /// </summary>
        public const string HttpsCertKey = "HttpsCert";
        public const string HttpsCertValue = "WebTlsCert";
        public const string ServerTypeKey = "Server";
        public const string AdminsKey = "Admins";
        public const string AdminsValue = "admin";
        public const string SwarmServerCertKey = "SwarmServerCert";
        public const string MessageInParallelKey = "messageinparallel";
        public const string VersionKey = "MeshVersion";
        public const string NameKey = "Name";
        public const string Name2Key = "Name2";
        public const string Name2Value = "(##HOSTNAME##)";
        public const string CertFileUploadMaxSizeBytesKey = "certFileUploadMaxSizeBytes";
        public const string AuthTypeKey = "AuthType";
        public const string MfaGcmKeyKey = "MfaGcmKey";

        [ValidString]
        [JsonProperty(HttpsCertKey)]
        public string HttpsCert { get; set; }

        [ValidString]
        [JsonProperty(ServerTypeKey)]
        public string Server { get; set; }

        [ValidString]
        [JsonProperty(AdminsKey)]
        public string Admins { get; set; }

        [ValidString]
        [JsonProperty(MessageInParallelKey)]
        public string MessageInParallel { get; set; }

        [ValidString]
        [JsonProperty(VersionKey)]
        public string EmaVersion { get; set; }

        [ValidString]
        [JsonProperty(NameKey)]
        public string Name { get; set; }

        [ValidString]
        [JsonProperty(Name2Key)]
        public string Name2 { get; set; }

        [ValidString]
        [JsonProperty(SwarmServerCertKey)]
        public string SwarmServerCert { get; set; }

        /// <summary>
        /// This property is not marked ValidString, unlike the string properties. CreateSettings
        /// writes 1048576 for it.
        /// </summary>
        [JsonProperty(CertFileUploadMaxSizeBytesKey)]
        public int CertFileUploadMaxSizeBytes { get; set; }

        [ValidString]
        [JsonProperty(AuthTypeKey)]
        public string AuthType { get; set; }

        [ValidString]
        [JsonProperty(MfaGcmKeyKey)]
        public string MfaGcmKey { get; set; }

        /// <summary>
        /// Uses the shared ServerSettingManager.Instance, while the other constructor accepts any
        /// manager.
        /// </summary>
        public WebServerSettings()
        {
            ServerSettingManager = MeshServersCommon.code.DB.Managers.ServerSettingManager.Instance;
        }

        public WebServerSettings(
            MeshServersCommon.code.DB.Managers.IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
        }

        public async Task GetServerSettingsAsync()
        {
            // Runs before deserializing, which then reads SerializedServerSettings.Value.
            await base.GetServerSettingsAsync();

            // Formatting only shapes written JSON, so this option does not change how the text is
            // read.
            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
            };

            // Deserializing builds a separate instance that serves only as a parse target. JSON
            // keys map through the JsonProperty names, so "MeshVersion" fills EmaVersion, for
            // example.
            var meshSettings = JsonConvert.DeserializeObject<WebServerSettings>(SerializedServerSettings.Value, settings);

            // JSON text of "null" deserializes to null and is reported as a parse failure rather
            // than leaving the properties unchanged.
            if (meshSettings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            SetSettingProperties(meshSettings);
        }

        public void GetServerSettings(bool isLoggingEnabled)
        {
            // Follows the same sequence as the async version, with the logging flag passed to the
            // base load.
            base.GetServerSettings(isLoggingEnabled);

            var settings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
            };

            var meshSettings = JsonConvert.DeserializeObject<WebServerSettings>(SerializedServerSettings.Value, settings);

            if (meshSettings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            SetSettingProperties(meshSettings);
        }

        public void SetServerSettings()
        {
            // Unlike loading, writing registers an IPEndPoint converter and omits null properties
            // from the JSON.
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new IPEndPointConverter());
            settings.Formatting = Formatting.Indented;
            settings.NullValueHandling = NullValueHandling.Ignore;

            var meshSettingsJson = JsonConvert.SerializeObject(this, settings);
            // Stores the JSON under ServerName, stamped with the current UTC time.
            ServerSettingManager.SetServerSettings(ServerName, meshSettingsJson, DateTime.UtcNow);
        }

        /// <summary>
        /// Copies only the properties declared in this class; base-class properties are not touched
        /// here.
        /// </summary>
        private void SetSettingProperties(WebServerSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            HttpsCert = settings.HttpsCert;
            Server = settings.Server;
            Admins = settings.Admins;
            MessageInParallel = settings.MessageInParallel;
            EmaVersion = settings.EmaVersion;
            Name = settings.Name;
            Name2 = settings.Name2;
            SwarmServerCert = settings.SwarmServerCert;
            CertFileUploadMaxSizeBytes = settings.CertFileUploadMaxSizeBytes;
            AuthType = settings.AuthType;
            MfaGcmKey = settings.MfaGcmKey;
        }

        /// <summary>
        /// Builds the initial settings text as key=value lines ending in CRLF. HttpsCert is written
        /// with a leading # when not in TLS, and Admins is written with a leading # when no domain
        /// admin is given.
        /// </summary>
        public static string CreateSettings(
            MultipleUsageSettings multipleUsageSettings,
            string domainAuthGlobalAdmin,
            string assemblyVersion,
            string productNameEscapedForXml,
            string mfaGcmKeyValue)
        {
            var strBuilder = new StringBuilder();

            strBuilder.Append(multipleUsageSettings.IsInTls ? "HttpsCert=WebTlsCert\r\n" : "#HttpsCert=WebTlsCert\r\n");
            strBuilder.Append(domainAuthGlobalAdmin != null
                ? "Admins=" + domainAuthGlobalAdmin + "\r\n"
                : "#Admins=admin\r\n");

            strBuilder.Append("messageinparallel=0\r\n");

            // MeshVersion is left out entirely for a null or empty version, and FixSettings does
            // not add it back.
            if (!string.IsNullOrEmpty(assemblyVersion))
            {
                strBuilder.Append("MeshVersion=" + assemblyVersion + "\r\n");
            }

            strBuilder.Append("Name=" + productNameEscapedForXml + "\r\n");

            strBuilder.Append("Name2=(##HOSTNAME##)\r\n");

            InsertWebServerHostAndAllowedDomains(strBuilder, multipleUsageSettings);

            strBuilder.Append("AccessTokenTimeToLive=3600\r\n");

            MultipleUsageSettings.InsertLogFileSettings(strBuilder, multipleUsageSettings.LogFileFullName);

            strBuilder.Append("SwarmServerPort=8080\r\n");

            strBuilder.Append("GlobalCatalogPort=3269\r\n");
            strBuilder.Append("LdapConnectionPort=636\r\n");
            // The value is computed as 1024 * 1024 and written as 1048576.
            strBuilder.Append($"{CertFileUploadMaxSizeBytesKey}={1024 * 1024}\r\n");

            strBuilder.Append("AzureAdTenantId=00000000-0000-0000-0000-000000000000\r\n");
            strBuilder.Append("AzureAdClientId=00000000-0000-0000-0000-000000000000\r\n");
            strBuilder.Append("AzureAdClientSecretValue=0000000000000000000000000000000000000000\r\n");
            // Interpolating {false} writes "False", so this line reads as the key followed by
            // "=False".
            strBuilder.Append($"{EnableAzureAuthNonInteractiveKey}={false}\r\n");

            // The auth type is written by its enum member name, not its number.
            strBuilder.Append($"AuthType={multipleUsageSettings.EmaAuthType.ToString()}\r\n");
            strBuilder.Append($"MfaGcmKey={mfaGcmKeyValue}\r\n");
            strBuilder.Append($"SamlIdpEntityId=\r\n");
            strBuilder.Append($"SamlIdpMetadataUrl=\r\n");

            return strBuilder.ToString();
        }

        /// <summary>
        /// Line endings and the certificate hash are normalised through MultipleUsageSettings
        /// first. Each later check is a plain ordinal substring search, so a key counts as present
        /// even when prefixed with # or embedded in a longer key. For example, "#AuthType=x" stops
        /// AuthType from being appended.
        /// </summary>
        public static string FixSettings(string originalSettings, AuthType authType)
        {
            var newSettings = MultipleUsageSettings.FixLineReturns(originalSettings);
            newSettings = MultipleUsageSettings.FixCertHash(newSettings);

            if (newSettings.IndexOf("GlobalCatalogPort=", StringComparison.Ordinal) < 0)
            {
                newSettings += "GlobalCatalogPort=3269\r\n";
            }

            if (newSettings.IndexOf("LdapConnectionPort=", StringComparison.Ordinal) < 0)
            {
                newSettings += "LdapConnectionPort=636\r\n";
            }

            if (newSettings.IndexOf("frontendstoragetype=", StringComparison.Ordinal) < 0)
            {
                newSettings += "frontendstoragetype=sessionStorage\r\n";
            }

            if (newSettings.IndexOf("MaxAccesstokenTTL=", StringComparison.Ordinal) < 0)
            {
                newSettings += "MaxAccesstokenTTL=24\r\n";
            }

            if (newSettings.IndexOf("SwarmServerPort=", StringComparison.Ordinal) < 0)
            {
                newSettings += "SwarmServerPort=8080\r\n";
            }

            if (newSettings.IndexOf("AuthType=", StringComparison.Ordinal) < 0)
            {
                newSettings += "AuthType=" + authType.ToString() + "\r\n";
            }

            // These two fixes run after the earlier appends, so those added lines are part of the
            // text they process.
            newSettings = MultipleUsageSettings.FixMaxDbConnections(newSettings);
            newSettings = MultipleUsageSettings.FixIsCachingEnabled(newSettings);

            if (newSettings.IndexOf("AzureAdTenantId=", StringComparison.Ordinal) < 0)
            {
                newSettings += "AzureAdTenantId=00000000-0000-0000-0000-000000000000\r\n";
            }

            if (newSettings.IndexOf("AzureAdClientId=", StringComparison.Ordinal) < 0)
            {
                newSettings += "AzureAdClientId=00000000-0000-0000-0000-000000000000\r\n";
            }

            if (newSettings.IndexOf("AzureAdClientSecretValue=", StringComparison.Ordinal) < 0)
            {
                newSettings += "AzureAdClientSecretValue=0000000000000000000000000000000000000000\r\n";
            }

            if (newSettings.IndexOf("EnableAzureAuthNonInteractive=", StringComparison.Ordinal) < 0)
            {
                // The presence check uses a literal key, while the appended line uses
                // EnableAzureAuthNonInteractiveKey. Both must name the same key, or this line is
                // appended on every run.
                newSettings += $"{EnableAzureAuthNonInteractiveKey}={false}\r\n";
            }

            if (newSettings.IndexOf("MfaGcmKey=", StringComparison.Ordinal) < 0)
            {
                // Only a missing key gets a newly generated value from
                // MeshSettings.CreateAesGcmKey, so an existing MfaGcmKey is kept across runs.
                newSettings += "MfaGcmKey=" + MeshSettings.CreateAesGcmKey() + "\r\n";
            }

            if (newSettings.IndexOf("SamlIdpEntityId=", StringComparison.Ordinal) < 0)
            {
                newSettings += $"SamlIdpEntityId=\r\n";
            }

            if (newSettings.IndexOf("SamlIdpMetadataUrl=", StringComparison.Ordinal) < 0)
            {
                newSettings += $"SamlIdpMetadataUrl=\r\n";
            }

            return newSettings;
        }

        /// <summary>
        /// Writes the swarm and ajax host lines, the swarm certificate name and the allowed-domain
        /// lines. In IP-first mode with a non-empty IP, the IP is written in place of the host
        /// name.
        /// </summary>
        private static void InsertWebServerHostAndAllowedDomains(
            StringBuilder strBuilder,
            MultipleUsageSettings multipleUsageSettings)
        {
            GetSwarmAjaxHostnameAndIp(
                multipleUsageSettings,
                out var swarmHost,
                out var swarmIp,
                out var ajaxHost,
                out var ajaxIp);

            strBuilder.Append(!string.IsNullOrEmpty(swarmIp) && multipleUsageSettings.IsHostnameModeIpFirst
                ? "SwarmServerHost=" + swarmIp + "\r\n"
                : "SwarmServerHost=" + swarmHost + "\r\n");

            strBuilder.Append(!string.IsNullOrEmpty(ajaxIp) && multipleUsageSettings.IsHostnameModeIpFirst
                ? "AjaxServerHost=" + ajaxIp + "\r\n"
                : "AjaxServerHost=" + ajaxHost + "\r\n");

            strBuilder.Append("SwarmServerCert=MeshSwarmServerCert\r\n");

            // AllowedDomains is written only when an ajax host name exists, with the IP after it
            // when present, as in "AllowedDomains=host,ip". EnableAllowedDomains is written as 0
            // in every case.
            if (!string.IsNullOrEmpty(ajaxHost))
            {
                strBuilder.Append(!string.IsNullOrEmpty(ajaxIp)
                    ? "AllowedDomains=" + ajaxHost + "," + ajaxIp + "\r\n"
                    : "AllowedDomains=" + ajaxHost + "\r\n");
            }

            strBuilder.Append("EnableAllowedDomains=0\r\n");
        }

        /// <summary>
        /// Defaults both servers to this machine's Hostname and Address. On the initial machine of
        /// a distributed setup, the load-balancer names and addresses replace them, and the IPs are
        /// emptied in hostname-only mode.
        /// </summary>
        private static void GetSwarmAjaxHostnameAndIp(
            MultipleUsageSettings multipleUsageSettings,
            out string swarmHostname,
            out string swarmIpAddress,
            out string ajaxHostname,
            out string ajaxIpAddress)
        {
            swarmHostname = multipleUsageSettings.Hostname;
            ajaxHostname = multipleUsageSettings.Hostname;
            // Address must be non-null because ToString is called on it directly. The
            // load-balancer addresses below use ?. instead, and the IsNullOrEmpty checks in the
            // caller treat the resulting null like an empty IP.
            swarmIpAddress = multipleUsageSettings.Address.ToString();
            ajaxIpAddress = multipleUsageSettings.Address.ToString();

            if (!multipleUsageSettings.IsThisDistributedInitialMachine)
            {
                return;
            }

            swarmHostname = multipleUsageSettings.SwarmServerLbHostname;
            swarmIpAddress = multipleUsageSettings.IsHostnameModeHostnameOnly
                ? string.Empty
                : multipleUsageSettings.SwarmServerLbIpAddress?.ToString();

            ajaxHostname = multipleUsageSettings.AjaxServerLbHostname;
            ajaxIpAddress = multipleUsageSettings.IsHostnameModeHostnameOnly
                ? string.Empty
                : multipleUsageSettings.AjaxServerLbIpAddress?.ToString();
        }
    }
}
