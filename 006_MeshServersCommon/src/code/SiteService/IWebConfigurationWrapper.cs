/*
 * Wraps edits to a web configuration: initialize, read, add and remove app settings, check the
 * authentication mode and set it to none, and find and remove the authorization rule that allows
 * anonymous users by index. The changes are then saved as modified.
 */
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.SiteService
{
    public interface IWebConfigurationWrapper
    {
        void Initialize();
        string GetAppSettingsValue(string key);
        void RemoveAppSettings(string key);
        void AddAppSettings(string key, string value);
        bool IsAuthenticationModeNotNone();
        void SetAuthenticationModeToNone();
        int GetAuthorizationRuleIndexForAllowingAnonymousUser();
        void RemoveAuthorizationRule(int index);
        void SaveConfigurationAsModified();
    }
}
