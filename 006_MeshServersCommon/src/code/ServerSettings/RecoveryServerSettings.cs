/*
 * Adds a recovery host name and an optional recovery IP to the inherited settings, checks them
 * with validation attributes, and stores them under the JSON keys RecoveryHost and RecoveryIp.
 * Both load methods run the base load first, expecting it to leave the stored JSON in
 * SerializedServerSettings. They then parse that same JSON as this type and copy only the two
 * recovery fields onto the current object. The static methods build or repair a separate
 * plain-text settings body made of CRLF-terminated key=value lines for install and update flows.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using Newtonsoft.Json;

namespace MeshServersCommon.code.ServerSettings
{
    public class RecoveryServerSettings : RecoveryServerPublicSettings
    {
        /// <summary>
        /// These key names are used both by the JSON attributes below and by the text lines
        /// CreateSettings writes, so renaming one changes both formats.
        /// </summary>
        public const string RecoveryHostKey = "RecoveryHost";
        public const string RecoveryIpKey = "RecoveryIp";


        [Required]
        [ValidHostname]
        [MaxLength(253)]
        [ValidString]
        [JsonProperty(RecoveryHostKey)]
        public string RecoveryHost { get; set; }

        /// <summary>
        /// Optional field with no Required attribute: when null, the key is left out of serialized
        /// JSON, and ValidIpAddress also lets null through.
        /// </summary>
        [ValidIpAddress]
        [ValidString]
        [JsonProperty(RecoveryIpKey, NullValueHandling = NullValueHandling.Ignore)]
        public string RecoveryIp { get; set; }

        /// <summary>
        /// The parameterless form binds to the ServerSettingManager singleton, while the other
        /// constructor takes an injected manager.
        /// </summary>
        public RecoveryServerSettings()
        {
            ServerSettingManager = MeshServersCommon.code.DB.Managers.ServerSettingManager.Instance;
        }

        public RecoveryServerSettings(IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
        }

        /// <summary>
        /// Declared with new, so it hides the base method rather than overriding it. A call through
        /// a base-typed reference runs only the base load and leaves RecoveryHost and RecoveryIp
        /// unchanged.
        /// </summary>
        public new async Task GetServerSettingsAsync()
        {
            await base.GetServerSettingsAsync();
            var jsonSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            // This re-reads the JSON the base load left in SerializedServerSettings. A null
            // result, for example from an empty stored value, raises ServerSettingsParserException
            // before any field is copied.
            var settings = JsonConvert.DeserializeObject<RecoveryServerSettings>(SerializedServerSettings.Value, jsonSettings);
            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            SetSettingProperties(settings);
        }

        /// <summary>
        /// Synchronous twin of GetServerSettingsAsync with the same order of steps;
        /// isLoggingEnabled is only passed on to the base load.
        /// </summary>
        public new void GetServerSettings(bool isLoggingEnabled)
        {
            base.GetServerSettings(isLoggingEnabled);
            var jsonSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            var settings = JsonConvert.DeserializeObject<RecoveryServerSettings>(SerializedServerSettings.Value, jsonSettings);
            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            SetSettingProperties(settings);
        }

        private void SetSettingProperties(RecoveryServerSettings settings)
        {
            RecoveryHost = settings.RecoveryHost;
            RecoveryIp = settings.RecoveryIp;
        }

        public static string CreateSettings(MultipleUsageSettings multipleUsageSettings, string hostName, string ip)
        {
            var sb = new StringBuilder();

            var (recoveryHost, recoveryIp) = GetRecoveryHostAndIpForCleanInstall(multipleUsageSettings, hostName, ip);
            sb.Append(RecoveryHostKey + "=" + recoveryHost + "\r\n");
            // The RecoveryIp line is written only when an IP was found. For example, a fresh
            // single-server install without IP-first mode produces only RecoveryHost=<entered
            // hostname>.
            sb.Append(string.IsNullOrEmpty(recoveryIp) ? string.Empty : RecoveryIpKey + "=" + recoveryIp + "\r\n");
            // The ports and the connection count are the same fixed values in every body this
            // method builds.
            sb.Append("RecoveryPort=8085\r\n");
            sb.Append("RecoveryPortEnabled=true\r\n");
            MultipleUsageSettings.InsertLogFileSettings(sb, multipleUsageSettings.LogFileFullName);
            MultipleUsageSettings.InsertServerIpListSetting(sb, multipleUsageSettings.EmaServerIp, multipleUsageSettings.IsRecoveryDeployed, multipleUsageSettings.IsThisDistributedInstall);
            sb.Append("messagePort=8095\r\n");
            sb.Append("maxdbconnections=4\r\n");

            return sb.ToString();
        }

        public static string FixSettings(string originalSettings, MultipleUsageSettings multipleUsageSettings)
        {
            // Only line endings and the server IP list are rewritten. This call passes
            // IsThisDistributedSubsequentMachines where CreateSettings passes
            // IsThisDistributedInstall.
            var fixedSettings = MultipleUsageSettings.FixLineReturns(originalSettings);
            var fixServerListIp = MultipleUsageSettings.FixServerIpList(fixedSettings, multipleUsageSettings.EmaServerIp, multipleUsageSettings.IsRecoveryDeployed, multipleUsageSettings.IsThisDistributedSubsequentMachines);
            return fixServerListIp;
        }

        /// <summary>
        /// Chooses host and IP by install mode. Any mode other than the two handled cases,
        /// DefaultMode included, returns two empty strings, so CreateSettings then writes an empty
        /// RecoveryHost value and no RecoveryIp line.
        /// </summary>
        private static (string recoveryHost, string recoveryIp) GetRecoveryHostAndIpForCleanInstall(MultipleUsageSettings multipleUsageSettings, string hostName, string ip)
        {
            var recoveryHost = string.Empty;
            var recoveryIp = string.Empty;
            switch (multipleUsageSettings.SingleOrDistributedInstallModeInUpdateFlow)
            {
                case SharedServerSettings.EnumInstallMode.SingleServerInstall:
                    if (multipleUsageSettings.IsUpdateInstall)
                    {
                        //On update we won't know what the user input on deploy, so we use the TO hostname.
                        recoveryHost = hostName;
                        recoveryIp = ip;
                    }
                    else
                    {
                        // A fresh single-server install uses the entered hostname and adds the
                        // address only in IP-first hostname mode; otherwise the IP stays empty.
                        recoveryHost = multipleUsageSettings.Hostname;
                        if (multipleUsageSettings.IsHostnameModeIpFirst)
                        {
                            recoveryIp =  multipleUsageSettings?.Address?.ToString();
                        }
                    }
                    break;
                case SharedServerSettings.EnumInstallMode.DistributedServerInstall:
                    // Distributed installs point recovery at the load-balancer name and address. A
                    // null address gives a null IP, which CreateSettings omits.
                    recoveryHost = multipleUsageSettings.RecoveryServerLbHostname;
                    recoveryIp = multipleUsageSettings.RecoveryServerLbIpAddress?.ToString();
                    break;
            }

            return (recoveryHost, recoveryIp);
        }
    }
}
