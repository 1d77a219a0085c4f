/*
 * Reads and rewrites the IIS configuration of one fixed web site, delegating the IIS work to a
 * site manager, file access to a file-system helper, stored settings to a settings store and
 * in-place web.config edits to a configuration wrapper. Initialize checks access and scans sites,
 * and its success flag gates later site removal. Application settings flow from the stored
 * "WebServer" text, parsed into a lowercase-keyed Hashtable, into the site through
 * SetSiteApplicationSettings. SetupWebConfigFile runs a fixed sequence: back up the current
 * web.config, copy in the installer template, patch the text for authentication, assembly and
 * rewrite needs, then restore machine keys and push the settings. Most public methods log
 * exceptions and return false or empty instead of throwing.
 */
using MeshServersCommon.code.ServerSettings;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace MeshServersCommon.code.SiteService
{
    public class SiteService : ISiteService
    {
        /// <summary>
        /// IIS site name passed to every site-manager call, so all operations target this single
        /// site.
        /// </summary>
        public const string EmaWebSite = "Default Web Site";

        private readonly ISiteManager _siteManager;
        private readonly IEmaSettings _emaSettings;
        private readonly FileManagement.IFileSystemUtils _fileSystemUtils;
        private readonly IWebConfigurationWrapper _webConfigurationWrapper;

        /// <summary>
        /// Set only when Initialize completes; RemoveEmaSiteAndFolder refuses to run until it is
        /// true.
        /// </summary>
        private bool _initializedSuccessfully;

        // ReSharper disable once UnusedMember.Global
        public SiteService(
            ISiteManager siteManager = null,
            IEmaSettings emaSettings = null,
            FileManagement.IFileSystemUtils fileSystemUtils = null,
            IWebConfigurationWrapper webConfigurationWrapper = null)
        {
            // Each null argument is replaced by its concrete implementation, so callers such as
            // tests can inject any subset of collaborators.
            _siteManager = siteManager ?? new SiteManager();
            _emaSettings = emaSettings ?? new MeshSettings();
            _fileSystemUtils = fileSystemUtils ?? new FileManagement.FileSystemUtils();
            _webConfigurationWrapper = webConfigurationWrapper ?? new WebConfigurationWrapper();
        }

        /// <summary>
        /// Returns false without scanning when the process lacks access rights, and false with a
        /// log entry on any exception; only the full path through Scan sets the success flag.
        /// </summary>
        public bool Initialize(bool checkAppPool)
        {
            try
            {
                if (!_siteManager.HasAccessRight())
                {
                    return false;
                }

                if (checkAppPool)
                {
                    _siteManager.CheckAppPools(EmaWebSite);
                }

                _siteManager.Scan();
                _initializedSuccessfully = true;
                return true;
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $@"Site initialization fails with {ex}");
                return false;
            }
        }

        /// <summary>
        /// Rescans the sites, then loads the stored "WebServer" text and converts it into settings;
        /// every failure path returns an empty Hashtable rather than null, with httpsCertName left
        /// empty.
        /// </summary>
        public Hashtable GetSiteApplicationSettings(string targetName2Value, out string httpsCertName)
        {
            httpsCertName = string.Empty;
            try
            {
                _siteManager.Scan();
                if (!_emaSettings.GetSettings("WebServer",
                    1,
                    out string settingsStr,
                    out _) || settingsStr == null)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $@"Cannot get web server settings from the database.");
                    return new Hashtable();
                }

                return CreateWebSettingsHashTable(settingsStr, targetName2Value, out httpsCertName);
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $@"GetSiteApplicationSettings fails with {ex}");
                return new Hashtable();
            }
        }

        /// <summary>
        /// Looks the site up after a fresh scan and hands the settings table to the site manager
        /// unchanged; false means the site was missing or the write threw.
        /// </summary>
        public bool SetSiteApplicationSettings(Hashtable settings)
        {
            try
            {
                _siteManager.Scan();
                var emaWebSite = _siteManager.GetWebSiteByName(EmaWebSite);
                if (emaWebSite == null)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $@"Cannot get EMA web site.");
                    return false;
                }

                _siteManager.SetApplicationSettings(emaWebSite, settings);
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $@"SetApplicationSettings fails with {ex}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the site folder path on success and an empty string on any failure, so callers
        /// can test the result with IsNullOrEmpty.
        /// </summary>
        public string SetupWebConfigFile(string appStartupPath,
            Hashtable settings,
            AuthType emaAuthType)
        {
            try
            {
                if (string.IsNullOrEmpty(appStartupPath))
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $@"No appStartupPath value.");
                    return string.Empty;
                }

                string siteFolderPath = _siteManager.GetSitePathByName(EmaWebSite);
                if (string.IsNullOrEmpty(siteFolderPath))
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $@"No site folder path value.");
                    return string.Empty;
                }

                // The site path is read before this scan, so it comes from the site manager's
                // earlier state.
                _siteManager.Scan();
                CreateSiteFolder(siteFolderPath);

                const string configFileName = "web.config";
                string configFilePath = Path.Combine(siteFolderPath, configFileName);
                // Machine keys are read from the current web.config before the backup moves it
                // away, then written back into the newly assembled file, so the keys survive the
                // template replacement.
                var keyList = _siteManager.GetMachineKeys(configFilePath);
                BackupExistingWebConfigFile(siteFolderPath, configFilePath, configFileName);
                CopyInstallerWebConfig(appStartupPath, configFilePath);
                // These text edits run in order on the same file: Windows auth looks for the
                // template's mode="None" element, the old-content fix adds assemblies, redirects
                // and Forms-to-None changes, and the rewrite step fills the placeholder comment.
                SetupWindowsAuthIfNeeded(emaAuthType, configFilePath);
                FixOldWebConfigContent(configFilePath);
                SetupUrlRewriteIfNeeded(configFilePath, emaAuthType);
                _siteManager.SetMachineKeys(configFilePath, keyList);
                if (!SetSiteApplicationSettings(settings))
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $@"Cannot set application settings.");
                    return string.Empty;
                }

                // App pools are checked only after the config and settings are in place.
                _siteManager.CheckAppPools(EmaWebSite);
                return siteFolderPath;
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $@"SetupWebConfigFile fails with {ex}.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the value straight from the site's web.config XML rather than through the
        /// configuration wrapper. Keys match case-insensitively and the first matching element
        /// wins; any missing file, key or a count of appSettings elements other than one yields an
        /// empty string. Exceptions from loading the XML are not caught here.
        /// </summary>
        public string GetApplicationSettingsValue(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            string webConfigFileFullName = Path.Combine(_siteManager.GetSitePathByName(EmaWebSite), "web.config");
            if (string.IsNullOrEmpty(webConfigFileFullName) || !_fileSystemUtils.FileExists(webConfigFileFullName))
            {
                return string.Empty;
            }

            var doc = new XmlDocument();
            doc.Load(webConfigFileFullName);
            var appSettingsElementList = doc.GetElementsByTagName("appSettings");
            if (appSettingsElementList.Count != 1)
            {
                // the target element must be one
                return string.Empty;
            }

            var tagElements = appSettingsElementList[0].ChildNodes;
            foreach (XmlElement tag in tagElements)
            {
                var inSettingKey = tag.GetAttribute("key");
                if (!inSettingKey.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var value = tag.GetAttribute("value");

                // Example: a stored name2 of "(host1)" is returned as "host1".
                if (key.Equals("name2", StringComparison.OrdinalIgnoreCase))
                {
                    // some version of EMA value contained parentheses. Parentheses are removed from the value.
                    return Regex.Replace(value, @"[()]", string.Empty);
                }

                return value;
            }

            return string.Empty;
        }

        /// <summary>
        /// The current binding thumbprint is read before the new certificate is bound, so the
        /// caller gets the old thumbprint alongside the bind result.
        /// </summary>
        public (string oldCertThumbprint, bool succeededOrNot) CreateSiteAndSetBindings(
            X509Certificate2 tlsCert,
            string siteFolderPath)
        {
            var oldCertThumbprint = _siteManager.GetSiteBindings(EmaWebSite);
            bool isCreatedOrSet = _siteManager.SetSiteBindings(tlsCert, EmaWebSite, siteFolderPath);

            return (oldCertThumbprint, isCreatedOrSet);
        }

        /// <summary>
        /// The folder path is captured before the site is deleted. The folder delete is tried
        /// twice, with a pause of delayBeforeRetryInMillisSeconds (4000 ms by default) in between;
        /// a second failure returns false even when the site itself was deleted.
        /// </summary>
        public bool RemoveEmaSiteAndFolder(int delayBeforeRetryInMillisSeconds = 4000)
        {
            if (!_initializedSuccessfully)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $@"Site service initialization failed.");
                return false;
            }

            if (_siteManager.GetWebSiteByName(EmaWebSite) == null)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $@"Get get the EMA web site.");
                return false;
            }

            string siteFolderPath = _siteManager.GetSitePathByName(EmaWebSite);
            bool isDeleteSiteSucceeded = _siteManager.DeleteSite(EmaWebSite);
            // With no folder path there is nothing to delete, so the result is just the site
            // deletion outcome.
            if (string.IsNullOrEmpty(siteFolderPath))
            {
                return isDeleteSiteSucceeded;
            }

            try
            {
                _fileSystemUtils.DeleteDirectory(siteFolderPath, true);
            }
            catch
            {
                Thread.Sleep(delayBeforeRetryInMillisSeconds);

                try
                {
                    _fileSystemUtils.DeleteDirectory(siteFolderPath, true);
                }
                catch (Exception ex)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, $@"RemoveEmaSiteAndFolder failed with {ex}");
                    return false;
                }
            }

            return isDeleteSiteSucceeded;
        }

        /// <summary>
        /// Only acts for Azure AD or SAML. Through the wrapper it switches an existing, different
        /// authtype app setting to the target type, sets authentication mode to None and removes
        /// the allow-anonymous rule; the file is saved only when at least one of these changes
        /// happened. Failures are logged, not thrown.
        /// </summary>
        public void FixWebConfigForAzureAdAuthOrSamlAuth(AuthType targetAuthType)
        {
            if (targetAuthType != AuthType.AzureAdAuthentication && targetAuthType != AuthType.SamlAuthentication)
            {
                return;
            }

            try
            {
                const string authTypeKey = "AuthType";
                string authTypeKeyLower = authTypeKey.ToLowerInvariant();
                string targetAuthTypeString = targetAuthType.ToString();

                bool wasModified = false;
                // Initialize must run first; without it the wrapper methods do nothing and reads
                // return empty.
                _webConfigurationWrapper.Initialize();
                string authenticationTypeSetting = _webConfigurationWrapper.GetAppSettingsValue(
                    authTypeKeyLower);
                // A missing or empty setting is left alone; only a present value that differs is
                // replaced, e.g. "WindowsAuthentication" becomes "SamlAuthentication".
                if (!string.IsNullOrEmpty(authenticationTypeSetting) && authenticationTypeSetting != targetAuthTypeString)
                {
                    // generic type is changed to a specific type
                    MeshLogger.Log(MeshLogger.Message.Information, $@"Change to {targetAuthTypeString} mode at {authTypeKey}.");
                    // Removing before adding replaces the entry instead of adding a second value
                    // under the same key.
                    _webConfigurationWrapper.RemoveAppSettings(authTypeKeyLower);
                    _webConfigurationWrapper.AddAppSettings(
                        authTypeKeyLower,
                        targetAuthTypeString);
                    wasModified = true;
                }

                // must change for external provider
                wasModified = FixWebConfigForExternalProvider(wasModified);

                if (wasModified)
                {
                    MeshLogger.Log(MeshLogger.Message.Information, $@"Saving modified web config file.");
                    _webConfigurationWrapper.SaveConfigurationAsModified();
                }
            }
            catch (Exception ex)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $@"FixWebConfigForAzureAdAuthOrSamlAuth fails with {ex}");
            }
        }

        /// <summary>
        /// Takes the caller's modified flag and returns it ORed with its own changes, so one save
        /// covers both steps. Only the first rule that allows just the anonymous user "?" is
        /// removed.
        /// </summary>
        private bool FixWebConfigForExternalProvider(bool changedBefore)
        {
            bool wasModified = changedBefore;
            // must be None
            if (_webConfigurationWrapper.IsAuthenticationModeNotNone())
            {
                MeshLogger.Log(MeshLogger.Message.Information, $@"Change authentication mode to None.");
                _webConfigurationWrapper.SetAuthenticationModeToNone();
                wasModified = true;
            }

            // must remove the rule to allow anoymous user
            int authorizationRuleIndex1 = _webConfigurationWrapper.
                GetAuthorizationRuleIndexForAllowingAnonymousUser();
            if (authorizationRuleIndex1 >= 0)
            {
                MeshLogger.Log(MeshLogger.Message.Information, $@"Remove authorization rule for anonymous user.");
                _webConfigurationWrapper.RemoveAuthorizationRule(authorizationRuleIndex1);
                wasModified = true;
            }

            return wasModified;
        }

        /// <summary>
        /// Entries are split on CR after CRLF is normalised, so CR or CRLF separate lines. Each
        /// line splits at its first '=', with the key lowercased and the rest kept as the value:
        /// "Key=x=y" gives key "key" and value "x=y". Lines with no '=' or with '=' at position 0
        /// or 1 are skipped, which drops one-character keys.
        /// </summary>
        private Hashtable CreateWebSettingsHashTable(string settingsStr,
            string targetName2Value,
            out string httpsCertName)
        {
            httpsCertName = string.Empty;
            var webSettingsHashTable = new Hashtable();

            if (string.IsNullOrWhiteSpace(settingsStr))
            {
                return webSettingsHashTable;
            }

            var settings1 = settingsStr.Replace("\r\n", "\r").Split('\r');
            foreach (string t in settings1)
            {
                int index = t.IndexOf('=');
                if (index <= 1)
                {
                    continue;
                }

                string key = t.Substring(0, index).ToLower();
                string value = t.Substring(index + 1);
                string httpsCertNameLocal = SetSettingInHashTable(
                    webSettingsHashTable,
                    key,
                    value,
                    targetName2Value);
                // httpscert never enters the table; when several lines carry it, the last
                // non-blank value wins.
                if (!string.IsNullOrWhiteSpace(httpsCertNameLocal))
                {
                    httpsCertName = httpsCertNameLocal;
                }
            }

            // Runs after the loop so it sees every parsed key, including any swarm hashes already
            // supplied.
            SetSwarmServerCert(webSettingsHashTable);

            // These fixed entries are set last and overwrite same-named keys. Parsed keys are
            // lowercased and a default Hashtable compares keys case-sensitively, so a stored
            // "timeout" line stays as a separate entry beside "Timeout".
            webSettingsHashTable["ValidationSettings:UnobtrusiveValidationMode"] = "None";
            webSettingsHashTable["Timeout"] = "60";

            return webSettingsHashTable;
        }

        /// <summary>
        /// Writes one parsed entry into the table and returns a certificate name only for the
        /// httpscert key, otherwise empty. Example: "name=##HOSTNAME##-web" on machine SRV1 stores
        /// "SRV1-web"; name2 substitutes targetName2Value instead, and meshversion ignores the
        /// stored value and uses this assembly's version.
        /// </summary>
        private string SetSettingInHashTable(IDictionary settings,
            string key,
            string value,
            string targetName2Value)
        {
            string httpsCertName = string.Empty;

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }


            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            switch (key)
            {
                case "httpscert":
                    httpsCertName = value;
                    break;
                case "name":
                    settings[key] = value.Replace("##HOSTNAME##", Environment.MachineName);
                    break;
                case "name2":
                    settings[key] = value.Replace("##HOSTNAME##", targetName2Value);
                    break;
                case "meshversion":
                    settings[key] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    break;
                default:
                    // Keys are already lowercase, and the case-insensitive match in
                    // IsTargetSettingKeyIgnored still filters them out.
                    if (!IsTargetSettingKeyIgnored(key))
                    {
                        settings[key] = value;
                    }

                    break;
            }

            return httpsCertName;
        }

        /// <summary>
        /// Acts only when swarmservercert is present and neither hash key was supplied, so stored
        /// hashes are never overwritten. It loads the certificate from the settings store, adds its
        /// thumbprint and the hex form of its public key hash, then disposes the certificate
        /// object.
        /// </summary>
        private void SetSwarmServerCert(IDictionary settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            EmaUtils util = new EmaUtils();
            if (settings["swarmservercert"] == null ||
                settings["swarmservercerthash"] != null ||
                settings["swarmserverlonghash"] != null)
            {
                return;
            }

            if (!_emaSettings.GetSettings(
                "MeshSwarmServerCert",
                3,
                out string swarmServerCertStr,
                out _))
            {
                return;
            }

            var swarmServerCert = _emaSettings.CreateCertificateObjectFromCertString(swarmServerCertStr, false);
            if (swarmServerCert == null)
            {
                return;
            }

            settings["swarmservercerthash"] = swarmServerCert.Thumbprint;
            settings["swarmserverlonghash"] = util.ByteArrayToHex(util.GetCertPublicKeyHash(swarmServerCert));
            _emaSettings.DisposeCertificateObject(swarmServerCert);
        }

        /// <summary>
        /// Matches case-insensitively, so the lowercased keys from parsing are excluded from the
        /// table.
        /// </summary>
        private static bool IsTargetSettingKeyIgnored(string key)
        {
            return key.Equals("AzureAdTenantId", StringComparison.InvariantCultureIgnoreCase) ||
                   key.Equals("AzureAdClientId", StringComparison.InvariantCultureIgnoreCase) ||
                   key.Equals("AzureAdClientSecretValue", StringComparison.InvariantCultureIgnoreCase) ||
                   key.Equals("EnableAzureAuthNonInteractive", StringComparison.InvariantCultureIgnoreCase);
        }

        private void CreateSiteFolder(string siteFolderPath)
        {
            if (string.IsNullOrEmpty(siteFolderPath))
            {
                return;
            }

            if (!_fileSystemUtils.DirectoryExists(siteFolderPath))
            {
                _fileSystemUtils.CreateDirectory(siteFolderPath);
            }
        }

        /// <summary>
        /// Moves, not copies, the current web.config to a timestamped name in the same folder, so
        /// the template copy that follows never overwrites it; nothing happens when the file does
        /// not exist.
        /// </summary>
        private void BackupExistingWebConfigFile(string siteFolderPath, string configFilePath, string configFileName)
        {
            if (string.IsNullOrEmpty(siteFolderPath) ||
                string.IsNullOrEmpty(configFilePath) ||
                string.IsNullOrEmpty(configFileName) ||
                !_fileSystemUtils.FileExists(configFilePath))
            {
                return;
            }

            string configFileBackupName = $"{configFileName}.orig.{DateTime.Now:yyyy-MM-dd_hh-mm-ss}";
            string configFileBackupPath = Path.Combine(siteFolderPath, configFileBackupName);
            _fileSystemUtils.MoveFile(configFilePath, configFileBackupPath);
        }

        /// <summary>
        /// Copies the installer's "IIS8-Web.config" over web.config only when it exists under
        /// appStartupPath; otherwise no file is written here.
        /// </summary>
        private void CopyInstallerWebConfig(string appStartupPath, string configFilePath)
        {
            if (string.IsNullOrEmpty(appStartupPath) || string.IsNullOrEmpty(configFilePath))
            {
                return;
            }

            string installerConfigFileName = $"IIS8-Web.config";
            string installerConfigFilePath = Path.Combine(appStartupPath, installerConfigFileName);

            if (_fileSystemUtils.FileExists(installerConfigFilePath))
            {
                _fileSystemUtils.CopyFile(installerConfigFilePath, configFilePath);
            }
        }

        /// <summary>
        /// For Windows auth, rewrites the template's mode="None" authentication element into
        /// Windows mode plus an authorization block that allows "?", drops the now-orphaned closing
        /// tag and the impersonate element, then tells the site manager to enable Windows auth on
        /// the site. The site manager call happens even when the file is empty.
        /// </summary>
        private void SetupWindowsAuthIfNeeded(AuthType emaAuthType, string configFilePath)
        {
            if (emaAuthType != AuthType.WindowsAuthentication)
            {
                return;
            }

            string tgtFileContent = _fileSystemUtils.ReadAllTextFromFile(configFilePath);
            if (!string.IsNullOrEmpty(tgtFileContent))
            {
                tgtFileContent = tgtFileContent.Replace("<authentication mode=\"None\">",
                    "<authentication mode=\"Windows\" /><authorization><allow users=\"?\"/></authorization>");
                tgtFileContent = tgtFileContent.Replace("</authentication>", string.Empty);
                tgtFileContent = tgtFileContent.Replace("<identity impersonate=\"false\" />", string.Empty);

                _fileSystemUtils.WriteAllText(configFilePath, tgtFileContent);
            }

            _siteManager.SetAppHostToUseWindowsAuth(EmaWebSite);
        }

        /// <summary>
        /// Three independent text patches, each writing the file when it applies. The content
        /// variable carries each edit forward, so later writes include earlier ones.
        /// </summary>
        private void FixOldWebConfigContent(string configFilePath)
        {
            string tgtFileContent = _fileSystemUtils.ReadAllTextFromFile(configFilePath);
            if (string.IsNullOrEmpty(tgtFileContent))
            {
                return;
            }

            // about System.DirectoryServices.AccountManagement
            string compilationTag = "System.DirectoryServices.AccountManagement"; // ignore case
            // When AccountManagement is not referenced, it is inserted right after the
            // System.Messaging assembly entry; if that exact entry is absent the Replace changes
            // nothing, but the file is still written.
            if (tgtFileContent.IndexOf(compilationTag, StringComparison.OrdinalIgnoreCase) < 0)
            {
                // not found
                tgtFileContent = tgtFileContent.Replace("<add assembly=\"System.Messaging, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a\" />",
                    "<add assembly=\"System.Messaging, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a\" />\r\n        <add assembly=\"System.DirectoryServices.AccountManagement, Version=4.0.0.0, Culture=neutral, PublicKeyToken=B77A5C561934E089\"/>");

                _fileSystemUtils.WriteAllText(configFilePath, tgtFileContent);
            }

            // about Microsoft.Owin
            string assemblyTag = @"<assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">"; // ignore case
            // With no assemblyBinding element present, a runtime section with binding redirects
            // for Microsoft.Owin and Newtonsoft.Json is inserted just before the closing
            // configuration tag.
            if (tgtFileContent.IndexOf(assemblyTag, StringComparison.OrdinalIgnoreCase) < 0)
            {
                // not found
                tgtFileContent = tgtFileContent.Replace("</configuration>",
                    "   <runtime>\r\n" +
                    "    <assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\">\r\n" +
                    "      <dependentAssembly>\r\n" +
                    "        <assemblyIdentity name=\"Microsoft.Owin\" publicKeyToken=\"31bf3856ad364e35\" culture=\"neutral\" />\r\n" +
                    "        <bindingRedirect oldVersion=\"0.0.0.0-3.1.0.0\" newVersion=\"3.1.0.0\" />\r\n" +
                    "      </dependentAssembly>\r\n" +
                    "      <dependentAssembly>\r\n" +
                    "        <assemblyIdentity name=\"Newtonsoft.Json\" publicKeyToken=\"30ad4fe6b2a6aeed\" culture=\"neutral\" />\r\n" +
                    "        <bindingRedirect oldVersion=\"0.0.0.0-9.0.0.0\" newVersion=\"9.0.0.0\" />\r\n" +
                    "      </dependentAssembly>\r\n" +
                    "    </assemblyBinding>\r\n" +
                    "  </runtime>\r\n" +
                    "</configuration>");

                _fileSystemUtils.WriteAllText(configFilePath, tgtFileContent);
            }

            // remove the old forms authentication settings
            string authTag = @"<authentication mode=""Forms"">"; // ignore case
            // Forms authentication is turned into mode None and its forms element with that exact
            // login attribute set is removed.
            if (tgtFileContent.IndexOf(authTag, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // found
                tgtFileContent = tgtFileContent.Replace("<authentication mode=\"Forms\">",
                    "<authentication mode=\"None\">");
                tgtFileContent = tgtFileContent.Replace(
                    "<forms loginUrl=\"login.aspx\" timeout=\"60\" cookieless=\"UseCookies\" />",
                    string.Empty);

                _fileSystemUtils.WriteAllText(configFilePath, tgtFileContent);
            }
        }

        /// <summary>
        /// Requires both the URL Rewrite module and the "&lt;!-- URL Rewrite --&gt;" placeholder in
        /// the file; the placeholder is replaced by a generated rewrite section. Outbound rules
        /// blank the Server header, add HSTS when HTTPS is on and append SameSite to cookies; an
        /// inbound rule sends HTTP requests to HTTPS with a SeeOther redirect.
        /// </summary>
        private void SetupUrlRewriteIfNeeded(string configFilePath, AuthType authType)
        {
            if (!_siteManager.IsUrlRewriteInstalled())
            {
                return;
            }

            string tgtFileContent = _fileSystemUtils.ReadAllTextFromFile(configFilePath);
            if (!string.IsNullOrEmpty(tgtFileContent) &&
                tgtFileContent.IndexOf(@"<!-- URL Rewrite -->", StringComparison.Ordinal) >= 0)
            {
                var rewriteSb = new StringBuilder();
                rewriteSb.Clear();
                rewriteSb.AppendLine(@"<rewrite>");
                rewriteSb.AppendLine(@"  <outboundRules>");
                rewriteSb.AppendLine(@"    <rule name=""Remove Server in response header"" enabled=""true"">");
                rewriteSb.AppendLine(@"      <match serverVariable=""RESPONSE_SERVER"" pattern="".*"" />");
                rewriteSb.AppendLine(@"      <action type=""Rewrite"" value=""no value"" replace=""true"" />");
                rewriteSb.AppendLine(@"    </rule>");
                rewriteSb.AppendLine(@"    <rule name = ""Add HSTS header when HTTPS"" enabled = ""true"">");
                rewriteSb.AppendLine(@"      <match serverVariable=""RESPONSE_Strict_Transport_Security"" pattern="".*"" />");
                rewriteSb.AppendLine(@"      <conditions>");
                rewriteSb.AppendLine(@"        <add input=""{HTTPS}"" pattern=""on"" ignoreCase=""true"" />");
                rewriteSb.AppendLine(@"      </conditions>");
                rewriteSb.AppendLine(@"      <action type = ""Rewrite"" value=""max-age=31536000; includeSubDomains;"" />");
                rewriteSb.AppendLine(@"    </rule>");
                // The non-SAML branch makes every cookie SameSite=strict. The SAML branch gives
                // cookies whose name starts with "Saml2." SameSite=none; Secure and makes all
                // others strict; each rule's precondition skips cookies that already carry the
                // attribute, so values are not appended twice.
                if (authType != AuthType.SamlAuthentication)
                {
                    // Cookie policy (no support for the SAML login)
                    rewriteSb.AppendLine(@"    <rule name = ""Add SameSite to cookie"" preCondition = ""No SameSite in cookie"">");
                    rewriteSb.AppendLine(@"      <match serverVariable = ""RESPONSE_Set_Cookie"" pattern = "".*"" negate = ""false"" />");
                    rewriteSb.AppendLine(@"      <action type = ""Rewrite"" value = ""{R:0}; SameSite=strict"" />");
                    rewriteSb.AppendLine(@"      <conditions>");
                    rewriteSb.AppendLine(@"      </conditions>");
                    rewriteSb.AppendLine(@"    </rule>");
                    rewriteSb.AppendLine(@"    <preConditions>");
                    rewriteSb.AppendLine(@"      <preCondition name = ""No SameSite in cookie"">");
                    rewriteSb.AppendLine(@"        <add input = ""{RESPONSE_Set_Cookie}"" pattern = ""."" />");
                    rewriteSb.AppendLine(@"        <add input = ""{RESPONSE_Set_Cookie}"" pattern = ""; SameSite=strict"" negate = ""true"" />");
                    rewriteSb.AppendLine(@"      </preCondition>");
                    rewriteSb.AppendLine(@"    </preConditions>");
                }
                else
                {
                    rewriteSb.AppendLine(@"    <rule name = ""Add SameSite=none to Saml2 cookies"" preCondition = ""NoSameSiteNoneInSaml2Cookie"">");
                    rewriteSb.AppendLine(@"      <match serverVariable = ""RESPONSE_Set_Cookie"" pattern = "".*"" negate = ""false"" />");
                    rewriteSb.AppendLine(@"      <action type = ""Rewrite"" value = ""{R:0}; SameSite=none; Secure"" />");
                    rewriteSb.AppendLine(@"      <conditions>");
                    rewriteSb.AppendLine(@"        <add input = ""{RESPONSE_Set_Cookie}"" pattern = ""^Saml2\.[^=]*="" />");
                    rewriteSb.AppendLine(@"      </conditions>");
                    rewriteSb.AppendLine(@"    </rule>");
                    rewriteSb.AppendLine(@"    <rule name = ""Add SameSite=strict to non-Saml2 cookies"" preCondition = ""NoSameSiteStrictInOtherCookie"">");
                    rewriteSb.AppendLine(@"      <match serverVariable = ""RESPONSE_Set_Cookie"" pattern = "".*"" negate = ""false"" />");
                    rewriteSb.AppendLine(@"      <action type = ""Rewrite"" value = ""{R:0}; SameSite=strict"" />");
                    rewriteSb.AppendLine(@"      <conditions>");
                    rewriteSb.AppendLine(@"        <add input = ""{RESPONSE_Set_Cookie}"" pattern = ""^Saml2\.[^=]*="" negate = ""true"" />");
                    rewriteSb.AppendLine(@"      </conditions>");
                    rewriteSb.AppendLine(@"    </rule>");
                    rewriteSb.AppendLine(@"    <preConditions>");
                    rewriteSb.AppendLine(@"      <preCondition name = ""NoSameSiteNoneInSaml2Cookie"">");
                    rewriteSb.AppendLine(@"        <add input = ""{RESPONSE_Set_Cookie}"" pattern = ""."" />");
                    rewriteSb.AppendLine(@"        <add input = ""{RESPONSE_Set_Cookie}"" pattern = ""; SameSite=none"" negate = ""true"" />");
                    rewriteSb.AppendLine(@"      </preCondition>");
                    rewriteSb.AppendLine(@"      <preCondition name = ""NoSameSiteStrictInOtherCookie"">");
                    rewriteSb.AppendLine(@"        <add input = ""{RESPONSE_Set_Cookie}"" pattern = ""."" />");
                    rewriteSb.AppendLine(@"        <add input = ""{RESPONSE_Set_Cookie}"" pattern = ""; SameSite=strict"" negate = ""true"" />");
                    rewriteSb.AppendLine(@"      </preCondition>");
                    rewriteSb.AppendLine(@"    </preConditions>");
                }
                rewriteSb.AppendLine(@"  </outboundRules>");
                rewriteSb.AppendLine(@"  <rules>");
                rewriteSb.AppendLine(@"    <rule name=""redirect to https"" patternSyntax=""Wildcard"" stopProcessing=""true"">");
                rewriteSb.AppendLine(@"      <match url=""*"" />");
                rewriteSb.AppendLine(@"      <conditions logicalGrouping=""MatchAny"">");
                rewriteSb.AppendLine(@"        <add input=""{HTTPS}"" pattern=""off"" ignoreCase=""true"" />");
                rewriteSb.AppendLine(@"      </conditions>");
                rewriteSb.AppendLine(@"      <action type=""Redirect"" url=""https://{HTTP_HOST}{REQUEST_URI}"" redirectType=""SeeOther"" />");
                rewriteSb.AppendLine(@"    </rule>");
                rewriteSb.AppendLine(@"  </rules>");
                rewriteSb.AppendLine(@"</rewrite>");

                tgtFileContent = tgtFileContent.Replace("<!-- URL Rewrite -->", rewriteSb.ToString());
                _fileSystemUtils.WriteAllText(configFilePath, tgtFileContent);

                // A failed binding update is only logged; the rewritten file stays in place.
                if (!_siteManager.UpdateSiteBindingForHttpRedirect(EmaWebSite))
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, "Cannot update site binding for HTTP redirection.");
                }
            }
        }
    }
}
