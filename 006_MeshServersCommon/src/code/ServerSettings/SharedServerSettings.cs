/*
 * Holds a routing key and the single-or-distributed install mode as indented JSON in one secure
 * setting row, found by the name SharedServerSettings and type 1. Loading fetches that row through
 * the injected or singleton IServerSettingManager into SerializedServerSettings, then parses it
 * and copies the values onto this object. CreateSettings and FixSettings work in the other
 * direction and serialize the current object. FixSettings first loads an existing JSON body into
 * the object and applies optional overrides.
 */
using System;
using System.Threading.Tasks;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using Newtonsoft.Json;

namespace MeshServersCommon.code.ServerSettings
{
    public class SharedServerSettings
    {
        protected const string ServerName = "SharedServerSettings";
        protected const int Type = 1;
        /// <summary>
        /// Protected fields, constants, the private serializer settings and the JsonIgnore
        /// timestamp are not serialized. CreateSettings therefore emits only routingKey and
        /// singleOrDistributedInstallMode, the enum as its number.
        /// </summary>
        protected IServerSettingManager ServerSettingManager;
        protected ServerSettingTable SerializedServerSettings;

        public const string RoutingKeyKey = "routingKey";
        [ValidString]
        [JsonProperty(RoutingKeyKey)]
        public string RoutingKey { get; set; }


        public const string SingleOrDistributedInstallModeKey = "singleOrDistributedInstallMode";
        [JsonProperty(SingleOrDistributedInstallModeKey)]
        public EnumInstallMode SingleOrDistributedInstallMode;

        [JsonIgnore]
        public DateTime LastModified { get; set; }

        private readonly JsonSerializerSettings _serializerSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };

        public SharedServerSettings()
        {
            ServerSettingManager = MeshServersCommon.code.DB.Managers.ServerSettingManager.Instance;
        }

        public SharedServerSettings(IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
        }

        public async Task GetServerSettingsAsync()
        {
            SerializedServerSettings = await ServerSettingManager.GetSecureSettingAsync(ServerName, Type).ConfigureAwait(false);
            GetServerSettingHelper();
        }

        public void GetServerSettings()
        {
            SerializedServerSettings = ServerSettingManager.GetSecureSetting(ServerName, Type);
            GetServerSettingHelper();
        }
        /// <summary>
        /// Requires SerializedServerSettings to have been set by one of the two load methods first.
        /// </summary>
        private void GetServerSettingHelper()
        {
            var jsonSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            var settings = JsonConvert.DeserializeObject<SharedServerSettings>(SerializedServerSettings.Value, jsonSettings);
            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            RoutingKey = settings.RoutingKey;
            SingleOrDistributedInstallMode = settings.SingleOrDistributedInstallMode;
            // SpecifyKind relabels the stored timestamp as UTC without shifting its value.
            LastModified = DateTime.SpecifyKind(SerializedServerSettings.LastModified, DateTimeKind.Utc);
        }

        public string CreateSettings()
        {
            return JsonConvert.SerializeObject(this, _serializerSettings);
        }

        public string FixSettings(string originalSettings, EnumInstallMode newInstallMode, string newRoutingKey)
        {
            // Input that parses to null, such as an empty string, makes the method return an empty
            // string, whereas malformed JSON throws from the deserializer.
            var originalSettingsConverted = JsonConvert.DeserializeObject<SharedServerSettings>(originalSettings, _serializerSettings);
            if (originalSettingsConverted == null)
            {
                return string.Empty;
            }

            // This instance is overwritten with the stored values before the overrides are
            // applied. For example, stored routingKey "A1" with mode 1, fixed with DefaultMode and
            // null, gives back A1 and 1; fixed with DistributedServerInstall and "B2", it gives B2
            // and 2.
            RoutingKey = originalSettingsConverted.RoutingKey;
            SingleOrDistributedInstallMode = originalSettingsConverted.SingleOrDistributedInstallMode;
            FixRoutingKey(newRoutingKey);
            FixSingleOrDistributedInstallMode(newInstallMode);

            return JsonConvert.SerializeObject(this, _serializerSettings);
        }

        /// <summary>
        /// A null or empty argument keeps the stored key.
        /// </summary>
        private void FixRoutingKey(string routingKey)
        {
            if (!string.IsNullOrEmpty(routingKey))
            {
                RoutingKey = routingKey;
            }
        }

        private void FixSingleOrDistributedInstallMode(EnumInstallMode installMode)
        {
            // DefaultMode means no change. It is also 0, the value a missing JSON key deserializes
            // to.
            if (installMode == EnumInstallMode.DefaultMode)
            {
                return;
            }

            SingleOrDistributedInstallMode = installMode;
        }

        public enum EnumInstallMode
        {
            DefaultMode = 0,
            SingleServerInstall = 1,
            DistributedServerInstall = 2,
        }
    }
}
