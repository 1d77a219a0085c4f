/*
 * Provides create, list, read, update and delete endpoints for a tenant's WiFi setups, each
 * reachable under both the api/v14/wifiSetups and api/latest/wifiSetups prefixes. Each action
 * resolves the caller through the caller-info helper and passes the caller's tenant id to the
 * repository. The private helpers at the end map between the API models (WifiSetupNew, WifiSetup)
 * and the WiFiSetup entity. Writes keep setup names unique per tenant, clear whichever credential
 * the key management protocol does not use, and record an audit entry only after the repository
 * call succeeds. In the single-item lookups, failures whose message contains "Unexpected
 * exception" become 500 responses and other failures become 404.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Linq;

using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.Controllers
{
    //F#458623 added a route with prefix api/v14 for backwards compatibility
    [RouteMultiPrefix("api/v14/wifiSetups")]
    [RouteMultiPrefix("api/latest/wifiSetups")]
    public class WifiSetupsController : ApiController
    {
        private const int defaultPageSize = 20;
        private const int defaultOffSet = 0;
        private const int maxPageSize = 100;

        private readonly ICallerInfoHelper _callerInfoHelper;
        /// <summary>
        /// Repository for WiFi setup rows; every call here passes the caller's tenant id except
        /// DeleteWiFiSetup, which takes only the id and runs after a tenant-scoped GetById has
        /// found the row.
        /// </summary>
        private readonly MeshWebCore.WebApi.Models.Repositories.IWifiSetupRepository _wifiRepositoryRepository;
        /// <summary>
        /// Writes the audit entries for create, edit and delete, and extracts the request URI, IP
        /// address and user agent for them.
        /// </summary>
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Captured when the controller is constructed and used as ExecutionStartTimeUtc in every
        /// audit entry, with the end time taken at the moment of logging.
        /// </summary>
        private readonly DateTime execStartTime;

        public WifiSetupsController(MeshWebCore.WebApi.Models.Repositories.IWifiSetupRepository wifiSetupRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger)
        {
            _wifiRepositoryRepository = wifiSetupRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            execStartTime = DateTime.UtcNow;
        }

        // POST: api/wifiSetups
        /// <summary>
        /// Adds a WIfiSetup to the database.
        /// </summary>
        /// <param name="postedWifiSetup">The WifiSetup object that will be added</param>
        /// <returns>The WifiSetup with the id assigned by the database</returns>
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.WifiSetup))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Post(MeshWebCore.WebApi.Models.WifiSetupNew postedWifiSetup)
        {
            // A null body is rejected before ModelState is consulted, with a 400 carrying the
            // MODEL_CANNOT_BE_NULL_400 error text.
            if (postedWifiSetup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Trimming before the name lookup makes names that differ only in surrounding
            // whitespace count as the same name; the trimmed value is also what gets stored and
            // audited.
            postedWifiSetup.SetupName = postedWifiSetup.SetupName.Trim();
             
            CallerUserInfo userInfo = this._callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            // Builds a new entity with SetupId 0 and the caller's tenant id; tenantId.Value throws
            // if the caller has no tenant, and that throw happens outside the try block.
            var mappedWifiSetup = GetMappedWifiSetupNew(postedWifiSetup, userInfo);

            try
            {
                //-Check if the exists a wifisetup with the same name
                //-Erase the _802_1_SetupLookupKey or Passphrase depending KeyManagementProtocol
                var wifiSetupFromDb = _wifiRepositoryRepository.GetWiFiSetup(userInfo.tenantId.Value, mappedWifiSetup.SetupName);
                // A successful lookup by tenant and name means the name is already taken in this
                // tenant, so the request gets 409 Conflict and nothing is saved.
                if (wifiSetupFromDb.Success)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.WIFISETUP_NAME_CONFLICT_409).ToString()));
                }
                    // Only the credential that fits the protocol is kept: the PSK protocols drop
                    // the 802.1x lookup key and the 802.1x protocols drop the passphrase. Any
                    // other protocol keeps both fields as sent.
                    if (mappedWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK || mappedWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK)
                    {
                        mappedWifiSetup._802_1_SetupLookupKey = null;
                       
                    }
                    else if (mappedWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAIEEE802_1 || mappedWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2IEEE802_1)
                    {
                        mappedWifiSetup.Passphrase = null;
                    }

                // A null id argument makes this an insert, while Put passes the route id for an
                // update; on success Result holds the id that gets copied into SetupId below.
                var addResult = _wifiRepositoryRepository.AddUpdateWiFiSetup(mappedWifiSetup, userInfo.tenantId.Value, null, userInfo.userId);
                // A failed save returns a bare 400 without the repository message, and no audit
                // entry is written.
                if (!addResult.Success)
                {
                    return BadRequest();
                }

                // Result is unboxed directly to int, so a successful save must return a boxed int.
                mappedWifiSetup.SetupId = (int)addResult.Result;

                // Add to audit log
                var callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Logged only after a successful save, so a conflict or a failed save leaves no
                // audit trace.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                    Action = MeshServersCommon.MeshDatabase.LogEventAction.NewWiFiSetup,
                    TenantId = userInfo.tenantId,
                    Uri = callerInfo.Uri,
                    ResourceId = mappedWifiSetup.SetupId.ToString(),
                    ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.WIFISETUP,
                    ResourceName = postedWifiSetup.SetupName,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = "Created WiFi Setup '" + postedWifiSetup.SetupName + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // The response is built from the saved entity, so the client gets the new id and,
                // through the helper, a stored passphrase only as an empty string.
                MeshWebCore.WebApi.Models.WifiSetup model = GetMappedWifiSetupFromDBObjectToModel(mappedWifiSetup);

                return Ok(model);
            }
            catch (Exception e)
            {
                // Only the exception message is logged here, without the stack trace.
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                return InternalServerError();
            }
        }

        // GET: api/wifiSetups
        /// <summary>
        /// Gets all the WifiSetups from the database.
        /// </summary>
        /// <remarks>Only SuperUsers, TenantAdmins or TenantUsers can use this method</remarks>
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<MeshWebCore.WebApi.Models.WifiSetup>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.GlobalAdministrator,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.TenantManager,
            CC_ScopeEnum.EndpointManager
        )]
        public IHttpActionResult GetCollection()
        {
            List<MeshWebCore.WebApi.Models.WifiSetup> result = null;

            //User information
            CallerUserInfo userInfo = this._callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            try
            {
                // The whole tenant's list is loaded in one call; no paging is applied.
                OperationResult getAllWifiSetupsResult = _wifiRepositoryRepository.GetAll(userInfo.tenantId.Value);
                // Only failures whose message contains "Unexpected exception" count as server
                // errors; any other failure falls through and returns whatever Result holds.
                if (!getAllWifiSetupsResult.Success && getAllWifiSetupsResult.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(userInfo.userId)
                        .Error(String.Format("Error occured while getting the wifi setups:{0}", getAllWifiSetupsResult.Message));
                    return InternalServerError();
                }
                // Result is cast straight to the API model list, so no entity-to-model mapping is
                // applied here, unlike GetById; a null Result is returned through Ok as it stands.
                result = (List<MeshWebCore.WebApi.Models.WifiSetup>)getAllWifiSetupsResult.Result;
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e, "Unexpected failure getting all the wifi setups from repository.");
                return InternalServerError();
            }

            return Ok(result);
        }

        // GET: api/wifiSetups/{wifiSetupId?}
        /// <summary>
        /// Gets a WifiSetup from the database.
        /// </summary>
        /// <param name="wifiSetupId">The desired WifiSetupId</param>
        /// <remarks>Only SuperUsers, TenantAdmins or TenantUsers can use this method</remarks>
        [Route("{wifiSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.WifiSetup))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.GlobalAdministrator,
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser
        )]
        [ScopeAuthorizationFilter(
            CC_ScopeEnum.TenantManager,
            CC_ScopeEnum.EndpointManager
        )]
        public IHttpActionResult GetById(int wifiSetupId)
        {
            // Ids of zero or below are rejected with 400 before the caller is resolved or the
            // repository is touched.
            if (wifiSetupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ID_INVALID).ToString());
            }

            //User information
            CallerUserInfo userInfo = this._callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            WiFiSetup dbItem = new WiFiSetup();

            try
            {
                // The caller's tenant id is passed with the id. A non-success whose message does
                // not contain "Unexpected exception" is answered with 404, and one that does
                // contain it gets 500.
                OperationResult getWifiSetupResult = _wifiRepositoryRepository.GetById(wifiSetupId, userInfo.tenantId.Value);
                if (!getWifiSetupResult.Success && getWifiSetupResult.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(String.Format("Error occured while getting the wifi setup By Id{0}:{1}", wifiSetupId, getWifiSetupResult.Message));
                    return InternalServerError();
                }
                if (!getWifiSetupResult.Success)
                {
                    return NotFound();
                }
                // Mapped through the helper, so a stored passphrase comes back as an empty string
                // and never as its value.
                MeshWebCore.WebApi.Models.WifiSetup model = GetMappedWifiSetupFromDBObjectToModel((WiFiSetup)getWifiSetupResult.Result);

                return Ok(model);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error("Error GetById Wifi Setup: " + e.Message);
                return InternalServerError();
            }
        }

        // PUT: api/wifiSetups/{wifiSetupId?}
        /// <summary>
        /// Edits a WifiSetup
        /// </summary>
        /// <param name="wifiSetupId">The Id of the WifiSetupId that will be edited.</param>
        /// <param name="putWifiSetup">The WifiSetup object that will be edited.</param>
        [Route("{wifiSetupId?}")]
        [HttpPut()]
        [ResponseType(typeof(MeshWebCore.WebApi.Models.WifiSetup))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Put(int wifiSetupId, [FromBody] MeshWebCore.WebApi.Models.WifiSetup putWifiSetup)

        {
            // Route id and body are checked first; later the body's own WifiSetupId must equal the
            // route id.
            if (wifiSetupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ID_INVALID).ToString());
            }

            if (putWifiSetup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Starts true and is set false when the passphrase is null or whitespace, so false
            // below means the request carries no passphrase.
            bool isPassphraseEmpty = true;

            // The unused credential is cleared before validation, so for the 802.1x protocols the
            // passphrase is already null when it is tested on the next lines.
            if (putWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK || putWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK)
            {
                putWifiSetup._802_1_SetupLookupKey = null;
                
            }
            else if (putWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAIEEE802_1 || putWifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2IEEE802_1)
            {
                putWifiSetup.Passphrase = null;
            }

            // Example: WPA2PSK with Passphrase "   " leaves the flag false, and so does any 802.1x
            // protocol, because the passphrase was just set to null.
            if (string.IsNullOrWhiteSpace(putWifiSetup.Passphrase))
            {
                isPassphraseEmpty = false;       
            }

            // When validation fails for a request without a passphrase, the errors are tolerated
            // only if every failing entry holds exactly the one error "Passphrase cannot be
            // empty". Any other error, or more than one error on an entry, returns 400, and with a
            // passphrase present any validation error returns 400.
            if (putWifiSetup == null || !ModelState.IsValid)
            {

                if (!isPassphraseEmpty)
                {
                    foreach (var key in ModelState.Values)
                    {
                        // Example: an entry whose only error is "Passphrase cannot be empty"
                        // passes, an entry with no errors passes, and that same passphrase error
                        // alongside a second error fails.
                        if (key.Errors.Count > 1 || (key.Errors.Count == 1 && key.Errors[0].ErrorMessage != "Passphrase cannot be empty"))
                        {
                            return BadRequest(ModelState);
                        }
                    }

                    
                }
                else
                {
                    return BadRequest(ModelState);
                }
            }

            // A body id that differs from the route id is answered with 404, not 400.
            if (putWifiSetup.WifiSetupId != wifiSetupId)
            {
                return NotFound();
            }

            // Trimmed before the name-conflict check, as in Post.
            putWifiSetup.SetupName = putWifiSetup.SetupName.Trim();

            // The caller is resolved only after all request checks have passed.
            CallerUserInfo userInfo = this._callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            // Builds the entity from the body, with SetupId from the body and TenantId from the
            // caller rather than from the body's TenantId.
            var mappedwifiSetup = GetMappedWifiSetup(putWifiSetup, userInfo);

            try
            {
                // A conflict is a setup in the tenant with the same name and a different SetupId,
                // so saving a setup under its own current name is allowed.
                var wifiSetupFromDb = _wifiRepositoryRepository.GetWiFiSetup(userInfo.tenantId.Value, mappedwifiSetup.SetupName);
                if (wifiSetupFromDb.Success && ((WiFiSetup)wifiSetupFromDb.Result).SetupId != mappedwifiSetup.SetupId)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.WIFISETUP_NAME_CONFLICT_409).ToString()));
                }

                // The stored row is loaded so its protocol can be compared and, for a PSK update
                // without a passphrase, its stored passphrase reused.
                OperationResult getWifiSetupResult = _wifiRepositoryRepository.GetById(wifiSetupId, userInfo.tenantId.Value);
                if (!getWifiSetupResult.Success && getWifiSetupResult.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(String.Format("Error occured while getting the wifi setup By Id{0}:{1}", wifiSetupId, getWifiSetupResult.Message));
                    return InternalServerError();
                }
                if (!getWifiSetupResult.Success)
                {
                    return NotFound();
                }
                WiFiSetup dbItemFromGet = (WiFiSetup)getWifiSetupResult.Result;
                
                // Switching a setup from an 802.1x protocol to PSK leaves no stored passphrase to
                // reuse, because 802.1x saves here clear it. The posted passphrase is therefore
                // checked with CheckPassphraseValid, and a non-empty message becomes the 400 body.
                if (dbItemFromGet.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAIEEE802_1 || dbItemFromGet.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2IEEE802_1)
                {
                    if (mappedwifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK || mappedwifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK)
                    {
                        string res = mappedwifiSetup.CheckPassphraseValid();
                        if (res != string.Empty)
                        {
                            return BadRequest(res);
                        }

                    }
                }
                // GET responses return a stored passphrase as an empty string. A PSK update that
                // carries no passphrase therefore gets the stored one copied in, so sending back a
                // fetched model keeps the existing secret.
                if (mappedwifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPAPSK || mappedwifiSetup.KeyManagementProtocol == WiFiSetup.AuthenticationMethod.WPA2PSK)
                { 
                    if (!isPassphraseEmpty)
                    {
                        mappedwifiSetup.Passphrase = dbItemFromGet.Passphrase;
                    }
                }

                // Passing wifiSetupId makes the repository update that row instead of inserting
                // one; Result is again unboxed to int and written back as SetupId.
                var addResult = _wifiRepositoryRepository.AddUpdateWiFiSetup(mappedwifiSetup, userInfo.tenantId.Value, wifiSetupId, userInfo.userId);
                if (!addResult.Success)
                {
                    return BadRequest();
                }

                mappedwifiSetup.SetupId = (int)addResult.Result;


                // Add to audit log
                var callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                // Same audit shape as Post, with the EditWiFiSetup action and the trimmed name.
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                    Action = MeshServersCommon.MeshDatabase.LogEventAction.EditWiFiSetup,
                    TenantId = userInfo.tenantId,
                    Uri = callerInfo.Uri,
                    ResourceId = mappedwifiSetup.SetupId.ToString(),
                    ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.WIFISETUP,
                    ResourceName = putWifiSetup.SetupName,
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = callerInfo.CallerIPAddress,
                    CallerUserAgent = callerInfo.CallerUserAgent,
                    Event = "Modified WiFi Setup '" + putWifiSetup.SetupName + "'",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow,
                });

                // A passphrase copied from the stored row still goes back to the client only as an
                // empty string, because of the helper mapping.
                MeshWebCore.WebApi.Models.WifiSetup model = GetMappedWifiSetupFromDBObjectToModel(mappedwifiSetup);

                return Ok(model);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(e.Message);
                return InternalServerError();
            }
                        
        }

        // DELETE: api/wifiSetups/{wifiSetupId?}
        [Route("{wifiSetupId?}")]
        [HttpDelete()]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Delete(int wifiSetupId)
        {

            // Same id rule as GetById and Put: zero or negative ids get 400.
            if (wifiSetupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.WIFISETUP_ID_INVALID).ToString());
            }

            CallerUserInfo userInfo = this._callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            // The setup is loaded first, both to answer 404 for an id not found in the tenant and
            // to keep its name for the audit entry after the row is gone.
            OperationResult getWifiSetupResult = _wifiRepositoryRepository.GetById(wifiSetupId, userInfo.tenantId.Value);
            if (!getWifiSetupResult.Success && getWifiSetupResult.Message.Contains("Unexpected exception"))
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(String.Format("Error occured while getting the wifi setup By Id{0}:{1}", wifiSetupId, getWifiSetupResult.Message));
                return InternalServerError();
            }
            if (!getWifiSetupResult.Success)
            {
                return NotFound();
            }

            // A setup still referenced by an AMT profile is not deleted. Unless this is an
            // "Unexpected exception" failure, Result is cast to bool, so it must hold a boxed
            // bool.
            OperationResult checkWifiSetupLinkedToAMTProfileResult = _wifiRepositoryRepository.CheckWifiSetupLinkedToAMTProfile(wifiSetupId, userInfo.tenantId.Value);
            if (!checkWifiSetupLinkedToAMTProfileResult.Success && checkWifiSetupLinkedToAMTProfileResult.Message.Contains("Unexpected exception"))
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(String.Format("Error occured while check if wifiSetupId {0} is linked to AMT Profile: {1}", wifiSetupId, checkWifiSetupLinkedToAMTProfileResult.Message));
                return InternalServerError();
            }
            // A linked setup gets 409 with WIFISETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409, and
            // the refused attempt is logged as an error.
            if ((bool)checkWifiSetupLinkedToAMTProfileResult.Result)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(String.Format("Error occured while trying to delete wifiSetupId {0} because is linked to existing AMT Profile", wifiSetupId));
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.WIFISETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409).ToString()));
            }

            // Takes only the id; the tenant-scoped GetById above has already confirmed the row
            // belongs to the caller's tenant.
            OperationResult deleteWifiSetupResult = _wifiRepositoryRepository.DeleteWiFiSetup(wifiSetupId);
            
            if (!deleteWifiSetupResult.Success)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(String.Format("Error occured while deleting the wifi setup By Id{0}:{1}", wifiSetupId, deleteWifiSetupResult.Message));
                return InternalServerError();
            }

            // The entity read before deletion supplies the id and name for the audit record.
            WiFiSetup dbItem = (WiFiSetup)getWifiSetupResult.Result;

            // Add to audit log
            var callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            _emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = MeshServersCommon.MeshDatabase.LogEventAction.DeleteWiFiSetup,
                TenantId = userInfo.tenantId,
                Uri = callerInfo.Uri,
                ResourceId = dbItem.SetupId.ToString(),
                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.WIFISETUP,
                ResourceName = dbItem.SetupName,
                CallerId = userInfo.userId,
                CallerName = userInfo.userName,
                CallerIpAddress = callerInfo.CallerIPAddress,
                CallerUserAgent = callerInfo.CallerUserAgent,
                Event = "Deleted WiFi Setup '" + dbItem.SetupName + "'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            });



            // Success returns 204 with no body.
            return this.StatusCode(HttpStatusCode.NoContent);
        }


        #region Helpers
        /// <summary>
        /// Maps the update model to an entity. SetupId comes from the body, which Put has already
        /// checked against the route id, and TenantId always comes from the caller.
        /// </summary>
        private static WiFiSetup GetMappedWifiSetup(MeshWebCore.WebApi.Models.WifiSetup postedwifiSetup, CallerUserInfo userInfo)
        {
            return new WiFiSetup()
            {
                SetupId = postedwifiSetup.WifiSetupId,
                TenantId = userInfo.tenantId.Value,
                SetupName = postedwifiSetup.SetupName,
                Priority = postedwifiSetup.Priority,
                SSID = postedwifiSetup.SSID,
                EncryptionAlgorithm = postedwifiSetup.EncryptionAlgorithm,
                KeyManagementProtocol = postedwifiSetup.KeyManagementProtocol,
                Passphrase = postedwifiSetup.Passphrase,
                _802_1_SetupLookupKey = postedwifiSetup._802_1_SetupLookupKey,
            };


        }
        /// <summary>
        /// Mapping for creation: SetupId is fixed at 0 until the repository assigns one, and
        /// TenantId comes from the caller.
        /// </summary>
        private static WiFiSetup GetMappedWifiSetupNew(MeshWebCore.WebApi.Models.WifiSetupNew postedwifiSetup, CallerUserInfo userInfo)
        {
            return new WiFiSetup()
            {
                SetupId = 0,
                TenantId = userInfo.tenantId.Value,
                SetupName = postedwifiSetup.SetupName,
                SSID = postedwifiSetup.SSID,
                Priority = postedwifiSetup.Priority,
                EncryptionAlgorithm = postedwifiSetup.EncryptionAlgorithm,
                KeyManagementProtocol = postedwifiSetup.KeyManagementProtocol,
                Passphrase = postedwifiSetup.Passphrase,
                _802_1_SetupLookupKey = postedwifiSetup._802_1_SetupLookupKey,
            };
        }
        /// <summary>
        /// Converts an entity to the API model for responses. Passphrase becomes an empty string
        /// when one is stored and null otherwise, so the client can tell whether a secret exists
        /// without seeing it. TenantId is converted to a string.
        /// </summary>
        private static MeshWebCore.WebApi.Models.WifiSetup GetMappedWifiSetupFromDBObjectToModel(WiFiSetup dbObject)
        {

            MeshWebCore.WebApi.Models.WifiSetup model = new MeshWebCore.WebApi.Models.WifiSetup()
            {
                WifiSetupId = dbObject.SetupId,
                SetupName = dbObject.SetupName,
                Priority = dbObject.Priority,
                TenantId = dbObject.TenantId.ToString(),
                SSID = dbObject.SSID,
                EncryptionAlgorithm = dbObject.EncryptionAlgorithm,
                KeyManagementProtocol = dbObject.KeyManagementProtocol,
                Passphrase = dbObject.Passphrase == null ? null : "",
                _802_1_SetupLookupKey = dbObject._802_1_SetupLookupKey != null ? (int?)dbObject._802_1_SetupLookupKey : null,
            };       

            return model;
        }

        #endregion Helpers
    }
}
