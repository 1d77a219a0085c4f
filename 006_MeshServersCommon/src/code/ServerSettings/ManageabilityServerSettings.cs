/*
 * Holds the manageability server's settings and builds and upgrades its key=value settings text.
 * For loading, the base settings load first, then a separate SharedServerSettings object loads,
 * and then SetSettingProperties parses SerializedServerSettings.Value as JSON into this type's
 * properties. SetServerSettings goes the other way: it serializes the object back to JSON and
 * stores it under ServerName. The static CreateSettings writes a complete CRLF-separated text for
 * a new install. FixSettings chains many Fix* steps over existing text, and each step mostly
 * appends a default line for any key that is absent.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MeshServersCommon.code;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Managers;
using Newtonsoft.Json;

namespace MeshServersCommon.code.ServerSettings
{
    /// <summary>
    /// Extends the public settings with values read from the stored JSON, plus a routing key taken
    /// from the shared settings.
    /// </summary>
    public class ManageabilityServerSettings : ManageabilityServerPublicSettings
    {
        /// <summary>
        /// Loaded alongside this object's own settings, but only its RoutingKey is copied across.
        /// </summary>
        private readonly SharedServerSettings _sharedServerSettings;

        #region Setting Keys and values

        /// <summary>
        /// Each Key constant is used both as a JSON property name and as a line key in
        /// CreateSettings, so changing one changes both formats; the matching Value constant is the
        /// default written for new installs.
        /// </summary>
        public const string AmtActivateRootCertHashKey = "amtsetup_activateroothash";
        public const string AmtActivateRootCertHashValue = "MeshAmtActivateRoot";

        public const string AmtTlsRootCertHashKey = "amtsetup_tlsroothash";
        public const string AmtTlsRootCertHashValue = "MeshRootCert";

        public const string AmtIssueOrganizationKey = "amtsetup_issueorganisation";
        public const string AmtIssueOrganizationValue = "Mesh";

        public const string AmtIssueCountryKey = "amtsetup_issuecountrycode";
        public const string AmtIssueCountryValue = "US";

        /// <summary>
        /// The default is kept as text for the settings file, while AmtSetupIssueKeySize is an int
        /// that Json.NET converts on deserialization.
        /// </summary>
        public const string AmtIssueKeySizeKey = "amtsetup_issuekeysize";
        public const string AmtIssueKeySizeValue = "2048";


        public const string CiraServerRootCertHashKey = "ciraserver_ciraroothash";
        public const string CiraServerRootCertHashValue = "MeshRootCert";

        /// <summary>
        /// There is no default constant for this key; CreateSettings takes the value as an
        /// argument.
        /// </summary>
        public const string GcmKeyKey = "gcmkey";
        public const string HttpTimeoutKey = "httpTimeoutSecs";
        public const string HttpTimeoutValue = "10";

        public const string DebugOnDieCaEnabledKey = "DebugOnDieCaEnabled";
        public const string DebugOnDieCaEnabledValue = "false";


        #endregion Setting Keys and values

        #region Setting Properties

        [ValidString]
        [JsonProperty(AmtActivateRootCertHashKey)]
        public string AmtSetupActivateRootHash { get; set; }

        [ValidString]
        [JsonProperty(AmtTlsRootCertHashKey)]
        public string AmtSetupTlsRootHash { get; set; }

        [ValidString]
        [JsonProperty(AmtIssueOrganizationKey)]
        public string AmtSetupIssueOrganization { get; set; }

        [ValidString]
        [JsonProperty(AmtIssueCountryKey)]
        public string AmtSetupIssueCountryCode { get; set; }

        /// <summary>
        /// A JSON document without this key leaves the value at 0.
        /// </summary>
        [JsonProperty(AmtIssueKeySizeKey)]
        public int AmtSetupIssueKeySize { get; set; }

        [ValidString]
        [JsonProperty(CiraServerRootCertHashKey)]
        public string CiraServerCiraRootHash { get; set; }

        [ValidString]
        [JsonProperty(GcmKeyKey)]
        public string GcmKey { get; set; }

        [JsonProperty(HttpTimeoutKey)]
        public int HttpTimeoutSecs { get; set; }

        [ValidString]
        [JsonProperty("certhash")]
        public string CertHash { get; set; }

        /// <summary>
        /// Marked JsonIgnore, so it is never read from or written to the JSON; SetSettingProperties
        /// fills it from the shared settings.
        /// </summary>
        [ValidString]
        [JsonIgnore]
        public string RoutingKey { get; set; }

        /// <summary>
        /// A JSON document without this key leaves the value false, which matches
        /// DebugOnDieCaEnabledValue.
        /// </summary>
        [JsonProperty(DebugOnDieCaEnabledKey)]
        public bool DebugOnDieCaEnabled { get; set; }
        
        #endregion Setting Properties


        /// <summary>
        /// Uses the singleton manager, and the shared settings are built with their own
        /// parameterless constructor.
        /// </summary>
        public ManageabilityServerSettings()
        {
            ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
            _sharedServerSettings = new SharedServerSettings();
        }

        /// <summary>
        /// The injected manager is also passed to the shared settings, so both loads go through the
        /// same manager.
        /// </summary>
        public ManageabilityServerSettings(IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
            _sharedServerSettings = new SharedServerSettings(ServerSettingManager);
        }

        /// <summary>
        /// Deserializes a fresh instance of this type from the stored JSON and then copies its
        /// properties onto this object one by one; any property added later must also be copied
        /// here or it will never load.
        /// </summary>
        private void SetSettingProperties()
        {
            JsonSerializerSettings jsonSerializerSettings = new() { Formatting = Formatting.Indented };
            ManageabilityServerSettings marshalledSettings = JsonConvert.DeserializeObject<ManageabilityServerSettings>(SerializedServerSettings.Value, jsonSerializerSettings);

            // Json.NET returns null for input such as the JSON literal null; that case is turned
            // into ServerSettingsParserException.
            if (marshalledSettings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            AmtSetupActivateRootHash = marshalledSettings.AmtSetupActivateRootHash;
            AmtSetupTlsRootHash = marshalledSettings.AmtSetupTlsRootHash;
            AmtSetupIssueOrganization = marshalledSettings.AmtSetupIssueOrganization;
            AmtSetupIssueCountryCode = marshalledSettings.AmtSetupIssueCountryCode;
            AmtSetupIssueKeySize = marshalledSettings.AmtSetupIssueKeySize;
            CiraServerCiraRootHash = marshalledSettings.CiraServerCiraRootHash;
            GcmKey = marshalledSettings.GcmKey;
            HttpTimeoutSecs = marshalledSettings.HttpTimeoutSecs;
            CertHash = marshalledSettings.CertHash;
            // The only property not taken from the JSON, because RoutingKey is excluded from
            // serialization.
            RoutingKey = _sharedServerSettings.RoutingKey;
            DebugOnDieCaEnabled = marshalledSettings.DebugOnDieCaEnabled;
        }

        /// <summary>
        /// Keeps the same order as GetServerSettings: base load, then shared load, then the copy
        /// step, which needs both to have finished.
        /// </summary>
        public async Task GetServerSettingsAsync()
        {
            await base.GetServerSettingsAsync();
            await _sharedServerSettings.GetServerSettingsAsync();
            SetSettingProperties();
        }

        public new void GetServerSettings()
        {
            base.GetServerSettings();
            _sharedServerSettings.GetServerSettings();
            SetSettingProperties();
        }

        /// <summary>
        /// Serializes the whole object, including any inherited members Json.NET picks up, and
        /// skips null values so unset strings are omitted; RoutingKey is never written. The write
        /// is stamped with the current UTC time.
        /// </summary>
        public void SetServerSettings()
        {
            JsonSerializerSettings jsonSerializerSettings = new() { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore };
            string serializedServerSettings = JsonConvert.SerializeObject(this, jsonSerializerSettings);
            ServerSettingManager.SetServerSettings(ServerName, serializedServerSettings, DateTime.UtcNow);
        }

        /// <summary>
        /// Builds the full settings text for a new install in a fixed order, with every line ending
        /// in CRLF. The literal defaults here must match the ones the Fix* methods append, so that
        /// upgraded and fresh installs end up with the same values.
        /// </summary>
        public static string CreateSettings(MultipleUsageSettings multipleUsageSettings, string usbrFolderFullName, string gcmKeyValue)
        {
            StringBuilder settings = new StringBuilder();

            settings.Append($"{AmtActivateRootCertHashKey}={AmtActivateRootCertHashValue}\r\n");
            settings.Append($"{AmtTlsRootCertHashKey}={AmtTlsRootCertHashValue}\r\n");
            settings.Append($"{AmtIssueOrganizationKey}={AmtIssueOrganizationValue}\r\n");
            settings.Append($"{AmtIssueCountryKey}={AmtIssueCountryValue}\r\n");
            settings.Append($"{AmtIssueKeySizeKey}={AmtIssueKeySizeValue}\r\n");
            settings.Append("AuditLogRetentionPeriodInDays=30\r\n");
            settings.Append("AuditLogCleanupIntervalInHours=4\r\n");
            settings.Append("enableProvisioningTLSCertCRLCheck=true\r\n");
            settings.Append("Is8021XCertificateRenewalEnabled=true\r\n");
            settings.Append("Ieee8021XCertificateRenewalWindowDays=30\r\n");

            // Defaults to this machine's own hostname and address.
            string hostnameValue = multipleUsageSettings.Hostname;
            string ipAddressValue = multipleUsageSettings.Address.ToString();

            // On the first machine of a distributed install the load-balancer name is used
            // instead. In hostname-only mode the IP is empty, and if SwarmServerLbIpAddress is
            // null the ?. makes it null.
            if (multipleUsageSettings.IsThisDistributedInitialMachine)
            {
                hostnameValue = multipleUsageSettings.SwarmServerLbHostname;
                ipAddressValue = multipleUsageSettings.IsHostnameModeHostnameOnly ? string.Empty : multipleUsageSettings.SwarmServerLbIpAddress?.ToString();
            }

            if (!string.IsNullOrEmpty(ipAddressValue) && multipleUsageSettings.IsHostnameModeIpFirst)
            {
                settings.Append($"ciraserver_ip={ipAddressValue}\r\n");
                settings.Append($"ciraserver_host={hostnameValue}\r\n");
            }
            else
            {
                settings.Append(string.IsNullOrEmpty(ipAddressValue) ? "#ciraserver_ip=0.0.0.0\r\n" : $"#ciraserver_ip={ipAddressValue}\r\n");
                settings.Append($"ciraserver_host={hostnameValue}\r\n");
            }

            settings.Append("ciraserver_port=8080\r\n");
            settings.Append($"ciraserver_ciraroothash={CiraServerRootCertHashValue}\r\n");

            MultipleUsageSettings.InsertSwarmListSettings(settings, multipleUsageSettings.EmaServerIp, false, multipleUsageSettings.IsSwarmDeployed, multipleUsageSettings.IsThisDistributedInitialMachine);
            MultipleUsageSettings.InsertLogFileSettings(settings, multipleUsageSettings.LogFileFullName);

            // gcmKeyValue is inserted as given, with no check for null or empty.
            settings.Append($"{GcmKeyKey}={gcmKeyValue}\r\n");
            settings.Append($"{HttpTimeoutKey}={HttpTimeoutValue}\r\n");
            MultipleUsageSettings.InsertServerIpListSetting(settings, multipleUsageSettings.EmaServerIp, multipleUsageSettings.IsManageabilityDeployed, multipleUsageSettings.IsThisDistributedInstall);
            settings.Append("messagePort=8094\r\n");

            settings.Append($"usbrImagesRootDirectory={usbrFolderFullName}\r\n");
            settings.Append("maxUsbrImageStorageCapacityPerTenantInGigabytes=20\r\n");
            settings.Append("maxUsbrImageStorageCapacityPerEmaInstanceInGigabytes=50\r\n");
            settings.Append("maxUsbrSlotCountPerTenant=5\r\n");
            settings.Append("maxUsbrIdleTimeInMinutes=120\r\n");
            settings.Append("usbrRedirectionManagerLoopIntervalInSeconds=3\r\n");
            settings.Append("fileUploadRetentionPeriodInDays=1\r\n");
            settings.Append("fileUploadCleanupIntervalInHours=24\r\n");
            settings.Append("usbrRedirectionThrottlingRateInMilliseconds=0\r\n");
            settings.Append($"{ManageabilityServerSettings.DebugOnDieCaEnabledKey}={ManageabilityServerSettings.DebugOnDieCaEnabledValue}\r\n");

            return settings.ToString();
        }

        /// <summary>
        /// Nested calls run from the inside out: FixLineReturns sees the untouched text, then
        /// FixCertHash, FixServerIpList, FixBlastMessagePort, FixMaxDbConnections, FixUsbrSettings,
        /// FixAudiLogSettings, FixAmtDiscoverySettings, the CRL/DebugOnDieCa step, and the two
        /// 802.1X steps. Each step receives the previous step's output. The server IP list here
        /// uses IsThisDistributedSubsequentMachines, whereas CreateSettings uses
        /// IsThisDistributedInstall.
        /// </summary>
        public static string FixSettings(string originalSettings, MultipleUsageSettings multipleUsageSettings, string usbrFolderFullName, string auditLogRetentionPeriodBeforeUpdate, string auditLogCleanupIntervalBeforeUpdate, Version existingEmaVersion)
        {
            return FixIeee8021XCertificateRenewalWindowDays(FixIs8021XCertificateRenewalEnabledSetting(FixEnableProvisioningTlsCertCrlCheckSetting(FixAmtDiscoverySettings(
                FixAudiLogSettings(FixUsbrSettings(MultipleUsageSettings.FixMaxDbConnections(MultipleUsageSettings.FixBlastMessagePort(MultipleUsageSettings.FixServerIpList(MultipleUsageSettings.FixCertHash(MultipleUsageSettings.FixLineReturns(originalSettings)), multipleUsageSettings.EmaServerIp, multipleUsageSettings.IsManageabilityDeployed, multipleUsageSettings.IsThisDistributedSubsequentMachines), BlastMessagePortValue)),
                    usbrFolderFullName, existingEmaVersion), auditLogRetentionPeriodBeforeUpdate, auditLogCleanupIntervalBeforeUpdate)))));
        }

        /// <summary>
        /// Re-adds the audit-log keys only when they are absent, using the values captured before
        /// the update rather than the defaults from CreateSettings. A present key, even one
        /// commented out with '#', matches IndexOf and is left untouched.
        /// </summary>
        private static string FixAudiLogSettings(string originalText, string auditLogRetentionPeriodBeforeUpdate, string auditLogCleanupIntervalBeforeUpdate)
        {
            string settings = originalText;

            if (settings.IndexOf("AuditLogRetentionPeriodInDays=", StringComparison.Ordinal) <= -1)
            {
                settings = settings + "AuditLogRetentionPeriodInDays=" + auditLogRetentionPeriodBeforeUpdate + "\r\n";
            }

            if (settings.IndexOf("AuditLogCleanupIntervalInHours=", StringComparison.Ordinal) <= -1)
            {
                settings = settings + "AuditLogCleanupIntervalInHours=" + auditLogCleanupIntervalBeforeUpdate + "\r\n";
            }

            return settings;
        }

        /// <summary>
        /// Appends each missing USBR or file-upload key with the same default that CreateSettings
        /// writes. Keys that are already present keep their values.
        /// </summary>
        private static string FixUsbrSettings(string originalText, string usbrFolderFullName, Version existingEmaVersion)
        {
            string settings = originalText;

            if (settings.IndexOf("usbrImagesRootDirectory=", StringComparison.Ordinal) <= -1)
            {
                settings = settings + "usbrImagesRootDirectory=" + usbrFolderFullName + "\r\n";
            }

            if (settings.IndexOf("maxUsbrImageStorageCapacityPerTenantInGigabytes=", StringComparison.Ordinal) <= -1)
            {
                settings += "maxUsbrImageStorageCapacityPerTenantInGigabytes=20\r\n";
            }

            if (settings.IndexOf("maxUsbrImageStorageCapacityPerEmaInstanceInGigabytes=", StringComparison.Ordinal) <= -1)
            {
                settings += "maxUsbrImageStorageCapacityPerEmaInstanceInGigabytes=50\r\n";
            }

            if (settings.IndexOf("maxUsbrSlotCountPerTenant=", StringComparison.Ordinal) <= -1)
            {
                settings += "maxUsbrSlotCountPerTenant=5\r\n";
            }

            if (settings.IndexOf("maxUsbrIdleTimeInMinutes=", StringComparison.Ordinal) <= -1)
            {
                settings += "maxUsbrIdleTimeInMinutes=120\r\n";
            }

            // The loop-interval key is handled separately because its fix depends on the version
            // being upgraded.
            settings = FixUsbrRedirectionManagerLoopSettings(settings, existingEmaVersion);

            if (settings.IndexOf("fileUploadRetentionPeriodInDays=", StringComparison.Ordinal) <= -1)
            {
                settings += "fileUploadRetentionPeriodInDays=1\r\n";
            }

            if (settings.IndexOf("fileUploadCleanupIntervalInHours=", StringComparison.Ordinal) <= -1)
            {
                settings += "fileUploadCleanupIntervalInHours=24\r\n";
            }

            if (settings.IndexOf("usbrRedirectionThrottlingRateInMilliseconds=", StringComparison.Ordinal) <= -1)
            {
                settings += "usbrRedirectionThrottlingRateInMilliseconds=0\r\n";
            }

            return settings;
        }

        /// <summary>
        /// Has three outcomes. If the key is absent, a value-3 line is appended. If it is present
        /// and the existing version is 1.x with minor 3, it is rewritten to 3 and uncommented. If
        /// it is present and the version is null or anything else, the text is returned unchanged.
        /// </summary>
        public static string FixUsbrRedirectionManagerLoopSettings(string originalText, Version existingEmaVersion)
        {
            var emaUtils = new EmaUtils();
            var settings = originalText;

            // handle earlier versions which do not have the usbr redirection manager loop setting
            if (settings.IndexOf("usbrRedirectionManagerLoopIntervalInSeconds=", StringComparison.Ordinal) <= -1)
            {
                settings += "usbrRedirectionManagerLoopIntervalInSeconds=3\r\n";
            }

            // handle 1.3.x versions, which offered the capability to change the value
            // but only added the value as a comment we need to uncomment the value
            else if (existingEmaVersion != null && existingEmaVersion.Major == 1 && existingEmaVersion.Minor == 3)
            {
                // ReplaceString is given the key, the CRLF end marker and a value-3 line. The
                // following Replace then strips a leading '#', so a commented line such as
                // #usbrRedirectionManagerLoopIntervalInSeconds=3 becomes active.
                settings = emaUtils.ReplaceString("usbrRedirectionManagerLoopIntervalInSeconds=", "\r\n", settings, "usbrRedirectionManagerLoopIntervalInSeconds=3\r\n");
                settings = settings.Replace("#usbrRedirectionManagerLoopIntervalInSeconds=", "usbrRedirectionManagerLoopIntervalInSeconds=");
            }

            return settings;
        }

        /// <summary>
        /// Removes obsolete AMT discovery keys rather than adding anything.
        /// </summary>
        public static string FixAmtDiscoverySettings(string originalText)
        {
            string settings = originalText;

            string[] amtDiscoveryKeys =
                new[]
                {
                    "amtautomaticdiscoveryinterval",
                    "amtautomaticdiscoverytype",
                    "amtautomaticdiscoveryparameters",
                    "amtautomaticdiscoverytenantid",
                    "amtdiscoveryactiveserverinterval",
                    "amtdiscoverypingtimeoutsecs"
                };

            // Every listed key is handled, and a key missing from the text is simply skipped.
            foreach (string amtDiscoveryKey in amtDiscoveryKeys)
            {
                if (settings.IndexOf($"{amtDiscoveryKey}=", StringComparison.Ordinal) >= 0)
                {
                    // The pattern removes a line only when the value is made of letters, digits or
                    // underscores (or is empty) and the line ends in CRLF. All such occurrences of
                    // the key are removed.
                    settings = Regex.Replace(settings, $@"{amtDiscoveryKey}=\w*\r\n", string.Empty);
                }
            }

            return settings;
        }

        /// <summary>
        /// Despite the name, this step adds two keys when missing: the CRL check (default true) and
        /// DebugOnDieCaEnabled (default false).
        /// </summary>
        public static string FixEnableProvisioningTlsCertCrlCheckSetting(string originalText)
        {
            string settings = originalText;

            if (settings.IndexOf("enableProvisioningTLSCertCRLCheck=", StringComparison.Ordinal) <= -1)
            {
                settings += "enableProvisioningTLSCertCRLCheck=true\r\n";
            }
            
            if (settings.IndexOf($"{ManageabilityServerSettings.DebugOnDieCaEnabledKey}=", StringComparison.Ordinal) <= -1)
            {
                settings += $"{ManageabilityServerSettings.DebugOnDieCaEnabledKey}=false\r\n";
            }
            return settings;
        }

        /// <summary>
        /// Appends Is8021XCertificateRenewalEnabled=true when the key is absent, matching the
        /// default in CreateSettings.
        /// </summary>
        public static string FixIs8021XCertificateRenewalEnabledSetting(string originalText)
        {
            string settings = originalText;

            if (settings.IndexOf("Is8021XCertificateRenewalEnabled=", StringComparison.Ordinal) <= -1)
            {
                settings += "Is8021XCertificateRenewalEnabled=true\r\n";
            }
            return settings;
        }

        /// <summary>
        /// Appends a 30-day renewal window when the key is absent, matching the default in
        /// CreateSettings.
        /// </summary>
        public static string FixIeee8021XCertificateRenewalWindowDays(string originalText)
        {
            string settings = originalText;

            if (settings.IndexOf("Ieee8021XCertificateRenewalWindowDays=", StringComparison.Ordinal) <= -1)
            {
                settings += "Ieee8021XCertificateRenewalWindowDays=30\r\n";
            }
            return settings;
        }
    }
}
