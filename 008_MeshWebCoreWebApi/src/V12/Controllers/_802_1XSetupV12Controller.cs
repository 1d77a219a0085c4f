#nullable enable annotations
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.code.Manageability.AMT.Repositories;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshWebCore.WebApi.V12.Models.IEEE8021x_Settings;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Version 1.2 endpoints for 802.1X setups. Every lookup and write is scoped to the caller's
    /// tenant id, except the certificate authority list. Writes are limited to the administrator
    /// role or mps scope; reads also admit the remote-user roles or amt scope.
    /// </summary>
    [RouteMultiPrefix("api/v12/802_1XSetups")]
    public class _802_1XSetupV12Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly I802_1Repository _802_1Repository;
        private readonly IWifiSetupRepository _wifiRepositoryRepository;
        private readonly IAMTProfileRepository _amtProfileRepository;
        private readonly ICertificateAuthorityRepository _certificateAuthorityRepository;
        private readonly ICertificateManager _certificateManager;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly DateTime execStartTime;

        public _802_1XSetupV12Controller(ICallerInfoHelper callerInfoHelper
                                        , I802_1Repository _802_1Repository
                                        , IWifiSetupRepository wifiSetupRepository
                                        , IAMTProfileRepository amtProfilesRepository
                                        , ICertificateAuthorityRepository certificateAuthorityRepository
                                        , IEmaAuditLogger emaAuditLogger
                                        , ICertificateManager certificateManager
                                        )
        {
            this._callerInfoHelper = callerInfoHelper;
            this._802_1Repository = _802_1Repository;
            this._wifiRepositoryRepository = wifiSetupRepository;
            this._amtProfileRepository = amtProfilesRepository;
            this._certificateAuthorityRepository = certificateAuthorityRepository;
            this._certificateManager = certificateManager;
            this._emaAuditLogger = emaAuditLogger;
            // Web API creates a controller per request, so this marks when handling of the request
            // started. The audit entries use it as ExecutionStartTimeUtc and take the end time
            // just before logging.
            this.execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Adds a new 802.1X setup.
        /// </summary>
        /// <remarks>
        ///
        /// If the specified setup name already exists, a conflict HTTP status code will be returned.
        /// 
        /// EXAMPLE 802.1X request body (further explanation below):
        /// 
        /// {
        ///  "SetupName": "string",
        ///   "Data": {
        ///    "ServerCertificateNameComparisonOption": 0,
        ///    "ServerCertificateName": "string",
        ///    "AuthenticationProtocol": 0,
        ///    "PXETimeoutInSeconds": 1,
        ///    "AvailableInS0": 0,
        ///    "ADIntegrationSettings": {
        ///      "OrganizationUnit: "string",
        ///      "SecurityGroups": [
        ///         "string", ...]
        ///      }
        ///   "ClientAuthenticationSettings": {
        ///    "ClientCertificateSettings": {
        ///     "Source": 0,
        ///     "Thumbprint": "string",
        ///     "CAName": "string",
        ///     "Template": "string"
        ///    },
        ///    "CommonNamesOption": "0",
        ///    "CommonNames": [],
        ///    "DesignatedSubjectCN": 0
        ///    },
        ///    "RootCertificateSettings": {
        ///    "Source": 0,
        ///    "Thumbprint": "string",
        ///    "CAName": "string"
        ///    },
        ///    "Enabled": 0
        ///   }
        ///  }
        ///
        /// 
        /// The mandatory JSON properties are the following:
        /// 
        /// SetupName                                   802.1X setup name. This field can vary from 1 to 190 characters long, and can only contain alphanumeric, space, dash and under_score characters.
        /// AuthenticationProtocol                      Authentication Protocol.
        /// PXETimeoutInSeconds                         PXE Timeout in seconds. Valid values are 0 to 120 seconds.
        /// AvailableInS0                               If set (the value 1), user can connect to domain even when the device is in S0.
        /// RootCertificateSettings                     Information related to the Root Certificate used as Trusted Certification Authority.
        /// RootCertificateSettings.Source              Specifies how to add Root Certificate. Specify "NotUsed" to skip configuring a Root Certificate (if the authentication protocol is 
        ///                                             different from EAP-PEAP MS-CHAP V2), View to specify the details to reference a Root Certificate already present in the device's
        ///                                             certificate store, or New to specify the contents of a second root certificate to be stored in the device.
        /// 
        /// The optional JSON properties are the following:
        /// ServerCertificateNameComparisonOption       Option to select which field of the certificate to use for comparison with ServerCertificateNameComparison value:
        ///                                             <br></br>    
        ///                                             <br></br>    0 - Compare with Server certificate Common Name (CN). It needs to match exactly, including case.
        ///                                             <br></br>    1 - Compare with domain in Server certificate Subject Alternative Name (SAN). It needs to match exactly, including case.
        ///                                             <br></br>    2 - Compare with string that the CN in the server certificate must end with. (Note that the CN always contains the FQDN of the server, 
        ///                                                             like example.company.com, and so for example, "company.com" would match that server certificate if the option with value 2 was requested).
        /// 
        /// ServerCertificateName                       If ServerCertificateNameComparisonOption is 0 or 1, it needs to be the exact name and 
        ///                                             it will be validated by the device. If ServerCertificateNameComparisonOption has 2, it can be the whole domain name or a portion at the end of it.
        ///                                             If not supplied, credentials will be used only to validate that the certificate chain is valid.
        /// ADIntegrationSettings.OrganizationUnit      Active Directory OrganizationUnit (OU) distinguishing name.
        /// ADIntegrationSettings.SecurityGroups        List of Active Directory security groups. There can be at most 4 security groups, and each security
        ///                                             group is a domain name - like "mydomain.com".
        /// ClientAuthenticationSettings                Settings used to identify the method to authorize the connection using client certificates.
        /// ClientCertificateSettings.Source 
        ///     and ClientCertificateSettings fields    Specifies whether (only if AuthenticationProtocol is not EAP-PEAP MS-CHAP V2) to add a Client Certificate. Specify "View" to specify the details to reference a 
        ///                                             client certificate already present in the device's certificate store;; choose "New" to specify the contents of a client certificate to be stored in the device; and "Generated"
        ///                                             to request the device ask the server to generate a new client certificate.
        /// CommonNamesOption                           Select how the CC will validate credentials during authentication: <br></br>
        ///                                             0 - LDAP Lookup: Value (see CommonNames definition below) will be looked up using LDAP request to validate against credentials 
        ///                                                   (available only for ALL certificate Source options except "GeneratedCertificate").
        /// CommonNames                                 List of common names left to the discretion of the customer (the CertificateDesignatedSubjectCN node (see IEEE8021x_Settings model below) 
        ///                                             indicates which Common Name within the list provided the organization wishes to test).
        /// DesignatedSubjectCN                         CommonName type used for validation.
        /// Enabled                                     When set to 0 (Disabled), no 802.1X profile will be updated on AMT devices. When set to 1, the 802.1X profile enabled flag for applicable AMT devices will 
        ///                                             be enabled or disabled depending on whether the device 
        ///                                             <br></br>•	supports 802.1X, and 
        ///                                             <br></br>•	the 802.1X device setup status is either "NotSetup" or "SetupByRPS".
        ///
        /// Notes:
        /// - If ServerCertificateNameComparisonOption or ServerCertificateName are not specified, the behavior will be to compare against whatever information is 
        ///   found within the certificate. E.g.: if within the certificate we find a valid domain with the semantics required above, then this will be accepted as a match.
        /// - If none of the ADIntegrationSettings.OrganizationUnit or ADIntegrationSettings.SecurityGroups is specified, the profile will not be AD integrated and will thus 
        ///   not check the AD attributes.
        /// - The enumerations in this documentation describe the possible values for the corresponding enumeration fields to be specified in the request - e.g.: for "Source", 
        ///   enumerations define the possible string values that need to be supplied in the request (such as "NotUsed", or "New"). Currently the response returns the corresponding 
        ///   numeric values rather than the string values (e.g.: "0" or "2"). The reason for mentioning the return numeric values in these enumerations is to allow future 
        ///   support of either numeric or textual values in the response while maintaining backwards compatibility (meaning, the numeric values should continue to be 
        ///   returned as they are indicated in this documentation).
        /// </remarks>
        /// <param name="posted802_1XSetup">Data for the 802.1X setup that needs to be created.</param>
        /// <response code="200">Ok. Returns the 802.1X setup that was added.</response>
        /// <response code="400">Bad Request. Returns bad request if the request contains an invalid 802.1X setup configuration, or if setup name contains invalid characters.</response>
        /// <response code="401">Unauthorized. Authentication wasn't provided.</response>
        /// <response code="403">Forbidden. Requires a user with Admin role to access this endpoint, or a device access token with MPS scope.</response>
        /// <response code="409">Conflict. Returns a conflict HTTP status code if an 802.1X setup with the specified name already exists.</response>
        /// <response code="500">Internal Server Error. If an unexpected error occurs.</response>
        [Obsolete] // Do not use; only honor existing behavior in this old API, but do not extend support for new features.
        [BuiltInRoleAuthorizationFilter(new RolesRepository.RoleEnum[] { RolesRepository.RoleEnum.TenantAdministrator })]
        [ScopeAuthorizationFilter(new CC_ScopeEnum[] { CC_ScopeEnum.TenantManager })]
        [Route("")]
        [HttpPost]
        [ResponseType(typeof(_802_1XSetupDTO))]
        public IHttpActionResult AddSetup(_802_1XSetupDTO posted802_1XSetup)
        {
            // A missing body binds as null. It is checked before the protocol test, which reads
            // Data.
            if (posted802_1XSetup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Validate authentication protocol. Only PEAP-MSCHAP V2 (or an unset value) is accepted ---DO NOT ADD SUPPORT FOR EXTENDING THIS PROTOCOL ENUM IN LEGACY API VERSION 1.2.---
            if (posted802_1XSetup.Data is not null && posted802_1XSetup.Data.AuthenticationProtocol != 0 && posted802_1XSetup.Data.AuthenticationProtocol != _8021x_Protocol.EAP_PEAP_MSCHAP_V2)
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_PROTOCOL_INVALID_400).ToString());
            }

            // Runs after the protocol check, so a request with an unsupported protocol gets the
            // protocol-specific error code even when other fields also fail model validation.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Trimmed after model validation, so the length and character rules apply to the
            // untrimmed name. The duplicate check and the stored name use the trimmed one, so "
            // Lab " and "Lab" collide.
            posted802_1XSetup.SetupName = posted802_1XSetup.SetupName.Trim();

            // The caller is expected to carry a tenant id. Every repository call and the mapping
            // below read tenantId.Value inside the try, so a caller without one ends as 500.
            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                _802_1Setup _802_1Setup = GetMapped802_1Setup(posted802_1XSetup, callerUserInfo);
                _802_1Setup.ValidationStatus status = _802_1Setup.Validate();
                if (status != _802_1Setup.ValidationStatus.OK)
                {
                    return MapValidationStatusToHttpError(status);
                }

                // The conflict needs both a successful lookup and a returned entity. A failed
                // lookup does not stop the request; it goes on to AddOrUpdate.
                OperationResult operationResult = _802_1Repository.Get802_1SetupByTenantIdAndName(callerUserInfo.tenantId!.Value
                                                                                                     , _802_1Setup.SetupName);
                if (operationResult.Success && operationResult.Result != null)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict
                                                                     , ExtendedError.Create(ErrorCode._802_1X_SETUP_NAME_CONFLICT_409).ToString()));
                }

                operationResult = _802_1Repository.AddOrUpdate(_802_1Setup
                                                             , callerUserInfo.userId);
                // A failed store is rethrown so the catch logs the repository message and returns
                // 500.
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                // The entity was mapped with id 0. The id the repository assigned comes back in
                // Result and has to render as an integer; otherwise int.Parse throws after
                // AddOrUpdate has reported success, and the request ends as 500.
                _802_1Setup.SetupId = int.Parse(operationResult.Result!.ToString()!);
                _802_1XSetupDTO return802_1XSetup = GetMapped802_1XSetupDTO(_802_1Setup
                                                                          , returnPasswordDecrypted: true);

                // The audit entry is written only after the setup is stored. An exception from the
                // audit logger still lands in the catch below and returns 500.
                HttpCallerInfo callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                                {
                                    Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi
                                  , Action = MeshServersCommon.MeshDatabase.LogEventAction.New802_1xSetup
                                  , TenantId = callerUserInfo.tenantId
                                  , Uri = callerInfo.Uri
                                  , ResourceId = _802_1Setup.SetupId.ToString()
                                  , ResourceType = MeshServersCommon.MeshDatabase.LogResourceType._802_1XSETUP
                                  , ResourceName = _802_1Setup.SetupName
                                  , CallerId = callerUserInfo.userId
                                  , CallerName = callerUserInfo.userName
                                  , CallerIpAddress = callerInfo.CallerIPAddress
                                  , CallerUserAgent = callerInfo.CallerUserAgent
                                  , Event = "Created 802.1X Setup '" + _802_1Setup.SetupName + "'"
                                  , ExecutionStartTimeUtc = execStartTime
                                  , ExecutionEndTimeUtc = DateTime.UtcNow
                                });
                return Ok(return802_1XSetup);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(ex.Message);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Gets the collection of 802.1X setups in the system.
        /// </summary>
        /// <response code="200">Ok. Returns a (possibly empty) collection of 802.1X setups.</response>
        /// <response code="401">Unauthorized. Authentication wasn't provided.</response>
        /// <response code="403">Forbidden. Requires a user with Admin, Remote User or Remote User Plus role, or a device access token with MPS or AMT scope.</response>
        /// <response code="500">Internal Server Error. If an unexpected error occurs.</response>
        [Obsolete] // Do not use; only honor existing behavior in this old API, but do not extend support for new features.
        [BuiltInRoleAuthorizationFilter(new RolesRepository.RoleEnum[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter(new CC_ScopeEnum[] { CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager })]
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<_802_1XSetupSummary>))]
        public IHttpActionResult GetSetupsCollection()
        {
            // Starts empty, so a tenant with no setups gets an empty array rather than null.
            List<_802_1XSetupSummary> _802_1XSetupsToReturn = [];
            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // On success Result has to be a List<_802_1Setup>. A null or another type throws
                // inside the try and yields 500.
                OperationResult operationResult = _802_1Repository.Get802_1SetupsByTenant(callerUserInfo.tenantId!.Value);
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                ((List<_802_1Setup>)operationResult.Result!).ForEach((setup) =>
                {
                    // The summary carries the tenant id as a string.
                    _802_1XSetupsToReturn.Add(new _802_1XSetupSummary {
                                                                        SetupId = setup.SetupId
                                                                      , SetupName = setup.SetupName
                                                                      , TenantId = setup.TenantId.ToString()
                    });
                });
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(ex, "Unexpected failure getting all the 802.1X setups from repository.");
                return InternalServerError();
            }

            return Ok(_802_1XSetupsToReturn);
        }

        /// <summary>
        /// Gets the 802.1X setup with the specified id.
        /// </summary>
        /// <param name="_802_1XSetupId">Id of the requested 802.1X setup.</param>
        /// <response code="200">Ok. Returns the requested 802.1X setup.</response>
        /// <response code="400">Bad Request. Returns bad request if specified setup id is invalid.</response>
        /// <response code="401">Unauthorized. Authentication wasn't provided.</response>
        /// <response code="403">Forbidden. Requires a user with Admin, Remote User or Remote User Plus role, or a device access token with MPS or AMT scope.</response>
        /// <response code="404">Not Found. If an 802.1X setup with the specified id was not found.</response>
        /// <response code="500">Internal Server Error. If an unexpected error occurs.</response>
        [Obsolete] // Do not use; only honor existing behavior in this old API, but do not extend support for new features.
        [BuiltInRoleAuthorizationFilter(new RolesRepository.RoleEnum[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter(new CC_ScopeEnum[] { CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager })]
        [Route("{_802_1XSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(_802_1XSetupDTO))]
        public IHttpActionResult GetSetupById(int _802_1XSetupId)
        {
            // Ids of zero or below are rejected before any lookup, so they give 400 rather than
            // 404.
            if (_802_1XSetupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());
            }
            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The lookup is scoped to the caller's tenant. A setup belonging to another tenant
                // comes back as null and yields 404.
                OperationResult operationResult = _802_1Repository.Get802_1SetupById(_802_1XSetupId
                                                                                   , callerUserInfo.tenantId!.Value);
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                // A successful lookup with no entity is not an error. Only a failed operation is
                // rethrown and becomes 500.
                if (operationResult.Result == null)
                {
                    return NotFound();
                }

                _802_1Setup setup = (_802_1Setup)operationResult.Result;
                _802_1XSetupDTO return802_1XSetup = GetMapped802_1XSetupDTO(setup
                                                                          , returnPasswordDecrypted: false);
                return Ok(return802_1XSetup); 
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(ex, "Unexpected failure getting an 802.1X setup by ID from repository.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Updates the 802.1X setup with the specified id.
        /// </summary>
        /// <remarks>
        /// 
        /// PUT operations replace the target resource in its entirety.
        /// 
        /// The value of SetupId field specified in the request object body must match the value in the URI, or be omitted (0), in which case the value in the URI is used.
        /// The setup name may not be the name of another existing 802.1X setup.
        /// 
        /// </remarks>
        /// <param name="put802_1XSetup">The updated 802.1X setup.</param>
        /// <param name="_802_1XSetupId">Id of the 802.1X setup to update.</param>
        /// <response code="200">Ok. Returns the updated 802.1X setup.</response>
        /// <response code="400">Bad Request. Returns bad request if the request contains an invalid 802.1X setup configuration, invalid setup id, or if setup name contains invalid characters.</response>
        /// <response code="401">Unauthorized. Authentication wasn't provided.</response>
        /// <response code="403">Forbidden. Requires a user with Admin role to access this endpoint, or a device access token with MPS scope.</response>
        /// <response code="404">Not Found. If an 802.1X setup with the specified id was not found.</response>
        /// <response code="409">Conflict. Returns a conflict HTTP status code if an action violates a conflicting constraint, if the 802.1X setup has a different setup id than the specified id, or if an 802.1X setup with the specified name already exists.</response>
        /// <response code="500">Internal Server Error. If an unexpected error occurs.</response>
        [Obsolete] // Do not use; only honor existing behavior in this old API, but do not extend support for new features.
        [BuiltInRoleAuthorizationFilter(new RolesRepository.RoleEnum[] { RolesRepository.RoleEnum.TenantAdministrator })]
        [ScopeAuthorizationFilter(new CC_ScopeEnum[] { CC_ScopeEnum.TenantManager })]
        [Route("{_802_1XSetupId?}")]
        [HttpPut]
        [ResponseType(typeof(_802_1XSetupDTO))]
        public IHttpActionResult UpdateSetup(int _802_1XSetupId, [FromBody] _802_1XSetupDTO put802_1XSetup)
        {
            if (_802_1XSetupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());
            }

            if (put802_1XSetup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Validate authentication protocol. Only PEAP-MSCHAP V2 (or an unset value) is accepted. (Do not extend the legacy 1.2 API version with new support or protocol values.)
            if (put802_1XSetup.Data is not null && put802_1XSetup.Data.AuthenticationProtocol != 0 && put802_1XSetup.Data.AuthenticationProtocol != _8021x_Protocol.EAP_PEAP_MSCHAP_V2)
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_PROTOCOL_INVALID_400).ToString());
            }

            // Same order as in AddSetup: the protocol-specific error wins over general model-state
            // errors.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            if (put802_1XSetup.SetupId == 0)
            {
                // Allow the request to provide no setup id, and post the one specified in the URL with the request.
                // But if the setup id is in the request must match the id specified in the URL
                put802_1XSetup.SetupId = _802_1XSetupId;
            }
            else if (put802_1XSetup.SetupId != _802_1XSetupId)
            {
                // A non-zero body id that differs from the URI id is refused before anything is
                // looked up, e.g. URI 5 with body id 7.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict
                                                                 , ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_CONFLICT_409).ToString()));
            }

            // Trimmed after model validation, as in AddSetup, so the name rules see the untrimmed
            // value.
            put802_1XSetup.SetupName = put802_1XSetup.SetupName.Trim();
            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Passing true keeps the id on the mapped entity, so AddOrUpdate targets the
                // existing record instead of creating a new one.
                _802_1Setup updatePending802_1Setup = GetMapped802_1Setup(put802_1XSetup
                                                                        , callerUserInfo
                                                                        , true);
                _802_1Setup.ValidationStatus status = updatePending802_1Setup.Validate();
                if (status != _802_1Setup.ValidationStatus.OK)
                {
                    return MapValidationStatusToHttpError(status);
                }

                // The trimmed name is looked up within the caller's tenant. A match conflicts only
                // when it belongs to a different setup id, so saving a setup under its own current
                // name passes. Because this runs before the existence check below, an unknown id
                // whose name collides with another setup gets 409 rather than 404.
                OperationResult operationResult = _802_1Repository.Get802_1SetupByTenantIdAndName(callerUserInfo.tenantId!.Value
                                                                                                , updatePending802_1Setup.SetupName);
                if (operationResult.Success && operationResult.Result != null &&
                   ((_802_1Setup)operationResult.Result).SetupId != updatePending802_1Setup.SetupId)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict
                                                                     , ExtendedError.Create(ErrorCode._802_1X_SETUP_NAME_CONFLICT_409).ToString()));
                }

                // Tenant-scoped existence check. AddOrUpdate below is reached only for an id that
                // exists in the caller's tenant, so an id from another tenant yields 404.
                operationResult = _802_1Repository.Get802_1SetupById(_802_1XSetupId
                                                                   , callerUserInfo.tenantId!.Value);
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                if (operationResult.Result == null)
                {
                    return NotFound();
                }

                operationResult = _802_1Repository.AddOrUpdate(updatePending802_1Setup
                                                             , callerUserInfo.userId);
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                // Built from the mapped entity rather than re-read from the repository. The
                // response therefore shows the request after mapping: trimmed names, upper-case
                // thumbprints, and no client settings for PEAP MS-CHAP V2.
                _802_1XSetupDTO return802_1XSetup = GetMapped802_1XSetupDTO(updatePending802_1Setup
                                                                          , returnPasswordDecrypted: true);

                HttpCallerInfo callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi
                    , Action = MeshServersCommon.MeshDatabase.LogEventAction.Edit802_1xSetup
                    , TenantId = callerUserInfo.tenantId
                    , Uri = callerInfo.Uri
                    , ResourceId = updatePending802_1Setup.SetupId.ToString()
                    , ResourceType = MeshServersCommon.MeshDatabase.LogResourceType._802_1XSETUP
                    , ResourceName = updatePending802_1Setup.SetupName
                    , CallerId = callerUserInfo.userId
                    , CallerName = callerUserInfo.userName
                    , CallerIpAddress = callerInfo.CallerIPAddress
                    , CallerUserAgent = callerInfo.CallerUserAgent
                    , Event = "Updated 802.1X Setup '" + updatePending802_1Setup.SetupName + "'"
                    , ExecutionStartTimeUtc = execStartTime
                    , ExecutionEndTimeUtc = DateTime.UtcNow
                });
                return Ok(return802_1XSetup);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(ex, "Unexpected failure updating an 802.1X setup in repository.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Deletes the 802.1X setup with the specified id.
        /// </summary>
        /// <param name="_802_1XSetupId">Id of the 802.1X setup to delete.</param>
        /// <response code="204">No Content. Returns empty response with success status code.</response>
        /// <response code="400">Bad Request. Returns bad request if an invalid 802.1X setup id is specified.</response>
        /// <response code="401">Unauthorized. Authentication wasn't provided.</response>
        /// <response code="403">Forbidden. Requires a user with Admin role to access this endpoint, or a device access token with MPS scope.</response>
        /// <response code="404">Not Found. If an 802.1X setup with the specified id was not found.</response>
        /// <response code="409">Conflict. Returns a conflict HTTP status code if an action violates a conflicting constraint, if there is a reference to the 802.1X setup in another entity.</response>
        /// <response code="500">Internal Server Error. If an unexpected error occurs.</response>
        [Obsolete] // Do not use; only honor existing behavior in this old API, but do not extend support for new features. 
        [BuiltInRoleAuthorizationFilter(new RolesRepository.RoleEnum[] { RolesRepository.RoleEnum.TenantAdministrator })]
        [ScopeAuthorizationFilter(new CC_ScopeEnum[] { CC_ScopeEnum.TenantManager })]
        [Route("{_802_1XSetupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        public IHttpActionResult DeleteSetup(int _802_1XSetupId)
        {
            if (_802_1XSetupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ID_INVALID_400).ToString());
            }

            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Read first so a missing setup gives 404 before the link checks run, and so its
                // name is at hand for the audit entry.
                OperationResult operationResult = _802_1Repository.Get802_1SetupById(_802_1XSetupId
                                                                                   , callerUserInfo.tenantId!.Value);
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                if (operationResult.Result == null)
                {
                    return NotFound();
                }

                // Kept from before the removal so the audit entry can still report the deleted
                // setup's id and name.
                _802_1Setup _802_1Setup = (_802_1Setup)operationResult.Result;

                // Links are checked Wi-Fi first, then AMT profile, so when both exist the Wi-Fi
                // conflict code is returned. On success the result is cast to bool, so the
                // repository has to return a boxed bool.
                operationResult = _wifiRepositoryRepository.CheckIf802_1XSetupIsLinkedToWifiSetup(_802_1XSetupId, callerUserInfo.tenantId!.Value);
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                if ((bool)operationResult.Result!)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict
                                                                     , ExtendedError.Create(ErrorCode._802_1X_SETUP_STILL_LINKED_TO_WIFISETUP_CONFLICT_409).ToString()));
                }

                // Reached only when no Wi-Fi setup references this setup.
                operationResult = _amtProfileRepository.CheckIf802_1XSetupIsLinkedToAMTProfile(_802_1XSetupId, callerUserInfo.tenantId!.Value);
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                if ((bool)operationResult.Result!)
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict
                                                                     , ExtendedError.Create(ErrorCode._802_1X_SETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409).ToString()));
                }

                // RemoveById takes no tenant id. Tenant ownership was established by the
                // tenant-scoped lookup at the top of this method, which has to stay ahead of this
                // call.
                operationResult = _802_1Repository.RemoveById(_802_1XSetupId);
                if (!operationResult.Success)
                {
                    throw new Exception(operationResult.Message);
                }

                // The audit entry is written only after the removal succeeded.
                HttpCallerInfo callerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
                _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                                {
                                    Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi
                                  , Action = MeshServersCommon.MeshDatabase.LogEventAction.Delete802_1xSetup
                                  , TenantId = callerUserInfo.tenantId
                                  , Uri = callerInfo.Uri
                                  , ResourceId = _802_1Setup.SetupId.ToString()
                                  , ResourceType = MeshServersCommon.MeshDatabase.LogResourceType._802_1XSETUP
                                  , ResourceName = _802_1Setup.SetupName
                                  , CallerId = callerUserInfo.userId
                                  , CallerName = callerUserInfo.userName
                                  , CallerIpAddress = callerInfo.CallerIPAddress
                                  , CallerUserAgent = callerInfo.CallerUserAgent
                                  , Event = "Deleted 802.1X Setup '" + _802_1Setup.SetupName + "'"
                                  , ExecutionStartTimeUtc = execStartTime
                                  , ExecutionEndTimeUtc = DateTime.UtcNow
                                });

                // Success returns 204 with no body.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(ex, "Unexpected failure deleting an 802.1X setup in repository.");
                return InternalServerError();
            }
        }

        /// <summary>
        /// Gets the collection of Root Certificate Authorities and related information that are currently registered in the repository.
        /// </summary>
        /// <remarks>
        /// Client API users will call this function in order to retrieve a list of Certificate Authority FQDNs 
        /// and corresponding certificate templates that are usable for Client certificate generation.
        /// Response will look like: 
        /// 
        ///[
        ///  {
        ///    "CAFullName": "CA1.domain.example\\MyCAName",
        ///    "IsRoot": true,
        ///    "CertificateTemplates": [
        ///      "MyTemplate",
        ///      "MyTemplate2"
        ///    ]
        ///  },
        ///  {
        ///    "CAFullName": "DomainSubordinate1.domain.example\\MyOtherCAName",
        ///    "IsRoot": false,
        ///    "CertificateTemplates": [
        ///      "MyTemplate3",
        ///      "MyTemplate4",
        ///      "MyTemplate5"
        ///    ]
        ///  }
        ///]
        /// </remarks>
        /// <response code="200">Ok. Returns a (possibly empty) collection of Certificate Authorities registered for the domain where the EST services are installed.</response>
        /// <response code="401">Unauthorized. Authentication wasn't provided.</response>
        /// <response code="403">Forbidden. Requires a user with Admin role to access this endpoint, or a device access token with MPS scope.</response>
        /// <response code="500">Internal Server Error. If an unexpected error occurs.</response>
        [Obsolete] // Do not use; only honor existing behavior in this old API, but do not extend support for new features. 
        [BuiltInRoleAuthorizationFilter(new RolesRepository.RoleEnum[] { RolesRepository.RoleEnum.TenantAdministrator })]
        [ScopeAuthorizationFilter(new CC_ScopeEnum[] { CC_ScopeEnum.TenantManager })]
        [Route("CertificateAuthorities")]
        [HttpGet]
        [ResponseType(typeof(List<CertificateAuthoritySummary>))]
        public IHttpActionResult GetCAInDomain()
        {
            // Starts empty, so a domain with no certificate authorities gives an empty array.
            List<CertificateAuthoritySummary> CertificateAuthoritiesToReturn = [];
            CallerUserInfo callerUserInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Not tenant-scoped: the list comes from the domain's certificate authorities. The
                // caller info is used only for the failure log.
                foreach (MeshServersCommon.code.AD.CertificateAuthority ca in _certificateAuthorityRepository.GetCertificateAuthoritiesInDomain())
                {
                    CertificateAuthoritiesToReturn.Add(new CertificateAuthoritySummary
                    {
                        CAFullName = ca.DNSName + "\\" + ca.CAName
                        ,
                        CertificateTemplates = ca.Templates
                        ,
                        IsRoot = ca.IsRoot
                    });
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(ex, "Unexpected failure getting the Certificate Authorities in the domain.");
                return InternalServerError();
            }

            return Ok(CertificateAuthoritiesToReturn);
        }

        /// <summary>
        /// Maps a failed validation status to a 400 carrying its specific error code. Callers pass
        /// only statuses other than validated. A status without a case becomes a bare 400 with no
        /// error code.
        /// </summary>
        private IHttpActionResult MapValidationStatusToHttpError(_802_1Setup.ValidationStatus validationStatus)
        {
            switch (validationStatus)
            {
                case _802_1Setup.ValidationStatus.InvalidConfigSettings:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_INVALID_CONFIGURATION_SETTINGS_400).ToString());
                case _802_1Setup.ValidationStatus.RootCertRequired:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_ROOT_CERTIFICATE_REQUIRED_400).ToString());
                case _802_1Setup.ValidationStatus.ClientCertRequired:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_CLIENT_CERTIFICATE_REQUIRED_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidRootCert:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_INVALID_ROOT_CERTIFICATE_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidClientCert:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_INVALID_CLIENT_CERTIFICATE_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidServerCertNameComparisonOption:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_OPTION_INVALID_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidServerCertNameComparisionString:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_STRING_INVALID_400).ToString());
                case _802_1Setup.ValidationStatus.MismatchBetweenDesignatedCNAndCommonNames:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_DESIGNATEDCN_COMMONNAME_MISMATCH_400).ToString());
                case _802_1Setup.ValidationStatus.EmptyCommonNames:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_SETUP_INVALID_COMMON_NAMES_400).ToString());
                case _802_1Setup.ValidationStatus.InvalidSecurityGroupLength:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_INVALID_SECURITY_GROUP_LENGTH_400).ToString());
                case _802_1Setup.ValidationStatus.SecurityGroupsNumberExceeded:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_MAX_SECURITY_GROUPS_NUMBER_EXCEEDED_400).ToString());
                case _802_1Setup.ValidationStatus.DesignatedSubjectNotSupported:
                    return BadRequest(ExtendedError.Create(ErrorCode._802_1X_DESIGNATED_SUBJECT_NOT_SUPPORTED_400).ToString());
                default:
                    return BadRequest();
            }
        }

        /// <summary>
        /// Builds the storage entity for the caller's tenant from the request DTO. Besides copying
        /// fields, it trims the server certificate name and upper-cases thumbprints. It also forces
        /// the designated subject for LDAP lookup, drops client settings for PEAP MS-CHAP V2, and
        /// copies Enabled only when it is non-zero.
        /// </summary>
        private _802_1Setup GetMapped802_1Setup(_802_1XSetupDTO sent802_1XSetup, CallerUserInfo userInfo, bool updateSetupId = false)
        {
            // Zero on creation, so the repository assigns the id. Only the update path sets
            // updateSetupId to carry the id of the existing setup.
            int setupId = 0;
            if (updateSetupId)
            {
                setupId = sent802_1XSetup.SetupId;
            }
            // The nested option objects are always created, even when the request omits those
            // sections. The assignments below therefore need no null checks on their targets, and
            // Validate sees non-null sections. Data itself is read without a null check, so a
            // request with no Data throws here, inside the callers' try, and ends as 500.
            _802_1Setup _802_1Setup = new(_certificateManager)
            {
                TenantId = userInfo.tenantId!.Value
              , SetupId = setupId
              , SetupName = sent802_1XSetup.SetupName
              , Data = new IEEE8021xSettings
              {
                   ServerCertificateNameComparisonOption = sent802_1XSetup.Data.ServerCertificateNameComparisonOption
                 , ServerCertificateName = sent802_1XSetup.Data.ServerCertificateName?.Trim()
                 , AuthenticationProtocol = (IEEE8021xSettings._8021_Protocol)sent802_1XSetup.Data.AuthenticationProtocol
                 , PXETimeoutInSeconds = sent802_1XSetup.Data.PXETimeoutInSeconds
                 , AvailableInS0 = sent802_1XSetup.Data.AvailableInS0
                 , ADIntegrationSettings = new IEEE8021xSettings.ADIntegrationOptions()
                 , ClientAuthenticationSettings = new IEEE8021xSettings.ClientAuthenticationOptions()
                 , RootCertificateSettings = new IEEE8021xSettings.RootCertificateOptions()
              }
            };

            if (sent802_1XSetup.Data.ADIntegrationSettings != null)
            {
                _802_1Setup.Data.ADIntegrationSettings.OrganizationUnit = sent802_1XSetup.Data.ADIntegrationSettings.OrganizationUnit;
                _802_1Setup.Data.ADIntegrationSettings.SecurityGroups = sent802_1XSetup.Data.ADIntegrationSettings.SecurityGroups;
            }
            if (sent802_1XSetup.Data.ClientAuthenticationSettings != null)
            {
                if (sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings != null)
                {
                    // Writes into the ClientCertificateSettings held by the new
                    // ClientAuthenticationOptions instead of replacing it, so that object has to
                    // exist right after construction.
                    _802_1Setup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source = sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source;
                    // Thumbprints are stored upper case, e.g. "ab12cd" becomes "AB12CD". A null
                    // thumbprint stays null.
                    _802_1Setup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint = sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint?.ToUpper();
                    _802_1Setup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName = sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName;
                    _802_1Setup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template = sent802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template;
                }
                _802_1Setup.Data.ClientAuthenticationSettings.CommonNamesOption = sent802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption;
                _802_1Setup.Data.ClientAuthenticationSettings.CommonNames = sent802_1XSetup.Data.ClientAuthenticationSettings.CommonNames;
                // When LDAP lookup is the common-names source, the designated subject is forced to
                // the default DNSFQDN, whatever the request sent.
                _802_1Setup.Data.ClientAuthenticationSettings.DesignatedSubjectCN = _802_1Setup.Data.ClientAuthenticationSettings.CommonNamesOption.Equals(IEEE8021xSettings.CommonNamesSource.Default)
                                                                      ? IEEE8021xSettings.CommonNameTypes.DNSFQDN
                                                                      : sent802_1XSetup.Data.ClientAuthenticationSettings.DesignatedSubjectCN;
            }
            // The 802.1X EAP-PEAP-MSCHAP V2 profile DOES NOT support client authentication settings.
            if (sent802_1XSetup.Data.AuthenticationProtocol == _8021x_Protocol.EAP_PEAP_MSCHAP_V2)
            {
                // Runs after the client block above, so anything copied there is discarded. A PEAP
                // MS-CHAP V2 setup is therefore always stored without client authentication
                // settings. An unset protocol (0) keeps whatever the request supplied.
                _802_1Setup.Data.ClientAuthenticationSettings = null;
            }

            if (sent802_1XSetup.Data.RootCertificateSettings != null)
            {
                _802_1Setup.Data.RootCertificateSettings.Source = sent802_1XSetup.Data.RootCertificateSettings.Source;
                _802_1Setup.Data.RootCertificateSettings.Thumbprint = sent802_1XSetup.Data.RootCertificateSettings.Thumbprint?.ToUpper();
                _802_1Setup.Data.RootCertificateSettings.CAName = sent802_1XSetup.Data.RootCertificateSettings.CAName;
            }
            // An Enabled value of 0 is not copied, so the entity keeps the value it was
            // constructed with.
            if ((int)sent802_1XSetup.Data.Enabled != 0)
            {
                _802_1Setup.Data.Enabled = (int)sent802_1XSetup.Data.Enabled;
            }

            return _802_1Setup;
        }

        /// <summary>
        /// Builds the response DTO. Absent sections come back as empty objects rather than null.
        /// Thumbprints are upper-cased again, so values stored in another case are returned upper
        /// case.
        /// </summary>
        private _802_1XSetupDTO GetMapped802_1XSetupDTO(_802_1Setup return802_1XSetup, bool returnPasswordDecrypted = true)
        {
            _802_1XSetupDTO userDto = new()
            {
                TenantId = return802_1XSetup.TenantId
              , SetupId = return802_1XSetup.SetupId
              , SetupName = return802_1XSetup.SetupName
              , Data = new IEEE8021x_Settings
              {
                   Enabled = (IEEE8021xSettings.ProfileEnabledState)return802_1XSetup.Data.Enabled
                 , ServerCertificateNameComparisonOption = return802_1XSetup.Data.ServerCertificateNameComparisonOption
                 , ServerCertificateName = return802_1XSetup.Data.ServerCertificateName
                 , AuthenticationProtocol = (IEEE8021x_Settings._8021x_Protocol)return802_1XSetup.Data.AuthenticationProtocol
                 , PXETimeoutInSeconds = return802_1XSetup.Data.PXETimeoutInSeconds
                 , AvailableInS0 = return802_1XSetup.Data.AvailableInS0
                 , ADIntegrationSettings = new ADIntegrationOptions()
                 , ClientAuthenticationSettings = new ClientAuthenticationOptions()
                 , RootCertificateSettings = new RootCertificateOptions()
              }
            };

            // Each section is copied only when present. A PEAP MS-CHAP V2 setup has no client
            // section, so the response keeps the empty object created above.
            if (return802_1XSetup.Data.ADIntegrationSettings != null)
            {
                userDto.Data.ADIntegrationSettings.OrganizationUnit = return802_1XSetup.Data.ADIntegrationSettings.OrganizationUnit;
                userDto.Data.ADIntegrationSettings.SecurityGroups = return802_1XSetup.Data.ADIntegrationSettings.SecurityGroups;
            }
            if (return802_1XSetup.Data.ClientAuthenticationSettings != null)
            {
                if (return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings != null)
                {
                    userDto.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source = return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source;
                    userDto.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint = return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint?.ToUpper();
                    userDto.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName = return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName;
                    userDto.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template = return802_1XSetup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template;
                }   
                userDto.Data.ClientAuthenticationSettings.CommonNamesOption = return802_1XSetup.Data.ClientAuthenticationSettings.CommonNamesOption;
                userDto.Data.ClientAuthenticationSettings.CommonNames = return802_1XSetup.Data.ClientAuthenticationSettings.CommonNames;
                userDto.Data.ClientAuthenticationSettings.DesignatedSubjectCN = return802_1XSetup.Data.ClientAuthenticationSettings.DesignatedSubjectCN;
            }
            if (return802_1XSetup.Data.RootCertificateSettings != null)
            {
                userDto.Data.RootCertificateSettings.Source = return802_1XSetup.Data.RootCertificateSettings.Source;
                userDto.Data.RootCertificateSettings.Thumbprint = return802_1XSetup.Data.RootCertificateSettings.Thumbprint?.ToUpper();
                userDto.Data.RootCertificateSettings.CAName = return802_1XSetup.Data.RootCertificateSettings.CAName;
            }

            return userDto;
        }
    }
}
