/*
 * Holds the swarm server's stored settings and builds or repairs its plain-text settings block.
 * GetServerSettingsAsync extends the base load: it deserializes the stored JSON a second time into
 * this type to copy the swarm-only fields, then loads SharedServerSettings to fill RoutingKey.
 * CreateSettings writes a fresh block of key=value lines ending in \r\n for a new install.
 * FixSettings takes an existing block, runs a chain of Fix helpers over it, hands two audit-log
 * values out through out parameters and appends each default line whose key is absent. The two
 * static methods use the same default values, so a default changed in one has to change in the
 * other.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using static MeshServersCommon.code.ServerSettings.MultipleUsageSettings;
using static MeshServersCommon.MeshSettings;

namespace MeshServersCommon.code.ServerSettings
{
    /// <summary>
    /// Adds the swarm-only fields to the public settings. CertHash, Port, SwarmDirectRouting and
    /// AmtProvisioningHash round-trip through JSON under the listed keys. RoutingKey is JsonIgnore
    /// and is filled at load time from SharedServerSettings.
    /// </summary>
    public class SwarmServerSettings : SwarmServerPublicSettings
    {
        /// <summary>
        /// Created once per instance and reused by every GetServerSettingsAsync call. It gets the
        /// same manager as this object when one is injected, and is built with its own
        /// parameterless constructor otherwise.
        /// </summary>
        private readonly SharedServerSettings _sharedServerSettings;

        [ValidString]
        [JsonProperty("certhash")]
        public string CertHash { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        /// <summary>
        /// Same text as the JsonProperty name below; CreateSettings builds its direct-routing line
        /// from this constant.
        /// </summary>
        public const string DirectRoutingKey = "swarmdirectrouting";

        [JsonProperty("swarmdirectrouting")]
        public int SwarmDirectRouting { get; set; }

        public const string DomainAuthKey = "domainauth";

        /// <summary>
        /// Serves both as the JSON property name of AmtProvisioningHash and as the key of the
        /// optional line CreateSettings writes, so the name matches in both forms.
        /// </summary>
        public const string AmtProvisionHashKey = "AmtProvisioningHash";

        [ValidString]
        [JsonProperty(AmtProvisionHashKey)]
        public string AmtProvisioningHash { get; set; }

        [ValidString]
        [JsonIgnore]
        public string RoutingKey { get; set; }

        /// <summary>
        /// Uses the shared singleton manager. SharedServerSettings is built without a manager
        /// argument, so its own constructor decides which manager it uses.
        /// </summary>
        public SwarmServerSettings()
        {
            ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
            _sharedServerSettings = new SharedServerSettings();
        }

        /// <summary>
        /// Passing a manager here, for example a test double, also hands it to
        /// SharedServerSettings, so RoutingKey is loaded through the same manager as this object.
        /// </summary>
        [SuppressMessage("ReSharper", "RedundantBaseConstructorCall")]
        public SwarmServerSettings(IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
            _sharedServerSettings = new SharedServerSettings(ServerSettingManager);
        }

        /// <summary>
        /// Hides rather than overrides the base method, so a caller holding a
        /// SwarmServerPublicSettings reference runs only the base load and never fills these swarm
        /// fields or RoutingKey.
        /// </summary>
        public new async Task GetServerSettingsAsync()
        {
            // Must come first: the deserialization below reads SerializedServerSettings, which
            // this method does not load itself.
            await base.GetServerSettingsAsync();
            var serializationSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented
            };
            // Builds a throwaway SwarmServerSettings from the same stored JSON and copies only the
            // four swarm fields back, because the base part of this object was already filled by
            // the call above.
            var settings = JsonConvert.DeserializeObject<SwarmServerSettings>(SerializedServerSettings.Value, serializationSettings);
            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }
            CertHash = settings.CertHash;
            Port = settings.Port;
            SwarmDirectRouting = settings.SwarmDirectRouting;
            AmtProvisioningHash = settings.AmtProvisioningHash;
            // RoutingKey is read only after SharedServerSettings finishes its own load. If that
            // load throws, the four swarm fields above have already been replaced while RoutingKey
            // keeps its old value.
            await _sharedServerSettings.GetServerSettingsAsync();
            RoutingKey = _sharedServerSettings.RoutingKey;
        }

        /// <summary>
        /// Produces the initial swarm settings text in a fixed order, one key=value entry per line
        /// ending in \r\n. The Insert helpers supply the cert hash, port, swarm list, log file and
        /// server IP list entries from multipleUsageSettings, and the rest are literal defaults.
        /// </summary>
        public static string CreateSettings(MultipleUsageSettings multipleUsageSettings, string amtActivateRootCertThumbprint)
        {
            var newSettings = new StringBuilder();

            InsertSwarmCertHashSettings(newSettings);
            InsertSwarmPortSettings(newSettings);
            const string adminPort = "adminport=8089\r\n";
            newSettings.Append(adminPort);
            // The third argument is the literal true. Unlike the server IP list call further down,
            // this call is given IsThisDistributedInitialMachine rather than
            // IsThisDistributedInstall.
            InsertSwarmListSettings(newSettings, multipleUsageSettings.EmaServerIp, true, multipleUsageSettings.IsSwarmDeployed, multipleUsageSettings.IsThisDistributedInitialMachine);
            InsertLogFileSettings(newSettings, multipleUsageSettings.LogFileFullName);
            // Direct routing starts at 0 in a new block. None of the append-if-missing checks in
            // FixSettings cover this key.
            const string swarmDirectRouting = DirectRoutingKey + "=0\r\n";
            newSettings.Append(swarmDirectRouting);
            // The provisioning hash line is written only for a non-blank thumbprint. Null, empty
            // or whitespace-only input leaves the key out entirely rather than writing an empty
            // value.
            if (!string.IsNullOrWhiteSpace(amtActivateRootCertThumbprint))
            {
                newSettings.Append(AmtProvisionHashKey + "=" + amtActivateRootCertThumbprint + "\r\n");
            }

            InsertServerIpListSetting(newSettings, multipleUsageSettings.EmaServerIp, multipleUsageSettings.IsSwarmDeployed, multipleUsageSettings.IsThisDistributedInstall);

            const string messagePort = "messagePort=8093\r\n";
            newSettings.Append(messagePort);

            // From here on, every default except unauthTcpConnectionIdleTimeoutInMilliSeconds is
            // also appended by FixSettings with the same value when missing; for example
            // tcpConnRetrySeconds is 20 in both places.
            const string tcpConnRetrySeconds = "tcpConnRetrySeconds=20\r\n";
            newSettings.Append(tcpConnRetrySeconds);

            const string tcpConnIdleSeconds = "tcpConnIdleSeconds=30\r\n";
            newSettings.Append(tcpConnIdleSeconds);

            const string enableRateLimiter = "enableRateLimiter=true\r\n";
            newSettings.Append(enableRateLimiter);

            const string enableConnectionCountChecker = "enableConnectionCountChecker=true\r\n";
            newSettings.Append(enableConnectionCountChecker);

            const string enableUnauthTcpConnectionIdleTimeout = "enableUnauthTcpConnectionIdleTimeout=true\r\n";
            newSettings.Append(enableUnauthTcpConnectionIdleTimeout);

            const string rateLimiterWinSizeInMilliSeconds = "rateLimiterWinSizeInMilliSeconds=200\r\n";
            newSettings.Append(rateLimiterWinSizeInMilliSeconds);

            // FixSettings has no append check for this key and routes it through
            // FixUnAuthTcpConnectionTimeOutValue instead.
            const string unauthTcpConnectionIdleTimeoutInMilliSeconds = "unauthTcpConnectionIdleTimeoutInMilliSeconds=10000\r\n";
            newSettings.Append(unauthTcpConnectionIdleTimeoutInMilliSeconds);

            const string ajaxHttpRateLimiterMaxCount = "ajaxHttpRateLimiterMaxCount=20\r\n";
            newSettings.Append(ajaxHttpRateLimiterMaxCount);
            const string blastMessageBeforeAuthRateLimiterMaxCount = "blastMessageBeforeAuthRateLimiterMaxCount=100\r\n";
            newSettings.Append(blastMessageBeforeAuthRateLimiterMaxCount);
            const string blastMessageAfterAuthRateLimiterMaxCount = "blastMessageAfterAuthRateLimiterMaxCount=80000\r\n";
            newSettings.Append(blastMessageAfterAuthRateLimiterMaxCount);
            const string adminPortBeforeAuthRateLimiterMaxCount = "adminPortBeforeAuthRateLimiterMaxCount=20000\r\n";
            newSettings.Append(adminPortBeforeAuthRateLimiterMaxCount);
            const string adminPortAfterAuthRateLimiterMaxCount = "adminPortAfterAuthRateLimiterMaxCount=20000\r\n";
            newSettings.Append(adminPortAfterAuthRateLimiterMaxCount);
            const string agentPortBeforeAuthRateLimiterMaxCount = "agentPortBeforeAuthRateLimiterMaxCount=20\r\n";
            newSettings.Append(agentPortBeforeAuthRateLimiterMaxCount);
            const string agentPortAfterAuthRateLimiterMaxCount = "agentPortAfterAuthRateLimiterMaxCount=1000\r\n";
            newSettings.Append(agentPortAfterAuthRateLimiterMaxCount);
            const string blastMessageConnCountChecker = "blastMessageConnCountChecker=20\r\n";
            newSettings.Append(blastMessageConnCountChecker);
            const string swarmAdminPortConnCountChecker = "swarmAdminPortConnCountChecker=20000\r\n";
            newSettings.Append(swarmAdminPortConnCountChecker);
            const string swarmAgentPortConnCountChecker = "swarmAgentPortConnCountChecker=20000\r\n";
            newSettings.Append(swarmAgentPortConnCountChecker);
            const string recoveryHttpRateLimiterMaxCount = "recoveryHttpRateLimiterMaxCount=20\r\n";
            newSettings.Append(recoveryHttpRateLimiterMaxCount);
            const string userPasswordMinLength = "userPasswordMinLength=8\r\n";
            newSettings.Append(userPasswordMinLength);
            const string userPasswordMaxLength = "userPasswordMaxLength=255\r\n";
            newSettings.Append(userPasswordMaxLength);
            const string clientCredentialsMinLength = "clientCredentialsMinLength=12\r\n";
            newSettings.Append(clientCredentialsMinLength);
            const string clientCredentialsMaxLength = "clientCredentialsMaxLength=255\r\n";
            newSettings.Append(clientCredentialsMaxLength);
            const string passwordComplexityRequired = "passwordComplexityRequired=true\r\n";
            newSettings.Append(passwordComplexityRequired);
            const string passwordDisallowedListChecking = "passwordDisallowedListChecking=true\r\n";
            newSettings.Append(passwordDisallowedListChecking);
            const string mfaTotpAlgorithm = "mfaTotpAlgorithm=0\r\n";
            newSettings.Append(mfaTotpAlgorithm);
            const string enableAgentAutoUpdate = "enableAgentAutoUpdate=true\r\n";
            newSettings.Append(enableAgentAutoUpdate);
            const string agentUpdateIntervalSeconds = "agentUpdateIntervalSeconds=10\r\n";
            newSettings.Append(agentUpdateIntervalSeconds);
            const string dbSetLockTimeoutSeconds = "dbSetLockTimeoutSeconds=2\r\n";
            newSettings.Append(dbSetLockTimeoutSeconds);
            const string dbConnectionWaitTimeMinutes = "dbConnectionWaitTimeMinutes=2\r\n";
            newSettings.Append(dbConnectionWaitTimeMinutes);
            const string dbRetryHoldtimeMilliSeconds = "dbRetryHoldtimeMilliSeconds=100\r\n";
            newSettings.Append(dbRetryHoldtimeMilliSeconds);
            const string dbRetryMaxAttempts = "dbRetryMaxAttempts=5\r\n";
            newSettings.Append(dbRetryMaxAttempts);
            const string ciraKeepAliveIntervalSeconds = "CIRAKeepAliveIntervalSeconds=10\r\n";
            newSettings.Append(ciraKeepAliveIntervalSeconds);
            const string enableHwBasedEndpointUnification = "enableHwBasedEndpointUnification=false\r\n";
            newSettings.Append(enableHwBasedEndpointUnification);

            return newSettings.ToString();
        }

        /// <summary>
        /// Upgrades an existing block without rewriting it: values already present are kept and
        /// only missing keys are appended at the end. FixLineReturns runs first and its result
        /// feeds every later step. The Fix helpers come next, then the audit-log keys are pulled
        /// out, and last come the append-if-missing checks.
        /// </summary>
        public static string FixSettings(string originalSettings, MultipleUsageSettings multipleUsageSettings, out string auditLogRetentionPeriodBeforeUpdate, out string auditLogCleanupIntervalBeforeUpdate)
        {
            auditLogRetentionPeriodBeforeUpdate = string.Empty;  //initialized before continuing, will make sure it gets a value before exiting
            auditLogCleanupIntervalBeforeUpdate = string.Empty;  //initialized before continuing, will make sure it gets a value before exiting

            var settings = FixLineReturns(originalSettings);
            settings = FixCertHash(settings);
            settings = FixServerIpList(settings, multipleUsageSettings.EmaServerIp, multipleUsageSettings.IsSwarmDeployed, multipleUsageSettings.IsThisDistributedSubsequentMachines);
            settings = FixBlastMessagePort(settings, BlastMessagePortValue);
            settings = FixIsCachingEnabled(settings);

            // Presence is an ordinal, case-sensitive substring test on "key=", so an existing
            // entry with any value, even an empty one, is left untouched. For example, a block
            // holding tcpConnRetrySeconds=45 keeps 45, while one without the key gains
            // tcpConnRetrySeconds=20 at the end. Each append assumes the text already ends in
            // \r\n; otherwise the new entry joins the last line.
            if (settings.IndexOf("tcpConnRetrySeconds=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "tcpConnRetrySeconds=20\r\n";
            }

            if (settings.IndexOf("tcpConnIdleSeconds=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "tcpConnIdleSeconds=30\r\n";
            }

            // CreateSettings does not write enableCIRAPowerPolling, so a freshly created block
            // gains it only after passing through this method.
            if (settings.IndexOf("enableCIRAPowerPolling=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "enableCIRAPowerPolling=true\r\n";
            }

            settings = FixMaxDbConnections(settings);
            // When a key is absent, its out parameter stays string.Empty, which lets the caller
            // tell "no previous value" apart from a recorded one.
            if (settings.IndexOf("AuditLogRetentionPeriodInDays=", StringComparison.Ordinal) >= 0)//record existing value then remove from settings
            {
                auditLogRetentionPeriodBeforeUpdate = GetSettingKeyValue(settings, "AuditLogRetentionPeriodInDays");
                // The pattern only matches a value made of word characters (letters, digits,
                // underscore) directly followed by \r\n. For example,
                // AuditLogRetentionPeriodInDays=90\r\n is removed as a whole line, and every
                // matching line goes if the key appears more than once.
                settings = Regex.Replace(settings, @"AuditLogRetentionPeriodInDays=\w*\r\n", string.Empty);
            }
            if (settings.IndexOf("AuditLogCleanupIntervalInHours=", StringComparison.Ordinal) >= 0)//record existing value then remove from settings
            {
                auditLogCleanupIntervalBeforeUpdate = GetSettingKeyValue(settings, "AuditLogCleanupIntervalInHours");
                settings = Regex.Replace(settings, @"AuditLogCleanupIntervalInHours=\w*\r\n", string.Empty);
            }

            if (settings.IndexOf("enableRateLimiter=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "enableRateLimiter=true\r\n";
            }

            if (settings.IndexOf("enableConnectionCountChecker=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "enableConnectionCountChecker=true\r\n";
            }

            if (settings.IndexOf("enableUnauthTcpConnectionIdleTimeout=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "enableUnauthTcpConnectionIdleTimeout=true\r\n";
            }

            if (settings.IndexOf("rateLimiterWinSizeInMilliSeconds=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "rateLimiterWinSizeInMilliSeconds=200\r\n";
            }

            // The unauthenticated idle-timeout value goes through its own helper rather than a
            // plain append-if-missing check like its neighbours.
            settings = FixUnAuthTcpConnectionTimeOutValue(settings);

            if (settings.IndexOf("ajaxHttpRateLimiterMaxCount=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "ajaxHttpRateLimiterMaxCount=20\r\n";
            }

            if (settings.IndexOf("blastMessageBeforeAuthRateLimiterMaxCount=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "blastMessageBeforeAuthRateLimiterMaxCount=100\r\n";
            }

            if (settings.IndexOf("blastMessageAfterAuthRateLimiterMaxCount=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "blastMessageAfterAuthRateLimiterMaxCount=80000\r\n";
            }

            if (settings.IndexOf("adminPortBeforeAuthRateLimiterMaxCount=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "adminPortBeforeAuthRateLimiterMaxCount=20000\r\n";
            }

            if (settings.IndexOf("adminPortAfterAuthRateLimiterMaxCount=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "adminPortAfterAuthRateLimiterMaxCount=20000\r\n";
            }

            if (settings.IndexOf("agentPortBeforeAuthRateLimiterMaxCount=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "agentPortBeforeAuthRateLimiterMaxCount=20\r\n";
            }

            if (settings.IndexOf("agentPortAfterAuthRateLimiterMaxCount=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "agentPortAfterAuthRateLimiterMaxCount=1000\r\n";
            }

            if (settings.IndexOf("blastMessageConnCountChecker=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "blastMessageConnCountChecker=20\r\n";
            }

            if (settings.IndexOf("swarmAdminPortConnCountChecker=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "swarmAdminPortConnCountChecker=20000\r\n";
            }

            if (settings.IndexOf("swarmAgentPortConnCountChecker=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "swarmAgentPortConnCountChecker=20000\r\n";
            }

            if (settings.IndexOf("recoveryHttpRateLimiterMaxCount=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "recoveryHttpRateLimiterMaxCount=20\r\n";
            }

            if (settings.IndexOf("userPasswordMinLength=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "userPasswordMinLength=8\r\n";
            }

            if (settings.IndexOf("userPasswordMaxLength=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "userPasswordMaxLength=255\r\n";
            }

            if (settings.IndexOf("clientCredentialsMinLength=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "clientCredentialsMinLength=12\r\n";
            }

            if (settings.IndexOf("clientCredentialsMaxLength=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "clientCredentialsMaxLength=255\r\n";
            }

            if (settings.IndexOf("passwordComplexityRequired=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "passwordComplexityRequired=true\r\n";
            }

            if (settings.IndexOf("passwordDisallowedListChecking=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "passwordDisallowedListChecking=true\r\n";
            }

            if (settings.IndexOf("mfaTotpAlgorithm=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "mfaTotpAlgorithm=0\r\n";
            }

            if (settings.IndexOf("enableAgentAutoUpdate=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "enableAgentAutoUpdate=true\r\n";
            }

            if (settings.IndexOf("agentUpdateIntervalSeconds=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "agentUpdateIntervalSeconds=10\r\n";
            }

            if (settings.IndexOf("dbSetLockTimeoutSeconds=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "dbSetLockTimeoutSeconds=2\r\n";
            }

            if (settings.IndexOf("dbConnectionWaitTimeMinutes=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "dbConnectionWaitTimeMinutes=2\r\n";
            }

            if (settings.IndexOf("dbRetryHoldtimeMilliSeconds=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "dbRetryHoldtimeMilliSeconds=100\r\n";
            }

            if (settings.IndexOf("dbRetryMaxAttempts=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "dbRetryMaxAttempts=5\r\n";
            }

            if (settings.IndexOf("CIRAKeepAliveIntervalSeconds=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "CIRAKeepAliveIntervalSeconds=10\r\n";
            }

            // Last check. Nothing here reorders lines, so the missing keys end up at the bottom in
            // the order of these checks.
            if (settings.IndexOf("enableHwBasedEndpointUnification=", StringComparison.Ordinal) < 0)
            {
                settings = settings + "enableHwBasedEndpointUnification=false\r\n";
            }

            return settings;
        }
    }
}
