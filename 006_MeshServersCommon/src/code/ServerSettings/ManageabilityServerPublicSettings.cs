/*
 * Holds the Manageability server's shared settings, which are stored as one JSON document under a
 * single server-name key, and maps that document to and from typed properties that carry
 * validation attributes. GetServerSettingsAsync and GetServerSettings fetch the stored row and
 * deserialize its text into a temporary instance. SetSettingProperties then copies those values
 * onto this instance and takes LastModified from the row as UTC. SetServerSettingsAsync copies a
 * caller's instance onto this one, trimming text and checking the message port, then serializes
 * this instance and passes the text and the caller's lastModified to the setting manager.
 */
using MeshServersCommon.code.ServerSettings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;

namespace MeshServersCommon.code.ServerSettings {
  /// <summary>
  /// Implementation of IServerSettings for getting/setting Generic Settings data for the Manageability server
  /// </summary>
  public class ManageabilityServerPublicSettings : IServerSettings {
    /// <summary>
    /// Each Key constant pairs with a Value constant holding a default as a string. The Key strings
    /// match the JsonProperty names used below, e.g. "AuditLogRetentionPeriodInDays" with default
    /// "30".
    /// </summary>
    public const string AuditLogRetentionPeriodKey = "AuditLogRetentionPeriodInDays";
    public const string AuditLogRetentionPeriodValue = "30";
    public const string AuditLogCleanUpIntervalKey = "AuditLogCleanupIntervalInHours";
    public const string AuditLogCleanUpIntervalValue = "4";
    public const string EnableProvisioningTlsCertCrlCheckKey = "enableProvisioningTLSCertCRLCheck";
    public const string EnableProvisioningTlsCertCrlCheckValue = "true";
    public const string Is8021XCertificateRenewalEnabledKey = "Is8021XCertificateRenewalEnabled";
    public const string Is8021XCertificateRenewalEnabledValue = "true";
    public const string Ieee8021XCertificateRenewalWindowDaysKey = "Ieee8021XCertificateRenewalWindowDays";
    public const string Ieee8021XCertificateRenewalWindowDaysValue = "30";

    public const string CiraServerIpKey = "ciraserver_ip";
    public const string CiraServerHostKey = "ciraserver_host";
    public const string CiraServerNullIpValue = "0.0.0.0";
    public const string CiraServerPortKey = "ciraserver_port";
    public const string CiraServerPortValue = "8080";

    public const string UsbrImageRootDirKey = "usbrImagesRootDirectory";
    public const string UsbrImageStorageCapPerTenantKey = "maxUsbrImageStorageCapacityPerTenantInGigabytes";
    public const string UsbrImageStorageCapPerTenantValue = "20";
    public const string UsbrImageStorageCapPerEmaKey = "maxUsbrImageStorageCapacityPerEmaInstanceInGigabytes";
    public const string UsbrImageStorageCapPerEmaValue = "50";
    public const string UsbrSlotPerTenantKey = "maxUsbrSlotCountPerTenant";
    public const string UsbrSlotPerTenantValue = "5";
    public const string UsbrIdleTimeoutKey = "maxUsbrIdleTimeInMinutes";
    public const string UsbrIdleTimeoutValue = "120";
    public const string UsbrRedirectionLoopIntervalKey = "usbrRedirectionManagerLoopIntervalInSeconds";
    public const string UsbrRedirectionLoopIntervalValue = "3";
    public const string UsbrFileRetentionKey = "fileUploadRetentionPeriodInDays";
    public const string UsbrFileRetentionValue = "1";
    public const string UsbrFileCleanUpIntervalKey = "fileUploadCleanupIntervalInHours";
    public const string UsbrFileCleanUpIntervalValue = "24";
    public const string UsbrRedirectionThrottlingKey = "usbrRedirectionThrottlingRateInMilliseconds";
    public const string UsbrRedirectionThrottlingValue = "0";

    public const string BlastMessagePortValue = "8094";

    /// <summary>
    /// The key under which the settings row is read and written; it is also passed to the
    /// message-port check.
    /// </summary>
    protected const string ServerName = "ManageabilityServer";
    protected IServerSettingManager ServerSettingManager;
    /// <summary>
    /// The row from the most recent fetch. SetSettingProperties reads its LastModified, so it must
    /// be assigned before that call, as both getters do.
    /// </summary>
    protected ServerSettingTable SerializedServerSettings;
    /// <summary>
    /// The only string setting without [Required], and the only one left out of the JSON when null;
    /// SetServerSettingsAsync trims it only when it is non-null.
    /// </summary>
    [ValidIpAddress]
    [ValidString]
    [JsonProperty("ciraserver_ip", NullValueHandling = NullValueHandling.Ignore)]
    public string CiraServerIp { get; set; }

