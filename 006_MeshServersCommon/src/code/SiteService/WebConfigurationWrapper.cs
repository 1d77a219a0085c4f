/*
 * Wraps the current web application's own web.config, opened through WebConfigurationManager, for
 * reading and editing app settings, the authentication mode and authorization rules. Initialize
 * must be called first: before that every read returns empty, false or -1 and every edit does
 * nothing. Changes are held in memory until SaveConfigurationAsModified writes them.
 */
using System.Configuration;
using System.Web.Configuration;

namespace MeshServersCommon.code.SiteService
{
    public class WebConfigurationWrapper : IWebConfigurationWrapper
    {
        private const string TargetAuthenticationSectionTag = "system.web/authentication";
        private const string TargetAuthorizationSectionTag = "system.web/authorization";

        private System.Configuration.Configuration _configuration;

        public void Initialize()
        {
            // "~" opens the web.config at the root of the running application.
            _configuration = WebConfigurationManager.OpenWebConfiguration("~");
            MeshLogger.Log(MeshLogger.Message.Information, $@"Loading web config file at {_configuration.FilePath}.");
        }

        public string GetAppSettingsValue(string key)
        {
            if (_configuration == null)
            {
                return string.Empty;
            }

            var rElements = _configuration.AppSettings.Settings[key];
            return rElements != null ? rElements.Value : string.Empty;
        }

        public void RemoveAppSettings(string key)
        {
            _configuration?.AppSettings.Settings.Remove(key);
        }

        public void AddAppSettings(string key, string value)
        {
            _configuration?.AppSettings.Settings.Add(key, value);
        }

        public bool IsAuthenticationModeNotNone()
        {
            var authenticationSection = (AuthenticationSection)
                _configuration?.GetSection(TargetAuthenticationSectionTag);

            return authenticationSection != null &&
                   authenticationSection.Mode != AuthenticationMode.None;
        }

        public void SetAuthenticationModeToNone()
        {
            var authenticationSection = (AuthenticationSection)
                _configuration?.GetSection(TargetAuthenticationSectionTag);

            if (authenticationSection == null)
            {
                return;
            }

            authenticationSection.Mode = AuthenticationMode.None;
        }

        public int GetAuthorizationRuleIndexForAllowingAnonymousUser()
        {
            if (_configuration == null)
            {
                return -1;
            }

            var authorizationSection = (AuthorizationSection)
                _configuration.GetSection(TargetAuthorizationSectionTag);

            if (authorizationSection == null)
            {
                return -1;
            }

            // A rule matches only when it allows exactly one user, "?", the anonymous user: allow
            // users="?" matches, while allow users="?,*" has two users and does not.
            for (int i = 0; i < authorizationSection.Rules.Count; i++)
            {
                var rule = authorizationSection.Rules[i];
                if (rule.Action != AuthorizationRuleAction.Allow ||
                    rule.Users.Count != 1 ||
                    rule.Users[0] != "?")
                {
                    continue;
                }

                return i;
            }

            return -1;
        }

        public void RemoveAuthorizationRule(int index)
        {
            if (_configuration == null)
            {
                return;
            }

            var authorizationSection = (AuthorizationSection)
                _configuration.GetSection(TargetAuthorizationSectionTag);

            // The index is expected to come from GetAuthorizationRuleIndexForAllowingAnonymousUser
            // on the same loaded configuration.
            authorizationSection?.Rules.RemoveAt(index);
        }

        public void SaveConfigurationAsModified()
        {
            // Modified mode writes only the properties that were changed.
            _configuration?.Save(ConfigurationSaveMode.Modified);
        }
    }
}
