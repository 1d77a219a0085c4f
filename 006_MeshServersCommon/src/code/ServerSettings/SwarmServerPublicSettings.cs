/*
 * Holds the server's ports, log path, endpoint and IP lists, connection timings, database retry
 * limits and agent and keep-alive options, all read from and written to one stored JSON record
 * through an IServerSettingManager. GetServerSettingsAsync parses the record into a temporary
 * instance, then copies each mapped property and the record's timestamp onto this instance.
 * SetServerSettingsAsync copies an incoming instance's values, trimming the path, endpoint list
 * and IPs and accepting the message port only if it passes a check, then serializes this instance
 * back. Nulls are skipped when reading and omitted when writing. GetSwarmServer resolves one
 * endpoint from the list this instance holds.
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
   public class SwarmServerPublicSettings : IServerSettings
   {
      #region Server Name
      protected const string ServerName = "SwarmServer";
      #endregion

      protected IServerSettingManager ServerSettingManager;
      protected ServerSettingTable SerializedServerSettings;

      #region Server Port
      /// <summary>
      /// Only a value constant exists here; no property in this class maps a server port key.
      /// </summary>
      public const string PortValue = "8080";
      #endregion

      #region Admin Port
      public const string AdminPortKey = "adminport";
      public const string AdminPortValue = "8089";

      public const string AdminPortLocalKey = "adminportlocal";

      /// <summary>
      /// 0 to 65535 covers the whole TCP port range, and the paired value 8089 lies inside it.
      /// </summary>
      [Required]
      [Range(0, 65535)]
      [JsonProperty(AdminPortKey)]
      public int? AdminPort { get; set; }

      /// <summary>
      /// Limited to 0 or 1, so this integer acts as a two-state switch.
      /// </summary>
      [Required]
      [Range(0, 1)]
      [JsonProperty(AdminPortLocalKey)]
      public int? AdminPortLocal { get; set; }
      #endregion

      #region Log File Path
      /// <summary>
      /// SetServerSettingsAsync calls Trim on the incoming path, so a null path throws a
      /// NullReferenceException there rather than being stored.
      /// </summary>
      [Required]
      [ValidPath]
      [ValidString]
      [JsonProperty("logfilepath")]
      public string LogFilePath { get; set; }
      #endregion

      #region CIRA Power Polling
      public const string CiraPowerPollingEnableKey = "enableCIRAPowerPolling";

      /// <summary>
      /// Nullable, unlike the bool switches in SecuritySettings, so Required can flag a missing
      /// key.
      /// </summary>
      [Required]
      [JsonProperty(CiraPowerPollingEnableKey)]
      public bool? IsCiraPowerPollingEnabled { get; set; }
      #endregion

      #region Maximum Database Connections
      [Required]
      [Range(4, 10000)]
      [JsonProperty("maxdbconnections")]
      public int? MaxDbConnections { get; set; }
      #endregion

      #region SwarmServer
      /// <summary>
      /// After a load this list is never null, because GetServerSettingsAsync replaces a null with
      /// an empty list.
      /// </summary>
      [Required]
      [ValidIpEndPoint]
      [JsonProperty("swarmserver")]
      public List<LoadBalanceSetting> SwarmServer { get; set; }
      #endregion

      #region Server IPs
      /// <summary>
      /// Not defaulted on load, so this stays null if the key is absent or null in the stored JSON.
      /// </summary>
      [Required]
      [ValidIpAddress]
      [ValidString]
      [JsonProperty("serverIps")]
      public string[] ServerIps { get; set; }
      #endregion

      #region Blast Message Tcp Connection Retry
      public const string BlastMessageTcpConnectionRetryKey = "tcpConnRetrySeconds";
      public const string BlastMessageTcpConnectionRetryValue = "20";

      /// <summary>
      /// The JsonProperty literal repeats BlastMessageTcpConnectionRetryKey, so both must change
      /// together. 86400 seconds is one day.
      /// </summary>
      [Required]
      [Range(5, 86400)]
      [JsonProperty("tcpConnRetrySeconds")]
      public int? TcpConnRetrySeconds { get; set; }
      #endregion

      #region Blast Message Tcp Connection Idle
      public const string BlastMessageTcpConnectionIdleKey = "tcpConnIdleSeconds";
      public const string BlastMessageTcpConnectionIdleValue = "30";

      /// <summary>
      /// This literal likewise repeats BlastMessageTcpConnectionIdleKey. 7200 seconds is two hours.
      /// </summary>
      [Required]
      [Range(5, 7200)]
      [JsonProperty("tcpConnIdleSeconds")]
      public int? TcpConnIdleSeconds { get; set; }
      #endregion

      #region Message Port
      public const string BlastMessagePortValue = "8093";

      [Required]
      [Range(0, 65535)]
      [JsonProperty("messagePort")]
      public int? MessagePort { get; set; }
      #endregion

      #region Agent Update
      public const string AgentUpdateIntervalSecondsKey = "agentUpdateIntervalSeconds";
      public const string AgentUpdateIntervalSecondsValue = "10";

      public const string EnableAgentAutoUpdateKey = "enableAgentAutoUpdate";
      public const string EnableAgentAutoUpdateValue = "true";

      /// <summary>
      /// The paired value 10 sits on the lower bound of the 10 to 120 range.
      /// </summary>
      [Required]
      [Range(10, 120)]
      [JsonProperty("agentUpdateIntervalSeconds")]
      public int? AgentUpdateIntervalSeconds { get; set; }

      [Required]
      [JsonProperty("enableAgentAutoUpdate")]
      public bool? EnableAgentAutoUpdate { get; set; }
      #endregion

      #region Database
      public const string SetLockTimeoutDbInSecondsKey = "dbSetLockTimeoutSeconds";
      public const string SetLockTimeoutDbInSecondsValue = "2";
      [Required]
      [Range(1, 60)]
      [JsonProperty(SetLockTimeoutDbInSecondsKey)]
      public int? DbSetLockTimeoutInSeconds { get; set; }

      public const string ConnectionWaitTimeDbInMinutesKey = "dbConnectionWaitTimeMinutes";
      public const string ConnectionTimeoutDbInMinutesValue = "2";
      [Required]
      [Range(1, 10)]
      [JsonProperty(ConnectionWaitTimeDbInMinutesKey)]
      public int? DbConnectionWaitTimeInMinutes { get; set; }

      public const string RetryHoldTimeDbInMillisecondsKey = "dbRetryHoldtimeMilliSeconds";
      public const string RetryHoldTimeDbInMillisecondsValue = "100";
      [Required]
      [Range(100, 60000)]
      [JsonProperty(RetryHoldTimeDbInMillisecondsKey)]
      public int? DbRetryHoldTimeInMilliseconds { get; set; }

      public const string RetryMaxAttemptsDbKey = "dbRetryMaxAttempts";
      public const string RetryMaxAttemptsDbValue = "5";
      [Required]
      [Range(3, 100)]
      [JsonProperty(RetryMaxAttemptsDbKey)]
      public int? DbRetryMaxAttempts { get; set; }
      #endregion

      #region CIRA Application Keep-Alive
      public const string CiraKeepAliveIntervalSecondsKey = "CIRAKeepAliveIntervalSeconds";
      public const string CiraKeepAliveIntervalSecondsValue = "10";

      [Required]
      [Range(10, 3600)]
      [JsonProperty(CiraKeepAliveIntervalSecondsKey)]
      public int? CiraKeepAliveIntervalSeconds { get; set; }
      #endregion

      #region HW Based Endpoint Unification
      public const string EnableHwBasedEndpointUnificationKey = "enableHwBasedEndpointUnification";
      public const string EnableHwBasedEndpointUnificationValue = "false";

      [Required]
      [JsonProperty(EnableHwBasedEndpointUnificationKey)]
      public bool? EnableHwBasedEndpointUnification { get; set; }
      #endregion

      #region Last Modified
      [JsonIgnore]
      public DateTime LastModified { get; set; }
      #endregion

      #region Constructor
      public SwarmServerPublicSettings()
      {
         ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
      }

      public SwarmServerPublicSettings(IServerSettingManager serverSettingManager)
      {
         ServerSettingManager = serverSettingManager;
      }
      #endregion

      public async Task<IServerSettings> GetServerSettingsAsync()
      {
         SerializedServerSettings = await ServerSettingManager.GetServerSettingsAsync(ServerName);

         var settings = new JsonSerializerSettings
         {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
         };
         // With NullValueHandling.Ignore, a JSON null is not applied, so the property stays null
         // on the fresh object, just as it would if the key were absent.
         var serverSettingsJson = JsonConvert.DeserializeObject<SwarmServerPublicSettings>(SerializedServerSettings.Value, settings);

         if (null == serverSettingsJson)
         {
            throw new ServerSettingsParserException("Unable to get server settings");
         }

         AdminPort = serverSettingsJson.AdminPort;
         AdminPortLocal = serverSettingsJson.AdminPortLocal;
         LogFilePath = serverSettingsJson.LogFilePath;
         IsCiraPowerPollingEnabled = serverSettingsJson.IsCiraPowerPollingEnabled;
         MaxDbConnections = serverSettingsJson.MaxDbConnections;

         // Substituting an empty list here means GetSwarmServer never receives null after a
         // successful load.
         SwarmServer = serverSettingsJson.SwarmServer ?? new List<LoadBalanceSetting>();
         ServerIps = serverSettingsJson.ServerIps;

         MessagePort = serverSettingsJson.MessagePort;
         TcpConnRetrySeconds = serverSettingsJson.TcpConnRetrySeconds;
         TcpConnIdleSeconds = serverSettingsJson.TcpConnIdleSeconds;
         AgentUpdateIntervalSeconds = serverSettingsJson.AgentUpdateIntervalSeconds;
         EnableAgentAutoUpdate = serverSettingsJson.EnableAgentAutoUpdate;

         DbSetLockTimeoutInSeconds = serverSettingsJson.DbSetLockTimeoutInSeconds;
         DbConnectionWaitTimeInMinutes = serverSettingsJson.DbConnectionWaitTimeInMinutes;
         DbRetryHoldTimeInMilliseconds = serverSettingsJson.DbRetryHoldTimeInMilliseconds;
         DbRetryMaxAttempts = serverSettingsJson.DbRetryMaxAttempts;

         CiraKeepAliveIntervalSeconds = serverSettingsJson.CiraKeepAliveIntervalSeconds;

         EnableHwBasedEndpointUnification = serverSettingsJson.EnableHwBasedEndpointUnification;

         // SpecifyKind only labels the stored timestamp as UTC and does not shift it, so 10:00
         // stays 10:00.
         LastModified = DateTime.SpecifyKind(SerializedServerSettings.LastModified, DateTimeKind.Utc);

         return this;
      }

      public async Task<IServerSettings> SetServerSettingsAsync(IServerSettings newServerSettings, DateTime lastModified)
      {
         var settings = (SwarmServerPublicSettings)newServerSettings;

         var validSetting = new ValidSetting();

         AdminPort = settings.AdminPort;
         AdminPortLocal = settings.AdminPortLocal;
         LogFilePath = settings.LogFilePath.Trim();
         MaxDbConnections = settings.MaxDbConnections;
         IsCiraPowerPollingEnabled = settings.IsCiraPowerPollingEnabled;

         SwarmServer = MultipleUsageSettings.TrimSwarmServer(settings.SwarmServer);
         // Duplicates are removed after trimming; for example, a list a, a, b is stored as a, b.
         ServerIps = MultipleUsageSettings.TrimServerIps(settings.ServerIps).Distinct().ToArray();

         // An invalid port is dropped without an error. MessagePort keeps its current value, which
         // is the stored one after a load or null on a fresh instance.
         if (await validSetting.IsValidMessagePortAsync(settings.MessagePort, ServerName))
         {
            MessagePort = settings.MessagePort;
         }
         TcpConnRetrySeconds = settings.TcpConnRetrySeconds;
         TcpConnIdleSeconds = settings.TcpConnIdleSeconds;
         EnableAgentAutoUpdate = settings.EnableAgentAutoUpdate;
         AgentUpdateIntervalSeconds = settings.AgentUpdateIntervalSeconds;

         DbSetLockTimeoutInSeconds = settings.DbSetLockTimeoutInSeconds;
         DbConnectionWaitTimeInMinutes = settings.DbConnectionWaitTimeInMinutes;
         DbRetryHoldTimeInMilliseconds = settings.DbRetryHoldTimeInMilliseconds;
         DbRetryMaxAttempts = settings.DbRetryMaxAttempts;

         CiraKeepAliveIntervalSeconds = settings.CiraKeepAliveIntervalSeconds;

         EnableHwBasedEndpointUnification = settings.EnableHwBasedEndpointUnification;

         var jSettings = new JsonSerializerSettings
         {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
         };
         // Properties that are still null are left out of the saved JSON; for example, a rejected
         // port on a fresh instance leaves no messagePort key. LastModified is never written.
         var json = JsonConvert.SerializeObject(this, jSettings);
         await ServerSettingManager.SetServerSettingsAsync(ServerName, json, lastModified);
         return this;
      }

      /// <summary>
      /// Passes the list from the last load or set to MultipleUsageSettings. On an instance with
      /// neither, that list is still null.
      /// </summary>
      public IPEndPoint GetSwarmServer(int serverId)
      {
         return MultipleUsageSettings.GetSwarmServer(serverId, SwarmServer);
      }
   }
}
