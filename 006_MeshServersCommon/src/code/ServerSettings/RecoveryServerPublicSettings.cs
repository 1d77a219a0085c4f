/*
 * Loads and saves the RecoveryServer settings record as JSON through an IServerSettingManager,
 * holding recovery port fields alongside the log, database, IP and message port settings. The
 * async GetServerSettingsAsync and the blocking GetServerSettings both fetch the stored row,
 * deserialize it into a temporary instance and copy the values onto this object through
 * SetSettingProperties. SetServerSettingsAsync copies values from another instance, trimming the
 * log path and trimming and de-duplicating server IPs. It then serializes this object without null
 * properties and stores it with the given timestamp.
 */
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace MeshServersCommon.code.ServerSettings
{
    public class RecoveryServerPublicSettings : IServerSettings
    {
        /// <summary>
        /// Row name used by every load and save and passed to the message port validator.
        /// </summary>
        protected const string ServerName = "RecoveryServer";

        protected IServerSettingManager ServerSettingManager;
        protected ServerSettingTable SerializedServerSettings;

        #region keys and values
        public const string RecoveryPortKey = "RecoveryPort";
        public const string RecoveryPortDefaultValue = "8085";
        public const string RecoveryPortEnabledKey = "RecoveryPortEnabled";
        public const string BlastMessagePortValue = "8095";
        #endregion

        #region properties
        [Required]
        [Range(0, 65535)]
        [JsonProperty(RecoveryPortKey)]
        public int? RecoveryPort { get; set; }

        [Required]
        [JsonProperty(RecoveryPortEnabledKey)]
        public bool? RecoveryPortEnabled { get; set; }

        [Required]
        [ValidPath]
        [ValidString]
        [JsonProperty("logfilepath")]
        public string LogFilePath { get; set; }

        [Required]
        [Range(4, 10000)]
        [JsonProperty("maxdbconnections")]
        public int? MaxDbConnections { get; set; }

        [Required]
        [ValidIpAddress]
        [ValidString]
        [JsonProperty("serverIps")]
        public string[] ServerIps { get; set; }

        [Required]
        [Range(0, 65535)]
        [JsonProperty("messagePort")]
        public int? MessagePort { get; set; }

        // ignore on serialization
        [JsonIgnore]
        public DateTime LastModified { get; set; }
        #endregion

        #region constructor

        public RecoveryServerPublicSettings()
        {
            ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
        }
        public RecoveryServerPublicSettings(IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
        }

        #endregion

        public async Task<IServerSettings> GetServerSettingsAsync()
        {
            SerializedServerSettings = await ServerSettingManager.GetServerSettingsAsync(ServerName);
            // With NullValueHandling.Ignore, JSON nulls are skipped when the temporary instance is
            // filled, so those properties stay null.
            var jsonSettings = new JsonSerializerSettings
                               {Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore};
            var settings =
                JsonConvert.DeserializeObject<RecoveryServerPublicSettings>(SerializedServerSettings.Value, jsonSettings);

            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            SetSettingProperties(settings);

            return this;
        }

        /// <summary>
        /// Blocking counterpart of GetServerSettingsAsync; the flag is handed to the manager, and
        /// parsing and copying are the same.
        /// </summary>
        public RecoveryServerPublicSettings GetServerSettings(bool isLoggingEnabled)
        {
            SerializedServerSettings = ServerSettingManager.GetServerSettings(ServerName, isLoggingEnabled);
            var jsonSettings = new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore };
            var settings = JsonConvert.DeserializeObject<RecoveryServerPublicSettings>(SerializedServerSettings.Value, jsonSettings);

            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            SetSettingProperties(settings);

            return this;
        }

        public async Task<IServerSettings> SetServerSettingsAsync(IServerSettings newServerSettings, DateTime lastModified)
        {
            // Any other IServerSettings implementation throws InvalidCastException here.
            var settings = (RecoveryServerPublicSettings)newServerSettings;
            var validSetting = new ValidSetting();

            LogFilePath = settings.LogFilePath.Trim();
            MaxDbConnections = settings.MaxDbConnections;
            // Trims the caller's array in place, then drops duplicates that differed only by
            // surrounding spaces.
            ServerIps = MultipleUsageSettings.TrimServerIps(settings.ServerIps).Distinct().ToArray();

            // A rejected port leaves this object's previous MessagePort, and that older value is
            // what gets saved.
            if (await validSetting.IsValidMessagePortAsync(settings.MessagePort, ServerName))
            {
                MessagePort = settings.MessagePort;
            }

            RecoveryPort = settings.RecoveryPort;
            RecoveryPortEnabled = settings.RecoveryPortEnabled;

            var jsonSettings = new JsonSerializerSettings
                               {Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore};
            // Null properties are omitted, so a setting never loaded or set is missing from the
            // stored JSON rather than written as null.
            var converted = JsonConvert.SerializeObject(this, jsonSettings);

            await ServerSettingManager.SetServerSettingsAsync(ServerName, converted, lastModified);

            return this;
        }

        /// <summary>
        /// Shared by both load paths; LastModified comes from the row rather than the JSON and is
        /// labelled UTC without shifting its value.
        /// </summary>
        private void SetSettingProperties(RecoveryServerPublicSettings settings)
        {
            RecoveryPort = settings.RecoveryPort;
            RecoveryPortEnabled = settings.RecoveryPortEnabled;
            LogFilePath = settings.LogFilePath;
            MaxDbConnections = settings.MaxDbConnections;
            ServerIps = settings.ServerIps;
            MessagePort = settings.MessagePort;
            LastModified = DateTime.SpecifyKind(SerializedServerSettings.LastModified, DateTimeKind.Utc);
        }
    }

}
