/*
 * Extends the AjaxServer settings with bind, port, prefix and certificate fields, and produces or
 * upgrades the server's plain key=value configuration text. GetServerSettingsAsync runs the base
 * load, then deserializes the same stored JSON again into this type for the extra fields, and
 * finally loads SharedServerSettings to obtain RoutingKey. CreateSettings writes a new
 * CRLF-terminated configuration from the deployment flags held in a MultipleUsageSettings.
 * FixSettings takes existing text, normalizes its line endings, adds missing keys and strips
 * listed keys, handing most steps to MultipleUsageSettings helpers.
 */
using MeshServersCommon.code.DB.Managers;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;

namespace MeshServersCommon.code.ServerSettings
{
    public class AjaxServerSettings : AjaxServerPublicSettings
    {
        /// <summary>
        /// Source of RoutingKey, which is not part of this server's own row.
        /// </summary>
        private readonly SharedServerSettings _sharedServerSettings;

        public const string PrefixKey = "ajaxprefix";
        public const string PrefixValue = "ajax";
        public const string RedirectPortKey = "ajaxport";
        /// <summary>
        /// Used both for the ajaxport line and for the second bind URL in CreateSettings.
        /// </summary>
        public const string RedirectPort = "8084";
        public const string BindKey = "bind";

        #region properties

        [JsonProperty("ajaxport")]
        public int AjaxPort { get; set; }

        [ValidString]
        [JsonProperty("ajaxprefix")]
        public string AjaxPrefix { get; set; }

        [ValidString]
        [JsonProperty("bind")]
        public string[] Bind { get; set; }

