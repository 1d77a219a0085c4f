/*
 * Exposes HTTP GET and PUT endpoints, under two route prefixes, that read and replace the settings
 * of six server kinds; every endpoint is limited to global administrators holding the tenant
 * manager scope. Each action passes a ServerName to one of two shared helpers. These helpers get a
 * settings object from the server factory, cast it to the matching public type and wrap it with a
 * name and a modification time, but security settings are returned without the wrapper. After a
 * successful write the controller can send restart messages on named channels, then writes an
 * audit entry and a debug log line. Web server writes first run extra checks on format, Entra ID
 * credentials and the SAML metadata URL, and collect failures in ModelState so the shared write
 * helper rejects the request before anything is stored.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Frameworks.MicrosoftGraph.Wrapper;
using MeshWebCore.WebApi.Frameworks.MicrosoftIdentity.Model;
using System.Web;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Both prefixes map to the same actions, so every route below answers under the versioned path
    /// and under the latest path.
    /// </summary>
    [RouteMultiPrefix("api/v14/serverSettings")]
    [RouteMultiPrefix("api/latest/serverSettings")]
    public class ServerSettingsController : ApiController
    {
        /// <summary>
        /// Resolves the caller's identity into a user id and name. Both helpers use the id for
        /// logging, and the write helper also uses it in the audit entry.
        /// </summary>
        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Turns a ServerName into an IServerSettings instance whose async get and set methods do
        /// the actual reading and storing.
        /// </summary>
        private readonly IServerFactory _serverFactory;
        /// <summary>
        /// Supplies the caller's URI, IP address and user agent and records the audit entry written
        /// after each successful update.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Used only by the Entra ID health probe. InitViaClientSecret reconfigures it before each
        /// check, so the most recent web server update decides its credentials.
        /// </summary>
        private readonly IMicrosoftGraphApi _microsoftGraphApi;
        /// <summary>
        /// Loads the stored Azure AD settings record and tests whether a URL is reachable, for the
        /// two web server validation checks.
        /// </summary>
        private readonly IAuthenticationTools _authenticationTools;
        #region Constructor
        /// <summary>
        /// The Graph and authentication dependencies are optional. When they are null the
        /// constructor builds default instances, so the health and SAML checks never call members
        /// on a null field.
        /// </summary>
        public ServerSettingsController(ICallerInfoHelper callerInfoHelper, IServerFactory serverFactory, IEmaAuditLogger emaAuditLogger,
            IMicrosoftGraphApi microsoftGraphApi = null, IAuthenticationTools authenticationTools = null)
        {
            _callerInfoHelper = callerInfoHelper;
            _serverFactory = serverFactory;
            _emaAuditLogger = emaAuditLogger;
            _microsoftGraphApi = microsoftGraphApi ?? new MicrosoftGraphApi();
            // The fallback AuthenticationTools is constructed with four null arguments. It is used
            // through GetAzureAdSettingsAsync and IsUrlReachable, and any exception from either is
            // turned into a ModelState error by the check methods below.
            _authenticationTools = authenticationTools ?? new AuthenticationTools(null, null, null, null);
        }

        /// <summary>
        /// This overload assigns no fields, so all five dependencies stay null for an instance
        /// created this way.
        /// </summary>
        public ServerSettingsController()
        {

        }
        #endregion

        #region Get
        /// <summary>
        /// Every GET action carries the same role and scope filters and delegates straight to
        /// GetServerSettingsAsync. ResponseType declares the documented payload type, which differs
        /// from the ServerSetting wrapper the helper actually returns for the first five kinds.
        /// </summary>
        [Route("ajaxServer")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(AjaxServerSetting))]
        public async Task<IHttpActionResult> GetAjaxServerSettings()
        {
            return await GetServerSettingsAsync(ServerName.AjaxServer);
        }

        [Route("manageabilityServer")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ManageabilityServerSetting))]
        public async Task<IHttpActionResult> GetManageabilityServerSettings()
        {
            return await GetServerSettingsAsync(ServerName.ManageabilityServer);
        }
        
        [Route("swarmServer")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(SwarmServerSetting))]
        public async Task<IHttpActionResult> GetSwarmServerSettings()
        {
            return await GetServerSettingsAsync(ServerName.SwarmServer);
        }

        [Route("webServer")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(WebServerSetting))]
        public async Task<IHttpActionResult> GetWebServerSettings()
        {
            return await GetServerSettingsAsync(ServerName.WebServer);
        }

        [Route("recoveryServer")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(RecoveryServerSetting))]
        public async Task<IHttpActionResult> GetRecoveryServerSettings()
        {
            return await GetServerSettingsAsync(ServerName.RecoveryServer);
        }
        
        /// <summary>
        /// Security settings are the one kind that GetServerSettingsAsync returns as the bare
        /// SecuritySettings object, which matches the declared ResponseType.
        /// </summary>
        [Route("securitySettings")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(SecuritySettings))]
        public async Task<IHttpActionResult> GetSecuritySettings()
        {
            return await GetServerSettingsAsync(ServerName.SecuritySetting);
        }
        #endregion

        #region Set
        /// <summary>
        /// The bool query parameter defaults to false and is forwarded as the restart flag. Only
        /// when it is true does SendRestartSignal post a restart message on this server's channel.
        /// </summary>
        [Route("ajaxServer")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(AjaxServerSetting))]
        public async Task<IHttpActionResult> SetAjaxServerSettings(AjaxServerPublicSettings serverSettings, bool restartEmaService = false)
        {
            return await SetServerSettingsAsync(ServerName.AjaxServer, serverSettings, restartEmaService);
        }

        [Route("manageabilityServer")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(ManageabilityServerSetting))]
        public async Task<IHttpActionResult> SetManageabilityServerSettings(
            ManageabilityServerPublicSettings serverSettings, bool restartEmaService = false)
        {
            return await SetServerSettingsAsync(ServerName.ManageabilityServer, serverSettings, restartEmaService);
        }

        [Route("swarmServer")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(SwarmServerSetting))]
        public async Task<IHttpActionResult> SetSwarmServerSettings(SwarmServerPublicSettings serverSettings,
            bool restartEmaService = false)
        {
            return await SetServerSettingsAsync(ServerName.SwarmServer, serverSettings, restartEmaService);
        }

        /// <summary>
        /// Here the flag is named syncWebSettings, but it plays the same role: when true it sends a
        /// restart message on the web server settings sync channel.
        /// </summary>
        [Route("webServer")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(WebServerSetting))]
        public async Task<IHttpActionResult> SetWebServerSettings(WebServerPublicSettings serverSettings,
            bool syncWebSettings = false)
        {
            // Checked here as well as in the shared helper, because the extra validation below
            // dereferences serverSettings.
            if (serverSettings == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // The call yields a four-part tuple: field errors keyed by name, the stored settings
            // before the change, whether an Azure AD check is needed, and whether SAML
            // authentication is in use.
            var validationResults = await serverSettings.ValidateExtraSettingFormatsAsync();
            var errorDictionary = validationResults.Item1;
            var originalSettings = validationResults.Item2;
            var hasUnhealthyAzureAd = validationResults.Item3;
            var isSamlAuth = validationResults.Item4;

            // These errors are only recorded here. SetServerSettingsAsync later sees ModelState as
            // invalid and returns BadRequest without writing.
            foreach (var error in errorDictionary)
            {
                ModelState.AddModelError(error.Key, error.Value);
            }

            // With neither flag set, the request goes straight to the write. The final call below
            // is identical, so the two flags only decide which extra checks can add ModelState
            // errors first.
            if (!hasUnhealthyAzureAd && !isSamlAuth)
            {
                return await SetServerSettingsAsync(ServerName.WebServer, serverSettings, syncWebSettings);
            }

            if (hasUnhealthyAzureAd)
            {
                // Both checks may run on the same request, and their errors accumulate under
                // separate keys ("AzureAdSettings" and "SamlSettings").
                await CheckAndAddAzureAdHealthErrorAsync(serverSettings);
            }

            if (isSamlAuth)
            {
                await CheckAndAddSamlUrlErrorAsync(serverSettings, originalSettings);
            }

            return await SetServerSettingsAsync(ServerName.WebServer, serverSettings, syncWebSettings);
        }

        [Route("recoveryServer")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(RecoveryServerSetting))]
        public async Task<IHttpActionResult> SetRecoveryServerSettings(
            RecoveryServerPublicSettings serverSettings, bool restartEmaService = false)
        {
            return await SetServerSettingsAsync(ServerName.RecoveryServer, serverSettings, restartEmaService);
        }

        /// <summary>
        /// Setting restartAllServers to true makes SendRestartSignal broadcast a restart message to
        /// all five server channels, not just one.
        /// </summary>
        [Route("securitySettings")]
        [HttpPut]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(SecuritySettings))]
        public async Task<IHttpActionResult> SetSecuritySettings(SecuritySettings securitySettings, bool restartAllServers = false)
        {
            return await SetServerSettingsAsync(ServerName.SecuritySetting, securitySettings, restartAllServers);
        }
        #endregion

        #region Helper Method
        /// <summary>
        /// Shared read path for all six GET endpoints. An ArgumentException from the factory or the
        /// store becomes 404, any other exception is logged with its stack trace and becomes 500.
        /// </summary>
        private async Task<IHttpActionResult> GetServerSettingsAsync(ServerName serverName)
        {
            // This runs before the try block, so the catch handlers have a user id to log with.
            // Because it sits outside the try, a failure here is not caught by this method.
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var serverSetting = new ServerSetting();
            try
            {
                // The factory instance is replaced by the result of GetServerSettingsAsync, and
                // that result is what the switch casts and the response carries.
                IServerSettings settings = _serverFactory.CreateServer(serverName);
                settings = await settings.GetServerSettingsAsync();

                serverSetting.Name = serverName.ToString();
                // Each case casts to the public type for that server. A name not listed leaves
                // Data null while Name and ModifiedOn are still set.
                switch (serverName)
                {
                    case ServerName.AjaxServer:
                        serverSetting.Data = (AjaxServerPublicSettings) settings;
                        break;
                    case ServerName.ManageabilityServer:
                        serverSetting.Data = (ManageabilityServerPublicSettings) settings;
                        break;
                    case ServerName.SwarmServer:
                        serverSetting.Data = (SwarmServerPublicSettings) settings;
                        break;
                    case ServerName.WebServer:
                        // For the web server, the Azure AD client secret is masked on the object
                        // before it is placed in the response.
                        serverSetting.Data = (WebServerPublicSettings)settings;
                        ((WebServerPublicSettings)serverSetting.Data).MaskAzureAdClientSecretValue();
                        break;
                    case ServerName.RecoveryServer:
                        serverSetting.Data = (RecoveryServerPublicSettings) settings;
                        break;
                    case ServerName.SecuritySetting:
                        serverSetting.Data = (SecuritySettings)settings;
                        break;
                }
                // Uses the LastModified value held by the loaded settings. The write path uses its
                // own timestamp instead.
                serverSetting.ModifiedOn = settings.LastModified;
            }
            catch (ArgumentException)
            {
                return NotFound();
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, $"Unexpected error trying to retrieve server settings list in {serverName} - Message: {e.Message} StackTrace: {e.StackTrace}");
                return InternalServerError();
            }

            WebApiLogger.GetNLogger(userInfo.userId).Debug($"Returning {serverName} settings list to client.");

            // Security settings are unwrapped so the body has the SecuritySettings shape. All
            // other kinds return the ServerSetting wrapper with its name and modification time.
            if (serverName == ServerName.SecuritySetting)
            {
                return Ok(serverSetting.Data as SecuritySettings);
            }
            return Ok(serverSetting);
        }

        /// <summary>
        /// Shared write path: reject null or invalid input, store, optionally signal a restart,
        /// build the response, then audit. Failed requests return before the audit step, so only
        /// successful updates are audited.
        /// </summary>
        private async Task<IHttpActionResult> SetServerSettingsAsync(ServerName serverName, IServerSettings serverSettings, bool restartSyncService)
        {
            // Captured before validation, so the audit entry's execution window also covers the
            // ModelState check and the store call.
            var execTimeStartUtc = DateTime.UtcNow;
            if (serverSettings == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // This also catches errors added by SetWebServerSettings and by model binding. Any of
            // them stops the request before the factory is called.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }
            
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            var serverSetting = new ServerSetting();
            var callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            try
            {
                // One timestamp is passed to the store and also reported as ModifiedOn. For
                // example, a write at 10:00:00.5 UTC returns exactly that value, not a later one
                // read back from storage.
                var lastModified = DateTime.UtcNow;
                IServerSettings settings = _serverFactory.CreateServer(serverName);
                settings = await settings.SetServerSettingsAsync(serverSettings, lastModified);
                
                // Runs only after SetServerSettingsAsync completes without throwing, so a rejected
                // or failed store sends no restart message.
                SendRestartSignal(serverName, restartSyncService);

                serverSetting.Name = serverName.ToString();
                switch (serverName)
                {
                    case ServerName.AjaxServer:
                        serverSetting.Data = (AjaxServerPublicSettings) settings;
                        break;
                    case ServerName.ManageabilityServer:
                        serverSetting.Data = (ManageabilityServerPublicSettings) settings;
                        break;
                    case ServerName.SwarmServer:
                        serverSetting.Data = (SwarmServerPublicSettings) settings;
                        break;
                    case ServerName.WebServer:
                        serverSetting.Data = (WebServerPublicSettings)settings;
                        ((WebServerPublicSettings)serverSetting.Data).MaskAzureAdClientSecretValue();
                        break;
                    case ServerName.RecoveryServer:
                        serverSetting.Data = (RecoveryServerPublicSettings) settings;
                        break;
                    case ServerName.SecuritySetting:
                        serverSetting.Data = (SecuritySettings)settings;
                        break;
                }
                serverSetting.ModifiedOn = lastModified;
            }
            catch (ArgumentException e)
            {
                // ValidSetting inspects the exception. If it accepts the exception, the setting is
                // treated as not found (404). Otherwise its Key and ErrorMessage become a
                // ModelState error and the response is 400 with that ModelState.
                if (!IsValidSetting(e))
                {
                    return BadRequest(ModelState);
                }
                return NotFound();
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, $"Unexpected error trying to update server settings list in {serverName} - Message: {e.Message} StackTrace: {e.StackTrace}");
                return InternalServerError();
            }

            // The audit action defaults to NoAction for any ServerName not listed, so such a write
            // is still audited, just without a specific edit action.
            var logAction = MeshServersCommon.MeshDatabase.LogEventAction.NoAction;
            switch (serverName)
            {
                case ServerName.AjaxServer:
                    logAction = MeshServersCommon.MeshDatabase.LogEventAction.EditAjaxServerSettings;
                    break;
                case ServerName.ManageabilityServer:
                    logAction = MeshServersCommon.MeshDatabase.LogEventAction.EditManageabilityServerSettings;
                    break;
                case ServerName.SwarmServer:
                    logAction = MeshServersCommon.MeshDatabase.LogEventAction.EditSwarmServerSettings;
                    break;
                case ServerName.WebServer:
                    logAction = MeshServersCommon.MeshDatabase.LogEventAction.EditWebServerSettings;
                    break;
                case ServerName.RecoveryServer:
                    logAction = MeshServersCommon.MeshDatabase.LogEventAction.EditRecoveryServerSettings;
                    break;
                case ServerName.SecuritySetting:
                    logAction = MeshServersCommon.MeshDatabase.LogEventAction.EditSecuritySettings;
                    break;
            }

            // audit log
            await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = logAction,
                Uri = callerInfo.Uri,

                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.SERVERSETTINGS,
                ResourceName = $"Set {serverName.ToString()} Settings",

                CallerId = userInfo.userId,
                CallerName = userInfo.userName,
                CallerIpAddress = callerInfo.CallerIPAddress,
                CallerUserAgent = callerInfo.CallerUserAgent,
                Event = $"{serverName} Settings were updated.",

                ExecutionStartTimeUtc = execTimeStartUtc,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // Logged only after the audit call has completed.
            WebApiLogger.GetNLogger(userInfo.userId).Debug($"Updated {serverName} settings list successfully.");

            // Mirrors the read path: security settings are unwrapped, every other kind returns the
            // wrapper.
            if (serverName == ServerName.SecuritySetting)
            {
                return Ok(serverSetting.Data as SecuritySettings);
            }
            return Ok(serverSetting);
        }

        /// <summary>
        /// Returns true when ValidSetting accepts the exception. On false, the model error is
        /// already recorded, so the caller can return ModelState directly.
        /// </summary>
        private bool IsValidSetting(ArgumentException e)
        {
            var validSetting = new ValidSetting();
            if (validSetting.IsValidSetting(e))
            {
                return true;
            }
            ModelState.AddModelError(validSetting.Key, validSetting.ErrorMessage);
            return false;
        }

        /// <summary>
        /// Maps each server kind to the name of its message channel and sends one serialized
        /// Restart signal. The SecuritySetting case broadcasts to all five channels and returns
        /// early.
        /// </summary>
        private void SendRestartSignal(ServerName serverName, bool isEnabled)
        {
            if (!isEnabled)
            {
                return;
            }
            
            // Starts empty, so a ServerName missing from the switch sends nothing thanks to the
            // guard below.
            var syncService = string.Empty;
            switch (serverName)
            {
                case ServerName.AjaxServer:
                    syncService = "AjaxServerSignal";
                    break;
                case ServerName.ManageabilityServer:
                    syncService = "ManageabilityServerSignal";
                    break;
                case ServerName.SwarmServer:
                    syncService = "SwarmServerSignal";
                    break;
                case ServerName.WebServer:
                    syncService = "WebServerSettingsSyncSignal";
                    break;
                case ServerName.RecoveryServer:
                    syncService = "RecoveryServerSignal";
                    break;
                case ServerName.SecuritySetting:
                    SendRestartSignalToAll();
                    return;
            }
            
            if (!string.IsNullOrEmpty(syncService))
            {
                // The message manager comes from the global configuration singleton, not from
                // constructor injection.
                var messageManager = WebApiGlobalConfiguration.Singleton.MessageManager;
                messageManager.SendMessage(syncService, 
                    messageManager.ConvertToByteArray(MeshWebCore.WebApi.Models.SystemSignals.Restart));
            }
        }

        /// <summary>
        /// Serializes the Restart signal once and sends the same byte array on the five channels
        /// used individually above, one after another.
        /// </summary>
        private void SendRestartSignalToAll()
        {
            var messageManager = WebApiGlobalConfiguration.Singleton.MessageManager;
            var restartMessage = messageManager.ConvertToByteArray(MeshWebCore.WebApi.Models.SystemSignals.Restart);
            
            messageManager.SendMessage("SwarmServerSignal", restartMessage);
            messageManager.SendMessage("AjaxServerSignal", restartMessage);
            messageManager.SendMessage("ManageabilityServerSignal", restartMessage);
            messageManager.SendMessage("RecoveryServerSignal", restartMessage);
            messageManager.SendMessage("WebServerSettingsSyncSignal", restartMessage);
        }
        
        /// <summary>
        /// Decides whether the submitted Azure AD credentials differ from the stored record. A
        /// secret equal to the asterisk string counts as unchanged. For example, same tenant and
        /// client with the asterisk secret gives false, while a new tenant id gives true whatever
        /// the secret is.
        /// </summary>
        private static bool IsAzureAdHealthCheckNeeded(WebServerPublicSettings serverSettings, AzureAdSettings azureAdSettings)
        {
            // A missing stored record or missing submission means no check, so no Azure AD error
            // can be added in that case.
            if (serverSettings == null || azureAdSettings == null) return false;

            return serverSettings.AzureAdTenantId != azureAdSettings.TenantId ||
                   serverSettings.AzureAdClientId != azureAdSettings.ClientId ||
                   (serverSettings.AzureAdClientSecretValue != azureAdSettings.ClientSecretValue &&
                    serverSettings.AzureAdClientSecretValue != "****************************************");
        }

        /// <summary>
        /// Configures the Graph client with the submitted tenant and client ids. The secret is the
        /// stored one when the asterisk string was submitted, otherwise the submitted one. Any
        /// exception, including one from initialization, is reported as unhealthy.
        /// </summary>
        private async Task<bool> IsAzureAdHealthyAsync(WebServerPublicSettings serverSettings, AzureAdSettings azureAdSettings)
        {
            if (serverSettings == null || azureAdSettings == null) return false;
            try
            {
                _microsoftGraphApi.InitViaClientSecret(serverSettings.AzureAdTenantId, serverSettings.AzureAdClientId,
                    serverSettings.AzureAdClientSecretValue == "****************************************"
                        ? azureAdSettings.ClientSecretValue
                        : serverSettings.AzureAdClientSecretValue);
                return await _microsoftGraphApi.IsAzureAdHealthyAsync();
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSamlUrlCheckNeeded(WebServerPublicSettings newSettings, WebServerSettings originalSettings)
        {
            // A null, empty or whitespace-only new URL skips the check entirely, so clearing the
            // metadata URL is never probed.
            if (newSettings == null || originalSettings == null || newSettings.SamlIdpMetadataUrl == null) 
                return false;
            
            if (string.IsNullOrEmpty(newSettings.SamlIdpMetadataUrl.Trim()))
                return false;

            // The new and stored metadata URLs are compared after trimming, so whitespace-only
            // edits skip the reachability check. A null stored URL counts as different. Any
            // exception here reaches the caller's catch and is reported as "not reachable".
            return newSettings.SamlIdpMetadataUrl.Trim() != ((WebServerPublicSettings)originalSettings).SamlIdpMetadataUrl?.Trim();
        }

        /// <summary>
        /// Loads the stored Azure AD record and probes Graph only when the credentials changed. The
        /// same "AzureAdSettings" error is recorded whether the probe fails or loading the record
        /// throws.
        /// </summary>
        private async Task CheckAndAddAzureAdHealthErrorAsync(WebServerPublicSettings serverSettings)
        {
            try
            {
                var azureAdSettingsRecord = await _authenticationTools.GetAzureAdSettingsAsync();

                var isAzureAdHealthCheckNeeded = IsAzureAdHealthCheckNeeded(serverSettings, azureAdSettingsRecord);

                bool isHealthy = false;
                if (isAzureAdHealthCheckNeeded)
                {
                    isHealthy = await IsAzureAdHealthyAsync(serverSettings, azureAdSettingsRecord);
                }

                // When the credentials are unchanged, isHealthy stays false but no error is added,
                // because both conditions must hold.
                if (isAzureAdHealthCheckNeeded && !isHealthy)
                {
                    ModelState.AddModelError("AzureAdSettings", "Unable to successfully validate Entra ID (Azure AD) settings");
                }
            }
            catch (Exception)
            {
                ModelState.AddModelError("AzureAdSettings", "Unable to successfully validate Entra ID (Azure AD) settings");
            }
        }

        /// <summary>
        /// Runs only when the trimmed metadata URL differs from the stored one. It first requires
        /// an absolute http or https URI, then checks reachability. Each outcome adds at most one
        /// "SamlSettings" error.
        /// </summary>
        private async Task CheckAndAddSamlUrlErrorAsync(WebServerPublicSettings newSettings, WebServerSettings originalSettings)
        {
            try
            {
                if (IsSamlUrlCheckNeeded(newSettings, originalSettings))
                {
                    var samlUrl = newSettings.SamlIdpMetadataUrl.Trim();
                    
                    // Validate URL format and scheme
                    if (!Uri.TryCreate(samlUrl, UriKind.Absolute, out var uri) || 
                        (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    {
                        ModelState.AddModelError("SamlSettings", "SAML metadata URL must be a valid HTTP or HTTPS URL.");
                        return;
                    }

                    // The reachability probe is delegated to the authentication tools and is
                    // reached only for a well-formed http or https URL.
                    var isReachable = await _authenticationTools.IsUrlReachable(samlUrl);
                    if (!isReachable)
                    {
                        ModelState.AddModelError("SamlSettings", "SAML metadata URL is not reachable.");
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including one from the comparison or the probe, is reported with
                // the same not-reachable message as a failed probe.
                ModelState.AddModelError("SamlSettings", "SAML metadata URL is not reachable.");
            }
        }
        #endregion
    }
}