    [Required]
    [ValidHostname]
    [MaxLength(253)]
    [ValidString]
    [JsonProperty("ciraserver_host")]
    public string CiraServerHost { get; set; }

    /// <summary>
    /// Nullable so that a value missing from the JSON stays null and fails [Required] rather than
    /// becoming 0; the range allows 0 through 65535.
    /// </summary>
    [Required]
    [Range(0, ushort.MaxValue)]
    [JsonProperty("ciraserver_port")]
    public int? CiraServerPort { get; set; }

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
    /// On read a missing list becomes an empty list; GetSwarmServer looks entries up from here.
    /// </summary>
    [Required]
    [ValidIpEndPoint]
    [JsonProperty("swarmserver")]
    public List<LoadBalanceSetting> SwarmServer { get; set; }

    /// <summary>
    /// On write the trimmed addresses pass through Distinct, so entries that are equal after
    /// trimming are stored once.
    /// </summary>
    [Required]
    [ValidIpAddress]
    [ValidString]
    [JsonProperty("serverIps")]
    public string[] ServerIps { get; set; }

    [Required]
    [Range(0, ushort.MaxValue)]
    [JsonProperty("messagePort")]
    public int? MessagePort { get; set; }

    [Required]
    [ValidPath]
    [ValidString]
    [JsonProperty("usbrImagesRootDirectory")]
    public string UsbrImagesRootDirectory { get; set; }

    [Required]
    [Range(0, 50)]
    [JsonProperty("maxUsbrImageStorageCapacityPerTenantInGigabytes")]
    public int? MaxUsbrImageStorageCapacityPerTenantInGigabytes { get; set; }

    [Required]
    [Range(0, 500)]
    [JsonProperty("maxUsbrImageStorageCapacityPerEmaInstanceInGigabytes")]
    public int? MaxUsbrImageStorageCapacityPerEmaInstanceInGigabytes { get; set; }

    [Required]
    [Range(0, 20)]
    [JsonProperty("maxUsbrSlotCountPerTenant")]
    public int? MaxUsbrSlotCountPerTenant { get; set; }

    [Required]
    [Range(1, 3600)]
    [JsonProperty("maxUsbrIdleTimeInMinutes")]
    public int? MaxUsbrIdleTimeInMinutes { get; set; }

    [Required]
    [Range(1, 120)]
    [JsonProperty("usbrRedirectionManagerLoopIntervalInSeconds")]
    public int? UsbrRedirectionManagerLoopIntervalInSeconds { get; set; }

    [Required]
    [Range(0, 1000)]
    [JsonProperty("usbrRedirectionThrottlingRateInMilliseconds")]
    public int? UsbrRedirectionThrottlingRateInMilliseconds { get; set; }

    [Required]
    [Range(1, 365)]
    [JsonProperty("fileUploadRetentionPeriodInDays")]
    public int? FileUploadRetentionPeriodInDays { get; set; }

    [Required]
    [Range(4, 24)]
    [JsonProperty("fileUploadCleanupIntervalInHours")]
    public int? FileUploadCleanupIntervalInHours { get; set; }

    [Required]
    [Range(1, 365)]
    [JsonProperty("AuditLogRetentionPeriodInDays")]
    public int? AuditLogRetentionPeriodInDays { get; set; }

    [Required]
    [Range(1, 24)]
    [JsonProperty("AuditLogCleanupIntervalInHours")]
    public int? AuditLogCleanupIntervalInHours { get; set; }

    /// <summary>
    /// A non-nullable bool always has a value, so [Required] never rejects it, and a value absent
    /// from the JSON deserializes as false.
    /// </summary>
    [Required]
    [JsonProperty("enableProvisioningTLSCertCRLCheck")]
    public bool EnableProvisioningTlsCertCrlCheck {
      get; set;
    }

    [Required]
    [JsonProperty("Is8021XCertificateRenewalEnabled")]
    public bool Is8021XCertificateRenewalEnabled { get; set; }

    [Required]
    [Range(1, 90)]
    [JsonProperty("Ieee8021XCertificateRenewalWindowDays")]
    public int? Ieee8021XCertificateRenewalWindowDays { get; set; }

