/*
 * Loads and saves the AjaxServer settings record as JSON through an IServerSettingManager, and
 * exposes each setting as a nullable property with validation attributes. GetServerSettingsAsync
 * fetches the stored row and deserializes it into a temporary instance. It then copies every value
 * onto this object and keeps the raw row in SerializedServerSettings, so a derived class can parse
 * the same JSON again. SetServerSettingsAsync copies values from another instance, trimming
 * strings and removing duplicate IPs, then serializes this object and writes it back with the
 * caller's timestamp. The key and value constants supply lines for the key=value text that
 * AjaxServerSettings.CreateSettings builds.
 */
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace MeshServersCommon.code.ServerSettings
{
    public class AjaxServerPublicSettings : IServerSettings
    {
        /// <summary>
        /// Name of the settings row that both Get and Set use; AjaxServerSettings inherits it, so
        /// its extra fields live in the same row.
        /// </summary>
        protected const string ServerName = "AjaxServer";

        protected IServerSettingManager ServerSettingManager;
        /// <summary>
        /// Raw row from the last GetServerSettingsAsync call; AjaxServerSettings re-reads its Value
        /// for the derived properties, so the base load must run before that.
        /// </summary>
        protected ServerSettingTable SerializedServerSettings;

        #region keys and values
        public const string HttpHeaderKey = "httpheader_Access-Control-Allow-Headers";
        public const string HttpHeaderValue = "Content-Type";
        public const string UserAccessFailedMaxCountKey = "userAccessFailedMaxCount";
        public const string UserAccessFailedMaxCountValue = "10";
        public const string CookieIdleTimeoutKey = "ajaxCookieIdleTimeout";
        public const string CookieIdleTimeoutValue = "60";
        public const string CookieRefreshRangeKey = "ajaxCookieAutoRefreshRange";
        public const string CookieRefreshRangeValue = "15";
        public const string ExpireSessionsKey = "expiresessions";
        /// <summary>
        /// Default message port; AjaxServerSettings.FixSettings appends messagePort with this value
        /// when the key is absent from existing text.
        /// </summary>
        public const string BlastMessagePortValue = "8092";
        #endregion

        #region properties

        [Required]
        [Range(1, 60)]
        [JsonProperty("ajaxCookieAutoRefreshRange")]
        public int? AjaxCookieAutoRefreshRange { get; set; }

        [Required]
        [Range(1, 720)]
        [JsonProperty("ajaxCookieIdleTimeout")]
        public int? AjaxCookieIdleTimeout { get; set; }

        [Required]
        [ValidString]
        [StringLength(1024)]
        [JsonProperty(HttpHeaderKey)]
        public string HttpHeaderAccessControlAllowHeaders { get; set; }

        [Required]
        [ValidPath]
        [ValidString]
        [JsonProperty("logfilepath")]
        public string LogFilePath { get; set; }

        [Required]
        [Range(4, 10000)]
        [JsonProperty("maxdbconnections")]
        public int? MaxDbConnections { get; set; }

        /// <summary>
        /// Each entry pairs a ServerID with an "ip:port" EndPoint string, which GetSwarmServer
        /// parses.
        /// </summary>
        [Required]
        [ValidIpEndPoint]
        [JsonProperty("swarmserver")]
        public List<LoadBalanceSetting> SwarmServer { get; set; }
        
        [Required]
        [Range(1, 50)]
        [JsonProperty("userAccessFailedMaxCount")]
        public int? UserAccessFailedMaxCount { get; set; }
        
        [Required]
        [JsonProperty("expiresessions")]
        public bool? ExpireSessions { get; set; }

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

        #region constructors

        public AjaxServerPublicSettings()
        {
            // Json.NET also goes through this public parameterless constructor when it builds the
            // temporary instance during deserialization.
            ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
        }

        public AjaxServerPublicSettings(IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
        }

        #endregion

        public async Task<IServerSettings> GetServerSettingsAsync()
        {
            SerializedServerSettings = await ServerSettingManager.GetServerSettingsAsync(ServerName);
            var jsonSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            // A key absent from the JSON stays null on the temporary instance and is then copied
            // over, so a missing key clears that property here.
            var settings = JsonConvert.DeserializeObject<AjaxServerPublicSettings>(SerializedServerSettings.Value, jsonSettings);

            // Stored text that deserializes to no object, such as the JSON literal null, is
            // reported as a parser exception instead of copying nulls.
            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            // A missing swarmserver list becomes an empty list, so GetSwarmServer returns null
            // rather than failing on a null list.
            var swarmServer = settings.SwarmServer ?? new List<LoadBalanceSetting>();

            // AjaxServerSettings
            AjaxCookieAutoRefreshRange = settings.AjaxCookieAutoRefreshRange;
            AjaxCookieIdleTimeout = settings.AjaxCookieIdleTimeout;
            HttpHeaderAccessControlAllowHeaders = settings.HttpHeaderAccessControlAllowHeaders;
            LogFilePath = settings.LogFilePath;
            MaxDbConnections = settings.MaxDbConnections;
            SwarmServer = swarmServer;
            UserAccessFailedMaxCount = settings.UserAccessFailedMaxCount;
            ExpireSessions = settings.ExpireSessions;
            ServerIps = settings.ServerIps;
            MessagePort = settings.MessagePort;
            // The stored time is relabelled as UTC without shifting its value.
            LastModified = DateTime.SpecifyKind(SerializedServerSettings.LastModified, DateTimeKind.Utc);

            return this;
        }

        public async Task<IServerSettings> SetServerSettingsAsync(IServerSettings newServerSettings, DateTime lastModified)
        {
            // Direct cast: passing any other IServerSettings implementation throws
            // InvalidCastException.
            var settings = (AjaxServerPublicSettings)newServerSettings;
            var validSetting = new ValidSetting();

            /* AjaxServerSettings */
            AjaxCookieAutoRefreshRange = settings.AjaxCookieAutoRefreshRange;
            AjaxCookieIdleTimeout = settings.AjaxCookieIdleTimeout;
            HttpHeaderAccessControlAllowHeaders = settings.HttpHeaderAccessControlAllowHeaders.Trim();
            LogFilePath = settings.LogFilePath.Trim();
            MaxDbConnections = settings.MaxDbConnections;
            SwarmServer = MultipleUsageSettings.TrimSwarmServer(settings.SwarmServer);
            UserAccessFailedMaxCount = settings.UserAccessFailedMaxCount;
            ExpireSessions = settings.ExpireSessions;
            ServerIps = MultipleUsageSettings.TrimServerIps(settings.ServerIps).Distinct().ToArray();

            // A port the validator rejects is skipped, leaving this object's previous MessagePort,
            // which is then the value saved.
            if (await validSetting.IsValidMessagePortAsync(settings.MessagePort, ServerName))
            {
                MessagePort = settings.MessagePort;
            }

            var jsonSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            // Json.NET serializes the runtime type, so when this is an AjaxServerSettings its
            // extra JSON fields are written too; LastModified is left out.
            var converted = JsonConvert.SerializeObject(this, jsonSettings);

            await ServerSettingManager.SetServerSettingsAsync(ServerName, converted, lastModified);

            return this;
        }
        /// <summary>
        /// Returns null when no entry has the ID, or when its EndPoint does not split into exactly
        /// two parts on ':'.
        /// </summary>
        public IPEndPoint GetSwarmServer(int serverId)
        {
            return MultipleUsageSettings.GetSwarmServer(serverId, SwarmServer);
        }
    }
}
