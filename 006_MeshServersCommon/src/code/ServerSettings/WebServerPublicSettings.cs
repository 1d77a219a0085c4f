/*
 * Loads, saves, validates and masks the web server's public settings, stored as one JSON value
 * under the name WebServer through an IServerSettingManager. Both Get methods read that JSON into
 * a temporary instance and copy each field onto this object with SetSettingProperties.
 * SetServerSettingsAsync copies and trims fields from a caller-supplied instance, then writes this
 * whole object back as JSON. MaskAzureAdClientSecretValue and SetServerSettingsAsync work as a
 * pair: the real secret is shown as asterisks, and if the asterisks come back unchanged the secret
 * is left out of the saved JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;

namespace MeshServersCommon.code.ServerSettings
{
    public class WebServerPublicSettings : IServerSettings
    {
        public const string ServerName = "WebServer";

        /// <summary>
        /// Set to the shared singleton by the parameterless constructor; the other constructor lets
        /// a different manager be supplied.
        /// </summary>
        protected IServerSettingManager ServerSettingManager;
        /// <summary>
        /// Raw record from the most recent read. Each Get method and
        /// ValidateExtraSettingFormatsAsync overwrite it.
        /// </summary>
        protected ServerSettingTable SerializedServerSettings;

        public const string SwarmServerHostKey = "SwarmServerHost";
        public const string SwarmServerPortKey = "SwarmServerPort";
        public const string SwarmServerPortValue = "8080";

        public const string AjaxServerHostKey = "AjaxServerHost";
        public const string AllowedDomainsKey = "AllowedDomains";
        public const string AllowedDomainEnabledKey = "EnableAllowedDomains";
        /// <summary>
        /// These default strings lie within the Range limits declared on the matching properties
        /// below, e.g. 3600 within 60 to 43200 and 24 within 1 to 168.
        /// </summary>
        public const string AccessTokenTimeToLiveKey = "AccessTokenTimeToLive";
        public const string AccessTokenTimeToLiveValue = "3600";
        public const string GlobalCatalogPortKey = "GlobalCatalogPort";
        public const string GlobalCatalogPortValue = "3269";
        public const string LdapConnectionPortKey = "LdapConnectionPort";
        public const string LdapConnectionPortValue = "636";
        public const string FrontEndStorageTypeKey = "frontendstoragetype";
        public const string FrontEndStorageTypeValue = "sessionStorage";
        public const string MaxAccessTokenTtlKey = "MaxAccesstokenTTL";
        public const string MaxAccessTokenTtlValue = "24";

        public const string AzureAdTenantIdKey = "AzureAdTenantId";
        public const string AzureAdTenantIdValue = "00000000-0000-0000-0000-000000000000";
        public const string AzureAdClientIdKey = "AzureAdClientId";
        public const string AzureAdClientIdValue = "00000000-0000-0000-0000-000000000000";
        public const string AzureAdClientSecretValueKey = "AzureAdClientSecretValue";
        public const string AzureAdClientSecretValueValue = "0000000000000000000000000000000000000000";
        /// <summary>
        /// MaskAzureAdClientSecretValue shows this text in place of a real secret. When
        /// SetServerSettingsAsync receives exactly this text, it sets the field to null, which
        /// leaves the secret out of the saved JSON.
        /// </summary>
        public const string AzureAdMaskedClientSecretValue = "****************************************";
        public const string EnableAzureAuthNonInteractiveKey = "EnableAzureAuthNonInteractive";
        public const bool EnableAzureAuthNonInteractiveValue = false;

        public const string SamlIdpEntityIdKey = "SamlIdpEntityId";
        public const string SamlIdpEntityIdValue = "";
        public const string SamlIdpMetadataUrlKey = "SamlIdpMetadataUrl";
        public const string SamlIdpMetadataUrlValue = "";

        /// <summary>
        /// Nullable together with [Required], so a value missing from the JSON stays null and fails
        /// validation instead of passing as 0; every required int below follows the same pattern.
        /// </summary>
        [Required]
        [Range(60, 43200)]
        [JsonProperty(AccessTokenTimeToLiveKey)]
        public int? AccessTokenTimeToLive { get; set; }

        [Required]
        [ValidHostnameOrIp]
        [ValidString]
        [MaxLength(253)]
        [JsonProperty(AjaxServerHostKey)]
        public string AjaxServerHost { get; set; }

        [Required]
        [ValidHostnameOrIpListCommaDelimited]
        [ValidString]
        [StringLength(1024)]
        [JsonProperty(AllowedDomainsKey)]
        public string AllowedDomains { get; set; }

        [Required]
        [Range(0,1)]
        [JsonProperty(AllowedDomainEnabledKey)]
        public int? EnableAllowedDomains { get; set; }

        [Required]
        [ValidPath]
        [ValidString]
        [JsonProperty("logfilepath")]
        public string LogFilePath { get; set; }

        [Required]
        [ValidHostnameOrIp]
        [ValidString]
        [JsonProperty(SwarmServerHostKey)]
        public string SwarmServerHost { get; set; }

        [Required]
        [Range(0, 65535)]
        [JsonProperty(SwarmServerPortKey)]
        public int? SwarmServerPort { get; set; }

        [Required]
        [Range(0, 65535)]
        [JsonProperty(GlobalCatalogPortKey)]
        public int? GlobalCatalogPort { get; set; }

        [Required]
        [Range(0, 65535)]
        [JsonProperty(LdapConnectionPortKey)]
        public int? LdapConnectionPort { get; set; }

        [Required]
        [Range(1,168)]
        [JsonProperty(MaxAccessTokenTtlKey)]
        public int? MaxAccessTokenTtl { get; set; }
        
        [Required]
        [ValidFrontEndStorageType]
        [ValidString]
        [JsonProperty(FrontEndStorageTypeKey)]
        public string FrontEndStorageType { get; set; }

        [Required]
        [Range(4, 10000)]
        [JsonProperty("maxdbconnections")]
        public int? MaxDbConnections { get; set; }

        [ValidString]
        [JsonProperty(AzureAdTenantIdKey)]
        public string AzureAdTenantId { get; set; }

        [ValidString]
        [JsonProperty(AzureAdClientIdKey)]
        public string AzureAdClientId { get; set; }

        [ValidString]
        [JsonProperty(AzureAdClientSecretValueKey)]
        public string AzureAdClientSecretValue { get; set; }

        /// <summary>
        /// A plain bool, so a value missing from the JSON reads as false, which matches
        /// EnableAzureAuthNonInteractiveValue.
        /// </summary>
        [JsonProperty(EnableAzureAuthNonInteractiveKey)]
        public bool EnableAzureAuthNonInteractive { get; set; }

        [MaxLength(1024)]
        [ValidString]
        [JsonProperty(SamlIdpEntityIdKey)]
        public string SamlIdpEntityId { get; set; }

        [MaxLength(1024)]
        [ValidString]
        [ValidHttpUrl]
        [JsonProperty(SamlIdpMetadataUrlKey)]
        public string SamlIdpMetadataUrl { get; set; }

        /// <summary>
        /// Not part of the JSON, and no method here sets it; SetServerSettingsAsync takes the
        /// modification time as a separate argument.
        /// </summary>
        [JsonIgnore]
        public DateTime LastModified { get; set; }

        public WebServerPublicSettings()
        {
            ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
        }

        public WebServerPublicSettings(IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
        }

        /// <summary>
        /// Replaces every setting on this object with the stored values and returns this same
        /// instance. JSON that yields no object raises ServerSettingsParserException.
        /// </summary>
        public async Task<IServerSettings> GetServerSettingsAsync()
        {
            SerializedServerSettings = await ServerSettingManager.GetServerSettingsAsync(ServerName);
            var serializationSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented
            };
            // Json.NET fills a fresh instance, and only its JSON properties are copied across, so
            // ServerSettingManager and LastModified on this object are left as they were.
            var settings = JsonConvert.DeserializeObject<WebServerPublicSettings>(SerializedServerSettings.Value, serializationSettings);
            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }
            SetSettingProperties(settings);

            return this;
        }

        /// <summary>
        /// Blocking counterpart of GetServerSettingsAsync that hands isLoggingEnabled straight to
        /// the manager and copies the fields the same way.
        /// </summary>
        public WebServerPublicSettings GetServerSettings(bool isLoggingEnabled)
        {
            SerializedServerSettings = ServerSettingManager.GetServerSettings(ServerName, isLoggingEnabled);
            var serializationSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented
            };
            var settings = JsonConvert.DeserializeObject<WebServerPublicSettings>(SerializedServerSettings.Value, serializationSettings);
            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }
            SetSettingProperties(settings);

            return this;
        }

        /// <summary>
        /// The argument must be a WebServerPublicSettings or derived instance, or the cast throws.
        /// Its host, domain, log path, storage type and three Azure strings must be non-null
        /// because Trim is called on them directly. The two SAML fields may be null and are stored
        /// as empty.
        /// </summary>
        public async Task<IServerSettings> SetServerSettingsAsync(IServerSettings newServerSettings, DateTime lastModified)
        {
            var newSettings = (WebServerPublicSettings)newServerSettings;

            AccessTokenTimeToLive = newSettings.AccessTokenTimeToLive;
            AjaxServerHost = newSettings.AjaxServerHost.Trim();
            AllowedDomains = newSettings.AllowedDomains.Trim();
            EnableAllowedDomains = newSettings.EnableAllowedDomains;
            LogFilePath = newSettings.LogFilePath.Trim();
            SwarmServerHost = newSettings.SwarmServerHost.Trim();
            SwarmServerPort = newSettings.SwarmServerPort;
            GlobalCatalogPort = newSettings.GlobalCatalogPort;
            LdapConnectionPort = newSettings.LdapConnectionPort;
            MaxAccessTokenTtl = newSettings.MaxAccessTokenTtl;
            FrontEndStorageType = newSettings.FrontEndStorageType.Trim();
            MaxDbConnections = newSettings.MaxDbConnections;
            AzureAdTenantId = newSettings.AzureAdTenantId.Trim();
            AzureAdClientId = newSettings.AzureAdClientId.Trim();
            // Example: after MaskAzureAdClientSecretValue the client sees asterisks. If it sends
            // the same asterisks back, the field becomes null and NullValueHandling.Ignore below
            // omits the key from the JSON; any other value is trimmed and saved.
            AzureAdClientSecretValue = newSettings.AzureAdClientSecretValue.Trim() == AzureAdMaskedClientSecretValue ? null : newSettings.AzureAdClientSecretValue.Trim();
            EnableAzureAuthNonInteractive = newSettings.EnableAzureAuthNonInteractive;
            SamlIdpEntityId = (newSettings.SamlIdpEntityId ?? string.Empty).Trim();
            SamlIdpMetadataUrl = (newSettings.SamlIdpMetadataUrl ?? string.Empty).Trim();

            var serializationSettings = new JsonSerializerSettings();
            serializationSettings.Converters.Add(new IPEndPointConverter());
            serializationSettings.Formatting = Formatting.Indented;
            serializationSettings.NullValueHandling = NullValueHandling.Ignore;

            // Only the JSON-tagged public properties end up in the text, not LastModified or the
            // protected manager and record fields.
            string settings = JsonConvert.SerializeObject(this, serializationSettings);

            // If the manager throws, this object already holds the new values even though nothing
            // was saved.
            await ServerSettingManager.SetServerSettingsAsync(ServerName, settings, lastModified);
            return this;
        }

        /// <summary>
        /// Validates the Azure values currently held by this object, not the stored ones, and reads
        /// the stored record only for its AuthType and for fallback values. Returns the errors
        /// keyed by setting name, the stored settings, and whether the stored AuthType names Azure
        /// AD or SAML authentication.
        /// </summary>
        public async Task<(Dictionary<string, string>, WebServerSettings, bool, bool)> ValidateExtraSettingFormatsAsync()
        {
            SerializedServerSettings = await ServerSettingManager.GetServerSettingsAsync(ServerName);
            var serializationSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented
            };
            var settings = JsonConvert.DeserializeObject<WebServerSettings>(SerializedServerSettings.Value, serializationSettings);
            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            // AuthType is stored as text and compared with the enum member names, so the match is
            // exact and case-sensitive.
            var azureAdAuthentication = settings.AuthType == AuthType.AzureAdAuthentication.ToString();
            var samlAuthentication = settings.AuthType == AuthType.SamlAuthentication.ToString();
            var validationErrors = new Dictionary<string, string>();
            var validSettings = new ValidSetting();
            // Each check has its own try, so one failure does not skip the others, and only
            // ArgumentException is caught. The message is cut at the first \r\n or lone \r; for
            // example "Invalid id\r\nParameter name: x" is recorded as "Invalid id". A null field
            // reaches the check as null.
            try { validSettings.IsAzureId(AzureAdTenantIdKey, AzureAdTenantId?.Trim(), azureAdAuthentication); } catch (ArgumentException error) { var errorSplitOnLineEnding = error.Message.Replace("\r\n", "\r").Split('\r'); validationErrors.Add(AzureAdTenantIdKey, errorSplitOnLineEnding[0]); }
            try { validSettings.IsAzureId(AzureAdClientIdKey, AzureAdClientId?.Trim(), azureAdAuthentication); } catch (ArgumentException error) { var errorSplitOnLineEnding = error.Message.Replace("\r\n", "\r").Split('\r'); validationErrors.Add(AzureAdClientIdKey, errorSplitOnLineEnding[0]); }
            try { validSettings.IsAzureAdClientSecretValue(AzureAdClientSecretValue?.Trim(), azureAdAuthentication); } catch (ArgumentException error) { var errorSplitOnLineEnding = error.Message.Replace("\r\n", "\r").Split('\r'); validationErrors.Add(AzureAdClientSecretValueKey, errorSplitOnLineEnding[0]); }

            // Runs after validation, so a null field is checked as null but then takes the stored
            // value, while a non-null field is kept and trimmed.
            AzureAdTenantId = AzureAdTenantId == null ? settings.AzureAdTenantId : AzureAdTenantId.Trim();
            AzureAdClientId = AzureAdClientId == null ? settings.AzureAdClientId : AzureAdClientId.Trim();
            AzureAdClientSecretValue = AzureAdClientSecretValue == null ? settings.AzureAdClientSecretValue : AzureAdClientSecretValue.Trim();

            return (validationErrors, settings, azureAdAuthentication, samlAuthentication);
        }

        /// <summary>
        /// Replaces any secret except the exact default constant with asterisks; a null secret is
        /// masked too, since null differs from the constant.
        /// </summary>
        public void MaskAzureAdClientSecretValue()
        {
            if (AzureAdClientSecretValue != AzureAdClientSecretValueValue)
            {
                AzureAdClientSecretValue = AzureAdMaskedClientSecretValue;
            }
        }

        /// <summary>
        /// Copies every JSON-backed property and does nothing when settings is null. The SAML
        /// fields are coalesced to empty, so they are never null after a load, unlike the Azure
        /// strings.
        /// </summary>
        private void SetSettingProperties(WebServerPublicSettings settings)
        {
            if (settings == null)
            {
                return;
            }
            AccessTokenTimeToLive = settings.AccessTokenTimeToLive;
            AjaxServerHost = settings.AjaxServerHost;
            AllowedDomains = settings.AllowedDomains;
            EnableAllowedDomains = settings.EnableAllowedDomains;
            LogFilePath = settings.LogFilePath;
            SwarmServerHost = settings.SwarmServerHost;
            SwarmServerPort = settings.SwarmServerPort;
            GlobalCatalogPort = settings.GlobalCatalogPort;
            LdapConnectionPort = settings.LdapConnectionPort;
            MaxAccessTokenTtl = settings.MaxAccessTokenTtl;
            FrontEndStorageType = settings.FrontEndStorageType;
            MaxDbConnections = settings.MaxDbConnections;
            AzureAdTenantId = settings.AzureAdTenantId;
            AzureAdClientId = settings.AzureAdClientId;
            AzureAdClientSecretValue = settings.AzureAdClientSecretValue;
            EnableAzureAuthNonInteractive = settings.EnableAzureAuthNonInteractive;
            SamlIdpEntityId = settings.SamlIdpEntityId ?? string.Empty;
            SamlIdpMetadataUrl = settings.SamlIdpMetadataUrl ?? string.Empty;
        }
    }
}