    /// <summary>
    /// Kept out of the JSON; it is filled only from the database row's timestamp in
    /// SetSettingProperties.
    /// </summary>
    [JsonIgnore]
    public DateTime LastModified { get; set; }
    /// <summary>
    /// Uses the shared manager instance. Json.NET also calls this constructor when it builds the
    /// temporary instances during reads.
    /// </summary>
    public ManageabilityServerPublicSettings() {
      ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
    }

    /// <summary>
    /// Lets the caller supply the manager used for every read and write on this instance.
    /// </summary>
    public ManageabilityServerPublicSettings(IServerSettingManager serverSettingManager) {
      ServerSettingManager = serverSettingManager;
    }

    /// <summary>
    /// Get the settings for the Manageability server from the database
    /// </summary>
    /// <returns></returns>
    public async Task<IServerSettings> GetServerSettingsAsync() {
      // Stores the fetched row so SetSettingProperties can take its timestamp afterwards.
      SerializedServerSettings = await ServerSettingManager.GetServerSettingsAsync(ServerName);

      var jsonSerializerSettings = new JsonSerializerSettings {
        Formatting = Formatting.Indented
      };
      var settings = JsonConvert.DeserializeObject<ManageabilityServerPublicSettings>(SerializedServerSettings.Value, jsonSerializerSettings);
      // A null deserialization result is turned into ServerSettingsParserException, so callers
      // never receive an unfilled object.
      if (settings == null) {
        throw new ServerSettingsParserException("Unable to get server settings");
      }
      // Values are copied onto this instance and this, not the temporary, is returned, so existing
      // holders of this object see the new settings.
      SetSettingProperties(settings);
      return this;
    }

    public ManageabilityServerPublicSettings GetServerSettings() {
      // Synchronous counterpart of GetServerSettingsAsync that passes an extra true argument to
      // the manager and returns the concrete type.
      SerializedServerSettings = ServerSettingManager.GetServerSettings(ServerName, true);

      var jsonSerializerSettings = new JsonSerializerSettings {
        Formatting = Formatting.Indented
      };
      var settings = JsonConvert.DeserializeObject<ManageabilityServerPublicSettings>(SerializedServerSettings.Value, jsonSerializerSettings);
      if (settings == null) {
        throw new ServerSettingsParserException("Unable to get server settings");
      }
      SetSettingProperties(settings);
      return this;
    }

    /// <summary>
    /// Set the settings for the Manageability server in the database
    /// </summary>
    /// <returns></returns>
    public async Task<IServerSettings> SetServerSettingsAsync(IServerSettings newServerSettings, DateTime lastModified) {
      // Throws InvalidCastException if another IServerSettings implementation is passed.
      var settings = (ManageabilityServerPublicSettings)newServerSettings;
      var validSetting = new ValidSetting();

      // Null-safe trim, since CiraServerIp is optional.
      CiraServerIp = settings.CiraServerIp == null ? settings.CiraServerIp : settings.CiraServerIp.Trim();
      // CiraServerHost, LogFilePath and UsbrImagesRootDirectory are trimmed without a null check,
      // so the input must already satisfy [Required] or a NullReferenceException is thrown partway
      // through, leaving earlier properties changed.
      CiraServerHost = settings.CiraServerHost.Trim();
      CiraServerPort = settings.CiraServerPort;
      LogFilePath = settings.LogFilePath.Trim();
      MaxDbConnections = settings.MaxDbConnections;
      SwarmServer = MultipleUsageSettings.TrimSwarmServer(settings.SwarmServer);
      ServerIps = MultipleUsageSettings.TrimServerIps(settings.ServerIps).Distinct().ToArray();
      // Need to check if the messagePort is valid, since this is a port that will be newly opened up for receiving UEMS system messages
      if (await validSetting.IsValidMessagePortAsync(settings.MessagePort, ServerName)) {
        // When the check fails, MessagePort keeps its previous value and the save continues with
        // every other setting.
        MessagePort = settings.MessagePort;
      }
      UsbrImagesRootDirectory = settings.UsbrImagesRootDirectory.Trim();
      MaxUsbrImageStorageCapacityPerTenantInGigabytes = settings.MaxUsbrImageStorageCapacityPerTenantInGigabytes;
      MaxUsbrImageStorageCapacityPerEmaInstanceInGigabytes = settings.MaxUsbrImageStorageCapacityPerEmaInstanceInGigabytes;
      MaxUsbrSlotCountPerTenant = settings.MaxUsbrSlotCountPerTenant;
      MaxUsbrIdleTimeInMinutes = settings.MaxUsbrIdleTimeInMinutes;
      UsbrRedirectionManagerLoopIntervalInSeconds = settings.UsbrRedirectionManagerLoopIntervalInSeconds;
      UsbrRedirectionThrottlingRateInMilliseconds = settings.UsbrRedirectionThrottlingRateInMilliseconds;
      FileUploadRetentionPeriodInDays = settings.FileUploadRetentionPeriodInDays;
      FileUploadCleanupIntervalInHours = settings.FileUploadCleanupIntervalInHours;
      AuditLogCleanupIntervalInHours = settings.AuditLogCleanupIntervalInHours;
      AuditLogRetentionPeriodInDays = settings.AuditLogRetentionPeriodInDays;
      EnableProvisioningTlsCertCrlCheck = settings.EnableProvisioningTlsCertCrlCheck;
      Is8021XCertificateRenewalEnabled = settings.Is8021XCertificateRenewalEnabled;
      Ieee8021XCertificateRenewalWindowDays = settings.Ieee8021XCertificateRenewalWindowDays;

      var jsonSerializerSettings = new JsonSerializerSettings {
        Formatting = Formatting.Indented
      };
      // Serializes the merged state of this instance. LastModified is excluded by JsonIgnore, and
      // CiraServerIp is omitted when it is null.
      var serializedSetting = JsonConvert.SerializeObject(this, jsonSerializerSettings);
      // The caller's lastModified goes to the manager along with the text; this instance's
      // LastModified property is not changed here.
      await ServerSettingManager.SetServerSettingsAsync(ServerName, serializedSetting, lastModified);
      return this;
    }

