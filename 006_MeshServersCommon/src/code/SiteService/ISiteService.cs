using MeshServersCommon.code.ServerSettings;
using System.Collections;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.SiteService
{
    /// <summary>
    /// Sets up the site, its web.config and its bindings.
    /// </summary>
    public interface ISiteService
    {

        /// <summary>
        /// Scans for EMA site installation.
        /// </summary>
        bool Initialize(bool checkAppPool);

        /// <summary>
        /// Gets the site application settings.
        /// </summary>
        /// <param name="targetName2Value">"adDomainName","adAttributesToInclude"</param>
        Hashtable GetSiteApplicationSettings(string targetName2Value, out string httpsCertName);

        /// <summary>
        /// Sets the application setting to the specified settings
        /// </summary>
        bool SetSiteApplicationSettings(Hashtable settings);

        /// <summary>
        /// Returns a string produced from the web.config setup.
        /// </summary>
        string SetupWebConfigFile(string appStartupPath, Hashtable settings, AuthType emaAuthType);

        (string oldCertThumbprint, bool succeededOrNot) CreateSiteAndSetBindings(X509Certificate2 tlsCert, string siteFolderPath);

        /// <summary>
        /// Removes the EMA site and folder
        /// </summary>
        bool RemoveEmaSiteAndFolder(int delayBeforeRetryInMillisSeconds = 4000);

        /// <summary>
        /// Adjusts web.config for Azure AD or SAML authentication.
        /// </summary>
        void FixWebConfigForAzureAdAuthOrSamlAuth(AuthType targetAuthType);
        string GetApplicationSettingsValue(string key);
    }
}
