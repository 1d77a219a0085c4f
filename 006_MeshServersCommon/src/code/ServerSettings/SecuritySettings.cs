/*
 * Holds the denial-of-service limits, password and credential length bounds and the MFA choice,
 * which are stored as one JSON record and read and written through an IServerSettingManager.
 * GetServerSettingsAsync and GetServerSettings fetch the record, parse its Value into a temporary
 * SecuritySettings and copy its properties onto this instance through SetSettingProperties.
 * SetServerSettingsAsync copies an incoming object's DoS, authentication and MFA values onto this
 * instance, then serializes the whole instance back under the same name. The DataAnnotations
 * attributes declare required keys and ranges, but no method in this class runs validation, so
 * values reach storage exactly as given. A parse that yields nothing raises
 * ServerSettingsParserException, which is declared at the end of the file.
 */
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace MeshServersCommon.code.ServerSettings
{
   public class SecuritySettings :IServerSettings
   {
      #region Server Name
      /// <summary>
      /// Record name passed to every manager call. SwarmServerPublicSettings uses the same name, so
      /// both classes read one stored JSON document, and Json.NET's default skipping of unmapped
      /// keys lets each class take only its own keys.
      /// </summary>
      protected const string ServerName = "SwarmServer";
      #endregion

      /// <summary>
      /// Set only by the constructors and used by every get and set method, so it must be non-null
      /// before any load or save.
      /// </summary>
      protected IServerSettingManager ServerSettingManager;
      /// <summary>
      /// Replaced on each load; only its Value text is read in this class.
      /// </summary>
      protected ServerSettingTable SerializedServerSettings;

      #region DoS
      /// <summary>
      /// Each key constant names a JSON property and is paired with a ...Value constant holding a
      /// number as text. Every such number lies inside the Range of its property; for example, 200
      /// falls within 100 to 300000 for the window size, and 80000 falls within 4 to 1000000 for
      /// the after-auth blast limit.
      /// </summary>
      public const string DoSEnableRateLimiter = "enableRateLimiter";
      public const string DoSEnableConnectionCountChecker = "enableConnectionCountChecker";
      public const string DoSEnableUnauthTcpConnectionIdleTimeout = "enableUnauthTcpConnectionIdleTimeout";
      public const string DoSRateLimiterWinSizeInMilliSeconds = "rateLimiterWinSizeInMilliSeconds";
      public const string DoSRateLimiterWinSizeInMilliSecondsValue = "200";
      public const string DoSUnauthTcpConnectionIdleTimeoutInMilliSeconds = "unauthTcpConnectionIdleTimeoutInMilliSeconds";
      public const string DoSUnauthTcpConnectionIdleTimeoutInMilliSecondsValue = "10000";
      public const string DoSAjaxHttpRateLimiterMaxCount = "ajaxHttpRateLimiterMaxCount";
      public const string DoSAjaxHttpRateLimiterMaxCountValue = "20";
      public const string DoSBlastMessageBeforeAuthRateLimiterMaxCount = "blastMessageBeforeAuthRateLimiterMaxCount";
      public const string DoSBlastMessageBeforeAuthRateLimiterMaxCountValue = "100";
      public const string DoSBlastMessageAfterAuthRateLimiterMaxCount = "blastMessageAfterAuthRateLimiterMaxCount";
      public const string DoSBlastMessageAfterAuthRateLimiterMaxCountValue = "80000";
      public const string DoSAdminPortBeforeAuthRateLimiterMaxCount = "adminPortBeforeAuthRateLimiterMaxCount";
      public const string DoSAdminPortBeforeAuthRateLimiterMaxCountValue = "20000";
      public const string DoSAdminPortAfterAuthRateLimiterMaxCount = "adminPortAfterAuthRateLimiterMaxCount";
      public const string DoSAdminPortAfterAuthRateLimiterMaxCountValue = "20000";
      public const string DoSAgentPortBeforeAuthRateLimiterMaxCount = "agentPortBeforeAuthRateLimiterMaxCount";
      public const string DoSAgentPortBeforeAuthRateLimiterMaxCountValue = "20";
      public const string DoSAgentPortAfterAuthRateLimiterMaxCount = "agentPortAfterAuthRateLimiterMaxCount";
      public const string DoSAgentPortAfterAuthRateLimiterMaxCountValue = "1000";
      public const string DoSBlastMessageConnCountChecker = "blastMessageConnCountChecker";
      public const string DoSBlastMessageConnCountCheckerValue = "20";
      public const string DoSSwarmAdminPortConnCountChecker = "swarmAdminPortConnCountChecker";
      public const string DoSSwarmAdminPortConnCountCheckerValue = "20000";
      public const string DoSSwarmAgentPortConnCountChecker = "swarmAgentPortConnCountChecker";
      public const string DoSSwarmAgentPortConnCountCheckerValue = "20000";
      public const string DoSRecoveryHttpRateLimiterMaxCount = "recoveryHttpRateLimiterMaxCount";
      public const string DoSRecoveryHttpRateLimiterMaxCountValue = "20";

      /// <summary>
      /// Required can never fail on a non-nullable bool, so a key missing from the stored JSON
      /// loads as false. The same holds for the other bool switches in this class.
      /// </summary>
      [Required]
      [JsonProperty(DoSEnableRateLimiter)]
      public bool EnableRateLimiter { get; set; }

      [Required]
      [JsonProperty(DoSEnableConnectionCountChecker)]
      public bool EnableConnectionCountChecker { get; set; }

      [Required]
      [JsonProperty(DoSEnableUnauthTcpConnectionIdleTimeout)]
      public bool EnableUnauthTcpConnectionIdleTimeout { get; set; }

      /// <summary>
      /// Nullable so that a missing key stays null. Range treats null as valid, so only Required
      /// reports the missing key. 300000 ms is five minutes.
      /// </summary>
      [Required]
      [Range(100, 300000)]
      [JsonProperty(DoSRateLimiterWinSizeInMilliSeconds)]
      public int? RateLimiterWinSizeInMilliSeconds { get; set; }

      [Required]
      [Range(100, 300000)]
      [JsonProperty(DoSUnauthTcpConnectionIdleTimeoutInMilliSeconds)]
      public int? UnauthTcpConnectionIdleTimeoutInMilliSeconds { get; set; }

      [Required]
      [Range(1, 1000000)]
      [JsonProperty(DoSAjaxHttpRateLimiterMaxCount)]
      public int? AjaxHttpRateLimiterMaxCount { get; set; }

      [Required]
      [Range(1, 1000000)]
      [JsonProperty(DoSRecoveryHttpRateLimiterMaxCount)]
      public int? RecoveryHttpRateLimiterMaxCount { get; set; }

      [Required]
      [Range(4, 1000000)]
      [JsonProperty(DoSBlastMessageBeforeAuthRateLimiterMaxCount)]
      public int? BlastMessageBeforeAuthRateLimiterMaxCount { get; set; }

      [Required]
      [Range(4, 1000000)]
      [JsonProperty(DoSBlastMessageAfterAuthRateLimiterMaxCount)]
      public int? BlastMessageAfterAuthRateLimiterMaxCount { get; set; }

      [Required]
      [Range(1, 1000000)]
      [JsonProperty(DoSAdminPortBeforeAuthRateLimiterMaxCount)]
      public int? AdminPortBeforeAuthRateLimiterMaxCount { get; set; }

      /// <summary>
      /// The after-auth minimums, 10 here and 100 for the agent port, are higher than the
      /// before-auth minimum of 1 on the same ports.
      /// </summary>
      [Required]
      [Range(10, 1000000)]
      [JsonProperty(DoSAdminPortAfterAuthRateLimiterMaxCount)]
      public int? AdminPortAfterAuthRateLimiterMaxCount { get; set; }

      [Required]
      [Range(1, 1000000)]
      [JsonProperty(DoSAgentPortBeforeAuthRateLimiterMaxCount)]
      public int? AgentPortBeforeAuthRateLimiterMaxCount { get; set; }

      [Required]
      [Range(100, 1000000)]
      [JsonProperty(DoSAgentPortAfterAuthRateLimiterMaxCount)]
      public int? AgentPortAfterAuthRateLimiterMaxCount { get; set; }

      [Required]
      [Range(4, 1000000)]
      [JsonProperty(DoSBlastMessageConnCountChecker)]
      public int? BlastMessageConnCountChecker { get; set; }

      [Required]
      [Range(1, 1000000)]
      [JsonProperty(DoSSwarmAdminPortConnCountChecker)]
      public int? SwarmAdminPortConnCountChecker { get; set; }

      [Required]
      [Range(2, 1000000)]
      [JsonProperty(DoSSwarmAgentPortConnCountChecker)]
      public int? SwarmAgentPortConnCountChecker { get; set; }

      /// <summary>
      /// Marked JsonIgnore and assigned by no method here, so loads and saves leave it unchanged.
      /// </summary>
      [ValidString]
      [JsonIgnore]
      public string LogFilePath { get; set; }

      /// <summary>
      /// Not serialized, so the lastModified argument of SetServerSettingsAsync is the only
      /// timestamp this class passes to the manager.
      /// </summary>
      [JsonIgnore]
      public DateTime LastModified { get; set; }
      #endregion

      #region Authentication
      /// <summary>
      /// Keys follow the same key/value pairing as the DoS section. The two password flags further
      /// down have a key constant but no value constant.
      /// </summary>
      public const string UserPasswordMinLength = "userPasswordMinLength";
      public const string UserPasswordMinLengthValue = "8";

      public const string UserPasswordMaxLength = "userPasswordMaxLength";
      public const string UserPasswordMaxLengthValue = "255";

      public const string ClientCredentialsMinLength = "clientCredentialsMinLength";
      public const string ClientCredentialsMinLengthValue = "12";

      public const string ClientCredentialsMaxLength = "clientCredentialsMaxLength";
      public const string ClientCredentialsMaxLengthValue = "255";

      public const string PasswordComplexityRequired = "passwordComplexityRequired";

      public const string PasswordDisallowedListChecking = "passwordDisallowedListChecking";

      /// <summary>
      /// The ranges keep the minimum below the maximum whenever both are valid. The largest allowed
      /// minimum, 20, is below the smallest allowed maximum, 64. Client credentials follow the same
      /// pattern, with 12 to 20 against 64 to 255.
      /// </summary>
      [Required]
      [JsonProperty(UserPasswordMinLength)]
      [Range(8, 20)]
      public int? UserPasswordMinimumLength { get; set; }

      [Required]
      [JsonProperty(UserPasswordMaxLength)]
      [Range(64, 255)]
      public int? UserPasswordMaximumLength { get; set; }

      [Required]
      [JsonProperty(ClientCredentialsMinLength)]
      [Range(12, 20)]
      public int? ClientCredentialsMinimumLength { get; set; }

      [Required]
      [JsonProperty(ClientCredentialsMaxLength)]
      [Range(64, 255)]
      public int? ClientCredentialsMaximumLength { get; set; }

      [Required]
      [JsonProperty(PasswordComplexityRequired)]
      public bool IsPasswordComplexityRequired { get; set; }

      [Required]
      [JsonProperty(PasswordDisallowedListChecking)]
      public bool IsPasswordDisallowedListCheckingEnabled { get; set; }
      #endregion

      #region MFA
      public const string MfaTotpAlgorithmKey = "mfaTotpAlgorithm";
      public const string MfaTotpAlgorithmValue = "0";

      /// <summary>
      /// Range 0 to 2 allows exactly three integer codes, and the paired value constant is code 0.
      /// </summary>
      [Required]
      [JsonProperty(MfaTotpAlgorithmKey)]
      [Range(0, 2)]
      public int? MfaTotpAlgorithm { get; set; }
      #endregion

      #region Platform Manager
      /// <summary>
      /// These platform-manager properties have no JsonProperty name, so they serialize under their
      /// C# names. The load path copies them, but SetServerSettingsAsync does not.
      /// </summary>
      public int PlatformManagerBeforeAuthRateLimiter { get; set; }

      /// <summary>
      /// SetServerSettingsAsync serializes the whole instance, so these values are saved as this
      /// instance last held them: as loaded, or 0 and false on a fresh instance.
      /// </summary>
      public int PlatformManagerAfterAuthRateLimiter { get; set; }

      public int PlatformManagerConnCountChecker { get; set; }

      public bool EnablePlatformManagerBeforeAuthRateLimiter { get; set; }

      public bool EnablePlatformManagerAfterAuthRateLimiter { get; set; }
      #endregion

      #region Constructor
      /// <summary>
      /// Json.NET also calls this constructor when it builds the temporary object during a load.
      /// That object therefore holds the shared manager too, although only its properties are read.
      /// </summary>
      public SecuritySettings()
      {
         ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
      }

      /// <summary>
      /// A null argument is stored as given and fails with a NullReferenceException only when a get
      /// or set method first uses it.
      /// </summary>
      public SecuritySettings(IServerSettingManager serverSettingManager)
      {
         ServerSettingManager = serverSettingManager;
      }
      #endregion

      /// <summary>
      /// Returns this rather than the parsed object, so the caller gets the refreshed live instance
      /// through the interface.
      /// </summary>
      public async Task<IServerSettings> GetServerSettingsAsync()
      {
         SerializedServerSettings = await ServerSettingManager.GetServerSettingsAsync(ServerName);

         var settings = new JsonSerializerSettings
         {
            Formatting = Formatting.Indented
         };

         // Returns null when the stored text is the JSON literal null, and the check below turns
         // that into ServerSettingsParserException. Malformed JSON instead throws Json.NET's own
         // exception from this call.
         var serverSettingsJson = JsonConvert.DeserializeObject<SecuritySettings>(SerializedServerSettings.Value, settings);

         if (null == serverSettingsJson)
         {
            throw new ServerSettingsParserException("Unable to get security settings");
         }

         // Copying into this, rather than keeping the parsed object, leaves the manager and the
         // fetched record attached to the instance callers already hold.
         SetSettingProperties(serverSettingsJson);

         return this;
      }

      /// <summary>
      /// Synchronous counterpart that fills this instance without returning it. It passes true as
      /// the manager's second argument, which the async path has no equivalent for.
      /// </summary>
      public void GetServerSettings()
      {
         SerializedServerSettings = ServerSettingManager.GetServerSettings(ServerName, true);

         var settings = new JsonSerializerSettings
         {
            Formatting = Formatting.Indented
         };

         var serverSettingsJson = JsonConvert.DeserializeObject<SecuritySettings>(SerializedServerSettings.Value, settings);
         if (null == serverSettingsJson)
         {
            throw new ServerSettingsParserException("Unable to get security settings");
         }

         SetSettingProperties(serverSettingsJson);
      }

      /// <summary>
      /// Copies values first and serializes afterwards, so the saved JSON reflects the new values
      /// merged with everything else this instance held. It returns this.
      /// </summary>
      public async Task<IServerSettings> SetServerSettingsAsync(IServerSettings newServerSettings, DateTime lastModified)
      {
         // A direct cast: any other IServerSettings type throws InvalidCastException here. A null
         // argument passes the cast but fails on the first property read below.
         var settings = (SecuritySettings)newServerSettings;

         // DoS
         EnableRateLimiter = settings.EnableRateLimiter;
         EnableConnectionCountChecker = settings.EnableConnectionCountChecker;
         EnableUnauthTcpConnectionIdleTimeout = settings.EnableUnauthTcpConnectionIdleTimeout;
         RateLimiterWinSizeInMilliSeconds = settings.RateLimiterWinSizeInMilliSeconds;
         UnauthTcpConnectionIdleTimeoutInMilliSeconds = settings.UnauthTcpConnectionIdleTimeoutInMilliSeconds;
         AjaxHttpRateLimiterMaxCount = settings.AjaxHttpRateLimiterMaxCount;
         BlastMessageBeforeAuthRateLimiterMaxCount = settings.BlastMessageBeforeAuthRateLimiterMaxCount;
         BlastMessageAfterAuthRateLimiterMaxCount = settings.BlastMessageAfterAuthRateLimiterMaxCount;
         AdminPortBeforeAuthRateLimiterMaxCount = settings.AdminPortBeforeAuthRateLimiterMaxCount;
         AdminPortAfterAuthRateLimiterMaxCount = settings.AdminPortAfterAuthRateLimiterMaxCount;
         AgentPortBeforeAuthRateLimiterMaxCount = settings.AgentPortBeforeAuthRateLimiterMaxCount;
         AgentPortAfterAuthRateLimiterMaxCount = settings.AgentPortAfterAuthRateLimiterMaxCount;
         BlastMessageConnCountChecker = settings.BlastMessageConnCountChecker;
         SwarmAdminPortConnCountChecker = settings.SwarmAdminPortConnCountChecker;
         SwarmAgentPortConnCountChecker = settings.SwarmAgentPortConnCountChecker;
         RecoveryHttpRateLimiterMaxCount = settings.RecoveryHttpRateLimiterMaxCount;

         // Authentication
         UserPasswordMinimumLength = settings.UserPasswordMinimumLength;
         UserPasswordMaximumLength = settings.UserPasswordMaximumLength;
         ClientCredentialsMinimumLength = settings.ClientCredentialsMinimumLength;
         ClientCredentialsMaximumLength = settings.ClientCredentialsMaximumLength;
         IsPasswordComplexityRequired = settings.IsPasswordComplexityRequired;
         IsPasswordDisallowedListCheckingEnabled = settings.IsPasswordDisallowedListCheckingEnabled;

         // MFA
         MfaTotpAlgorithm = settings.MfaTotpAlgorithm;

         var jSettings = new JsonSerializerSettings
         {
            Formatting = Formatting.Indented
         };
         // No NullValueHandling is set, so unset nullable ints are written as explicit nulls. The
         // platform-manager properties are written under their C# names.
         var json = JsonConvert.SerializeObject(this, jSettings);
         await ServerSettingManager.SetServerSettingsAsync(ServerName, json, lastModified);

         return this;
      }

      /// <summary>
      /// Unlike SetServerSettingsAsync, this also copies the platform-manager values. A null
      /// argument returns early and leaves this instance untouched, though both callers throw
      /// before passing null.
      /// </summary>
      private void SetSettingProperties(SecuritySettings settings)
      {
         if (null == settings)
         {
            return;
         }

         // DoS
         EnableRateLimiter = settings.EnableRateLimiter;
         EnableConnectionCountChecker = settings.EnableConnectionCountChecker;
         EnableUnauthTcpConnectionIdleTimeout = settings.EnableUnauthTcpConnectionIdleTimeout;
         RateLimiterWinSizeInMilliSeconds = settings.RateLimiterWinSizeInMilliSeconds;
         UnauthTcpConnectionIdleTimeoutInMilliSeconds = settings.UnauthTcpConnectionIdleTimeoutInMilliSeconds;
         AjaxHttpRateLimiterMaxCount = settings.AjaxHttpRateLimiterMaxCount;
         BlastMessageBeforeAuthRateLimiterMaxCount = settings.BlastMessageBeforeAuthRateLimiterMaxCount;
         BlastMessageAfterAuthRateLimiterMaxCount = settings.BlastMessageAfterAuthRateLimiterMaxCount;
         AdminPortBeforeAuthRateLimiterMaxCount = settings.AdminPortBeforeAuthRateLimiterMaxCount;
         AdminPortAfterAuthRateLimiterMaxCount = settings.AdminPortAfterAuthRateLimiterMaxCount;
         AgentPortBeforeAuthRateLimiterMaxCount = settings.AgentPortBeforeAuthRateLimiterMaxCount;
         AgentPortAfterAuthRateLimiterMaxCount = settings.AgentPortAfterAuthRateLimiterMaxCount;
         BlastMessageConnCountChecker = settings.BlastMessageConnCountChecker;
         SwarmAdminPortConnCountChecker = settings.SwarmAdminPortConnCountChecker;
         SwarmAgentPortConnCountChecker = settings.SwarmAgentPortConnCountChecker;
         RecoveryHttpRateLimiterMaxCount = settings.RecoveryHttpRateLimiterMaxCount;

         // Authentication
         UserPasswordMinimumLength = settings.UserPasswordMinimumLength;
         UserPasswordMaximumLength = settings.UserPasswordMaximumLength;
         ClientCredentialsMinimumLength = settings.ClientCredentialsMinimumLength;
         ClientCredentialsMaximumLength = settings.ClientCredentialsMaximumLength;
         IsPasswordComplexityRequired = settings.IsPasswordComplexityRequired;
         IsPasswordDisallowedListCheckingEnabled = settings.IsPasswordDisallowedListCheckingEnabled;

         // MFA
         MfaTotpAlgorithm = settings.MfaTotpAlgorithm;

         // Platform Manager
         PlatformManagerBeforeAuthRateLimiter = settings.PlatformManagerBeforeAuthRateLimiter;
         PlatformManagerAfterAuthRateLimiter = settings.PlatformManagerAfterAuthRateLimiter;
         PlatformManagerConnCountChecker = settings.PlatformManagerConnCountChecker;
         EnablePlatformManagerBeforeAuthRateLimiter = settings.EnablePlatformManagerBeforeAuthRateLimiter;
         EnablePlatformManagerAfterAuthRateLimiter = settings.EnablePlatformManagerAfterAuthRateLimiter;
      }
   }

   /// <summary>
   /// Raised when the stored settings text parses to null. The protected constructor lets runtime
   /// serialization rebuild the exception.
   /// </summary>
   [Serializable]
   public class ServerSettingsParserException : Exception
   {
      public ServerSettingsParserException() { }
      public ServerSettingsParserException(string message)
          : base(message) { }
      public ServerSettingsParserException(string message, Exception inner)
          : base(message, inner) { }
      protected ServerSettingsParserException(
        SerializationInfo info,
        StreamingContext context)
          : base(info, context) { }
   }
}