        [ValidString]
        [JsonProperty("certhash")]
        public string CertHash { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        /// <summary>
        /// JsonIgnore keeps it out of this row in both directions; it is filled only from
        /// SharedServerSettings.
        /// </summary>
        [ValidString]
        [JsonIgnore]
        public string RoutingKey { get; set; }

        #endregion

        public AjaxServerSettings()
        {
            ServerSettingManager = DB.Managers.ServerSettingManager.Instance;
            _sharedServerSettings = new SharedServerSettings();
        }

        public AjaxServerSettings(IServerSettingManager serverSettingManager)
        {
            ServerSettingManager = serverSettingManager;
            _sharedServerSettings = new SharedServerSettings(ServerSettingManager);
        }

        /// <summary>
        /// Declared with new rather than override, so a call through an AjaxServerPublicSettings or
        /// IServerSettings reference runs only the base load and leaves these fields and RoutingKey
        /// unset.
        /// </summary>
        public new async Task GetServerSettingsAsync()
        {
            // Must run first: it fills SerializedServerSettings, which the next deserialization
            // reads.
            await base.GetServerSettingsAsync();
            var jsonSettings = new JsonSerializerSettings { Formatting = Formatting.Indented };
            // Deserializing this type runs the parameterless constructor, which also creates a
            // SharedServerSettings on the temporary object.
            var settings = JsonConvert.DeserializeObject<AjaxServerSettings>(SerializedServerSettings.Value, jsonSettings);

            if (settings == null)
            {
                throw new ServerSettingsParserException("Unable to get server settings");
            }

            AjaxPort = settings.AjaxPort;
            AjaxPrefix = settings.AjaxPrefix;
            Bind = settings.Bind;
            CertHash = settings.CertHash;
            Port = settings.Port;

            await _sharedServerSettings.GetServerSettingsAsync();
            RoutingKey = _sharedServerSettings.RoutingKey;
        }

        public static string CreateSettings(MultipleUsageSettings multipleUsageSettings)
        {
            var strBuilder = new StringBuilder();
            MultipleUsageSettings.InsertSwarmCertHashSettings(strBuilder);
            MultipleUsageSettings.InsertSwarmPortSettings(strBuilder);
            // The prefix is wrapped in slashes, producing ajaxprefix=/ajax/.
            strBuilder.Append(PrefixKey + "=" + "/" + PrefixValue + "/" + "\r\n");
            strBuilder.Append(RedirectPortKey + "=" + RedirectPort + "\r\n");
            var httpType = multipleUsageSettings.IsInTls ? "https" : "http";
            var port = multipleUsageSettings.IsInTls ? "443" : "80";
            strBuilder.Append(BindKey + "=" + httpType + "://+:" + port + "/ajax/" + "\r\n");
            strBuilder.Append(BindKey + "=" + httpType + "://+:" + RedirectPort + "/" + "\r\n");
            // Passing false for the swarm-server flag means no adminportlocal line is written for
            // this server.
            MultipleUsageSettings.InsertSwarmListSettings(strBuilder, multipleUsageSettings.EmaServerIp, false, multipleUsageSettings.IsSwarmDeployed, multipleUsageSettings.IsThisDistributedInitialMachine);
            strBuilder.Append(HttpHeaderKey + "=" + HttpHeaderValue + "\r\n");
            MultipleUsageSettings.InsertLogFileSettings(strBuilder, multipleUsageSettings.LogFileFullName);
            strBuilder.Append(UserAccessFailedMaxCountKey + "=" + UserAccessFailedMaxCountValue + "\r\n");
            strBuilder.Append(CookieIdleTimeoutKey + "=" + CookieIdleTimeoutValue + "\r\n");
            strBuilder.Append(CookieRefreshRangeKey + "=" + CookieRefreshRangeValue + "\r\n");
            strBuilder.Append(ExpireSessionsKey + "=" + "true" + "\r\n");
            MultipleUsageSettings.InsertServerIpListSetting(strBuilder, multipleUsageSettings.EmaServerIp, multipleUsageSettings.IsAjaxWebDeployed, multipleUsageSettings.IsThisDistributedInstall);
            // The literal port matches BlastMessagePortValue inherited from the base class.
            strBuilder.Append("messagePort=8092" + "\r\n");

            return strBuilder.ToString();
        }

        public static string FixSettings(string originalSettings, MultipleUsageSettings multipleUsageSettings)
        {
            // Runs first because the later checks and regexes expect CRLF endings and a final line
            // break before anything is appended.
            var fixedSettings = MultipleUsageSettings.FixLineReturns(originalSettings);
            fixedSettings = MultipleUsageSettings.FixCertHash(fixedSettings);
            fixedSettings = MultipleUsageSettings.FixServerIpList(fixedSettings, multipleUsageSettings.EmaServerIp, multipleUsageSettings.IsAjaxWebDeployed, multipleUsageSettings.IsThisDistributedSubsequentMachines);
            fixedSettings = MultipleUsageSettings.FixBlastMessagePort(fixedSettings, BlastMessagePortValue);
            fixedSettings = MultipleUsageSettings.FixMaxDbConnections(fixedSettings);


            // A plain substring test; when no expiresessions= text occurs anywhere, the key is
            // appended with true.
            if (!fixedSettings.Contains(ExpireSessionsKey + "="))
            {
                fixedSettings += ExpireSessionsKey + "=" + "true" + "\r\n";
            }

            fixedSettings = FixTaskAndMetadataSettings(fixedSettings);
            fixedSettings = MultipleUsageSettings.FixIsCachingEnabled(fixedSettings);

            return fixedSettings;
        }

        /// <summary>
        /// Deletes each listed key together with its value and line break; for example
        /// "schedulertestonly=1\r\n" is removed entirely. The pattern only accepts an optional
        /// minus followed by letters, digits or underscores as the value, so a line whose value
        /// holds other characters, such as a dot or a space, stays. Keys are matched anywhere in
        /// the text, not only at the start of a line.
        /// </summary>
        public static string FixTaskAndMetadataSettings(string originalText)
        {
            var replacedText = originalText;
            string[] toRemove =
            {
                "fileactionintervalinsec",
                "filedeliverylocalbatchsize",
                "fileexecutionlocalbatchsize",
                "maxTasksToProcessPerInterval",
                "metadataloglevel",
                "schedulerinterval",
                "schedulerintervalformetadatasearch",
                "schedulerSlotExpirationInMinutes",
                "schedulertestonly",
                "taskSchedulerExpirationTimeout"
            };

            foreach (var setting in toRemove)
            {
                // Ordinal check that skips the regex when the key does not occur.
                if (replacedText.IndexOf(setting + "=", System.StringComparison.Ordinal) >= 0)
                {
                    replacedText = System.Text.RegularExpressions.Regex.Replace(replacedText, setting + @"=\-?\w*\r\n", string.Empty);
                }
            }

            return replacedText;
        }
    }

}