    /// <summary>
    /// Delegates the lookup of serverId to the shared helper over the current SwarmServer list.
    /// </summary>
    public IPEndPoint GetSwarmServer(int serverId) {
      return MultipleUsageSettings.GetSwarmServer(serverId, SwarmServer);
    }

    // PRIVATE FUNCTIONS

    private void SetSettingProperties(ManageabilityServerPublicSettings settings) {
      // Copies values exactly as stored, with none of the trimming or port check that the write
      // path applies; ServerIps may remain null.
      CiraServerIp = settings.CiraServerIp;
      CiraServerHost = settings.CiraServerHost;
      CiraServerPort = settings.CiraServerPort;
      LogFilePath = settings.LogFilePath;
      MaxDbConnections = settings.MaxDbConnections;
      // Replaces a missing list with an empty one so that later lookups and trimming receive a
      // non-null list.
      SwarmServer = settings.SwarmServer ?? new List<LoadBalanceSetting>();
      ServerIps = settings.ServerIps;
      MessagePort = settings.MessagePort;
      // SpecifyKind labels the stored time as UTC without converting it, e.g. 10:00 with
      // unspecified kind becomes 10:00 UTC.
      LastModified = DateTime.SpecifyKind(SerializedServerSettings.LastModified, DateTimeKind.Utc);
      UsbrImagesRootDirectory = settings.UsbrImagesRootDirectory;
      MaxUsbrImageStorageCapacityPerTenantInGigabytes = settings.MaxUsbrImageStorageCapacityPerTenantInGigabytes;
      MaxUsbrImageStorageCapacityPerEmaInstanceInGigabytes = settings.MaxUsbrImageStorageCapacityPerEmaInstanceInGigabytes;
      MaxUsbrSlotCountPerTenant = settings.MaxUsbrSlotCountPerTenant;
      MaxUsbrIdleTimeInMinutes = settings.MaxUsbrIdleTimeInMinutes;
      UsbrRedirectionManagerLoopIntervalInSeconds = settings.UsbrRedirectionManagerLoopIntervalInSeconds;
      UsbrRedirectionThrottlingRateInMilliseconds = settings.UsbrRedirectionThrottlingRateInMilliseconds;
      FileUploadRetentionPeriodInDays = settings.FileUploadRetentionPeriodInDays;
      FileUploadCleanupIntervalInHours = settings.FileUploadCleanupIntervalInHours;
      AuditLogRetentionPeriodInDays = settings.AuditLogRetentionPeriodInDays;
      AuditLogCleanupIntervalInHours = settings.AuditLogCleanupIntervalInHours;
      EnableProvisioningTlsCertCrlCheck = settings.EnableProvisioningTlsCertCrlCheck;
      Is8021XCertificateRenewalEnabled = settings.Is8021XCertificateRenewalEnabled;
      Ieee8021XCertificateRenewalWindowDays = settings.Ieee8021XCertificateRenewalWindowDays;
    }
  }
}
