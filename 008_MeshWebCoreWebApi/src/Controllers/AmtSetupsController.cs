/*
 * Serves HTTP actions that read, create, start and delete AMT setup records, both for single
 * endpoints (manual) and for endpoint groups (auto), and that adopt an endpoint whose AMT is
 * already provisioned. Each action first resolves the caller from the request principal and checks
 * rights through the user manager wrapper. It then reads or writes through the AMT setup
 * repository and writes an audit entry on success. It returns a copy of the record in which the
 * admin password is replaced by a mask. Manual provisioning and unprovisioning encode the profile
 * into a carriage-return separated key=value string, store it, and then either trigger
 * provisioning or send an activation message. Every audit entry uses the start time stamped by the
 * injecting constructor.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.EmaUtils;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Provision;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using TaldaVel.MeshAgent;
using MeshServersCommon.code.AccessRight.Model;
using CIRASettings = MeshWebCore.WebApi.V12.Models.CIRASettings;
using AdminCredential = MeshWebCore.WebApi.V12.Models.AdminCredential;
using AmtCredentialsDTO = MeshWebCore.WebApi.V12.Models.AmtCredentialsDTO;

namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Handles requests relating to AMT activation.
    /// AMT Setups can be created automatically for an endpoint group (auto provisioning)
    /// or individual endpoints (manual provisioning).
    /// </summary>
    [RouteMultiPrefix("api/v14/amtSetups")]
    [RouteMultiPrefix("api/latest/amtSetups")]
    public class AmtSetupsController : ApiController
    {
        #region Fields

        /// <summary>
        /// Backs every read, write, delete, trigger and activation call below, so it must be set.
        /// Only the injecting constructor sets it, and the parameterless constructor leaves this
        /// and every other field null.
        /// </summary>
        private readonly IAmtSetupRepository amtSetupRepository;
        /// <summary>
        /// Turns the request principal into the caller's user id, user name and tenant id, which
        /// are used for logging, rights lookups and audit entries.
        /// </summary>
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IEndpointRepository endpointRepository;
        /// <summary>
        /// Used by the group-level actions: the endpoint group supplies the audit name, the tenant
        /// check and the TCP permission check.
        /// </summary>
        private readonly IEndpointGroupRepository endpointGroupRepository;
        /// <summary>
        /// Returns the caller's rights either per node, for endpoint ids, or per mesh, for endpoint
        /// group ids. AccessRights.HasAnyAccess then compares those rights against a template.
        /// </summary>
        private readonly IUserManagerWrapper userManagerWrapper;
        private readonly IAmtProvisioningCertificatesRepository certificatesRepository;
        private readonly IAMTProfileRepository amtProfileRepository;
        /// <summary>
        /// Inside this class, calls written as EmaUtils.X resolve to this injected field, not to
        /// the statically imported type of the same name. This covers id validation, hex conversion
        /// and password encryption.
        /// </summary>
        private readonly IEmaUtils EmaUtils;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and used as ExecutionStartTimeUtc in every audit entry, so
        /// the logged duration runs from controller creation to the moment the entry is built.
        /// </summary>
        private readonly DateTime execStartTime;
        /// <summary>
        /// Used only when enabling auto provisioning, to recover the stored admin password of an
        /// existing group record so it can be compared with the new one.
        /// </summary>
        private readonly IAmtCredentialsRepository _amtCredentialsRepository;
        /// <summary>
        /// Used only by endpoint adoption. Its EndpointGroupPolicyInfoBlock and EndpointInfoBlock
        /// properties are read only after CheckUserAndEndpointAsync has reported success.
        /// </summary>
        private readonly IAmtHelper _amtHelper;

        /// <summary>AMT PID value identifying the endpoint from AMT in host-based admin mode.</summary>
        private const string AdminModePId = "PKIXXXXX";

        /// <summary>AMT PID value identifying the endpoint from AMT in host-based client mode.</summary>
        private const string ClientModePId = "HBPXXXXX";

        /// <summary>
        /// String returned as the AMT password whenever a real password is to be masked; to indicate that an AMT password exists.
        /// </summary>
        public const string PasswordMask = "********";

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="AmtSetupsController"/> class without dependencies.
        /// </summary>
        public AmtSetupsController()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AmtSetupsController"/> class.
        /// </summary>
        /// <param name="amtSetupRepository">The amt setup repository.</param>
        /// <param name="endpointRepository">The endpoint repository.</param>
        /// <param name="endpointGroupRepository">The endpoint group repository.</param>
        /// <param name="callerInfoHelper">The caller information helper.</param>
        /// <param name="userManagerWrapper">The user manager wrapper.</param>
        /// <param name="certificatesRepository">The certificates repository.</param>
        /// <param name="amtProfileRepository">The amt profile repository.</param>
        /// <param name="emaUtils">The ema utils.</param>
        /// <param name="emaAuditLogger">The ema audit logger.</param>
        public AmtSetupsController(
            IAmtSetupRepository amtSetupRepository,
            IEndpointRepository endpointRepository,
            IEndpointGroupRepository endpointGroupRepository,
            ICallerInfoHelper callerInfoHelper,
            IUserManagerWrapper userManagerWrapper,
            IAmtProvisioningCertificatesRepository certificatesRepository,
            IAMTProfileRepository amtProfileRepository,
            IEmaUtils emaUtils,
            IEmaAuditLogger emaAuditLogger,
            IAmtCredentialsRepository amtCredentialsRepository,
            IAmtHelper amtHelper)
        {
            // Plain assignment of each injected dependency. No null checks are made, so a missing
            // dependency shows up only when an action first uses it.
            this.amtSetupRepository = amtSetupRepository;
            this.endpointRepository = endpointRepository;
            this.endpointGroupRepository = endpointGroupRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userManagerWrapper = userManagerWrapper;
            this.certificatesRepository = certificatesRepository;
            this.amtProfileRepository = amtProfileRepository;
            EmaUtils = emaUtils;
            this.emaAuditLogger = emaAuditLogger;
            this._amtCredentialsRepository = amtCredentialsRepository;
            // Stamps the request start time used by the audit entries. Web API builds a controller
            // per request, so each request gets its own stamp.
            this.execStartTime = DateTime.UtcNow;
            _amtHelper = amtHelper;
        }

        /// <summary>
        /// Get the provisioned amt setup record for the endpoint with the specified Id.
        /// </summary>
        /// <param name="amtSetupId">Endpoint ID as a string of 12 hex characters.</param>
        /// <returns>
        /// 200 OK if the record is found. The record is returned.
        /// 400 BadRequest if the amtSetupId is invalid.
        /// 403 Forbidden if the caller user has no rights for the endpoint.
        /// 404 NotFound if the record is not found.
        /// 500 InternalServerError for any unexpected failure.
        /// </returns>
        /// <response code="200">OK if the record is found. The record is returned.</response>
        /// <response code="400">BadRequest if the amtSetupId is invalid.</response>
        /// <response code="403">Forbidden if the caller user has no rights for the endpoint.</response>
        /// <response code="404">NotFound if the record is not found.</response>
        /// <response code="500">InternalServerError for any unexpected failure.</response>
        [Route("endpoints/{amtSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetManualProvisioningRecordById(string amtSetupId = null)
        {
            // Shares its body with the auto lookup. The false flag selects the manual record type,
            // node-based rights, and rejection of records whose state is MeshPolicy.
            return GetProvisioningRecordById(amtSetupId, false);
        }

        /// <summary>
        /// Get the automatic provisioning profile associated with a endpoint group.
        /// </summary>
        /// <param name="amtSetupId">The Id of the endpoint group (a string of 8 hex uppercase characters).</param>
        /// <returns>
        /// 200 OK if the setup record is found. The record is returned.
        /// 400 BadRequest if the amtSetupId is invalid.
        /// 403 Forbidden if the caller user has no rights for the endpoint.
        /// 404 NotFound if the record is not found.
        /// 500 InternalServerError for any unexpected failure.
        /// </returns>
        [Route("auto/{amtSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetAutoProvisioningRecordById(string amtSetupId = null)
        {
            // The true flag makes the shared lookup read the Auto record type, check rights by
            // mesh id, and accept only records in the MeshPolicy state.
            return GetProvisioningRecordById(amtSetupId, true);
        }

        /// <summary>
        /// Delete in DB the AMT Setup settings of a specified endpoint.
        /// For host-based provisioning, this is just a record of the EMA intention to provision it,
        /// so this will not actual fix AMT. This just deletes the AMT Setup settings of that endpoint.
        /// Use <see cref="DeleteAutoProvisioningRecordById"/> to delete an auto-provisioning record.
        /// </summary>
        /// <param name="amtSetupId">Endpoint ID as a string of 12 hex characters.</param>
        /// <returns>
        /// 204 NoContent if the amtSetup was found and deleted.
        /// 400 BadRequest if the provided endpointId is invalid.
        /// 403 Forbidden if the caller user has no rights for the endpoint.
        /// 404 NotFound if the record is not found.
        /// 500 InternalServerError for any unexpected failure.
        /// </returns>
        /// <response code="204">NoContent if the amtSetup was found and deleted.</response>
        /// <response code="400">BadRequest if the provided endpointId is invalid.</response>
        /// <response code="403">Forbidden if the caller user has no rights for the endpoint.</response>
        /// <response code="404">NotFound if the record is not found.</response>
        /// <response code="500">InternalServerError for any unexpected failure.</response>
        [Route("endpoints/{amtSetupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> DeleteManualProvisioningRecordById(string amtSetupId = null)
        {
            #region Validate Input

            // The id is checked before HexToByteArray, so the conversion below only ever sees a
            // string that has passed IsValidEndpointId.
            if (!EmaUtils.IsValidEndpointId(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            #endregion

            AmtSetup<SecureString> amtSetup = null;
            // The byte form of the id is the key for the repository read, the rights lookup, the
            // delete and the endpoint lookup below.
            byte[] bAmtSetupId = EmaUtils.HexToByteArray(amtSetupId);
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            #region Get amtSetup

            try
            {
                // Reads with SetupType.Manual. Any exception becomes a 500 after logging, and
                // nothing is deleted or audited.
                amtSetup = amtSetupRepository.ReadDbValues(bAmtSetupId, SetupType.Manual);
            }
            catch (Exception ex)
            {
                var m2 = "Unexpected failure getting provisioning record for amtSetup " + amtSetupId + ".";
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, m2);

                return InternalServerError();
            }

            // A missing record gives 404 before any rights check, so callers without rights learn
            // only that nothing exists.
            if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " not found.");
                return NotFound();
            }

            // A record in the MeshPolicy state belongs to group-level auto provisioning. It is
            // reported as 404 here so the manual route cannot delete it; the auto route is the one
            // that deletes such records.
            if (amtSetup.State == AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " exists, but not for manual provisioning.");
                return NotFound();
            }

            // Rights are looked up per node because manual setup ids are endpoint ids.
            var rights = userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, bAmtSetupId);

            // The template has only HasEndpointManagementAccess set, so the delete goes ahead only
            // if HasAnyAccess finds that right among the caller's rights. Otherwise the result is
            // 403.
            if (!AccessRights.HasAnyAccess(
                new AccessRights(false) { HasEndpointManagementAccess = true },
                rights)
                )
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to get amtSetup record for " + amtSetupId + ".");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has right to delete amtSetup record " + amtSetupId + ".");

            #endregion

            #region Delete amtSetup

            // Delete provisioning record
            try
            {
                // Only the database record is removed; nothing is sent to the endpoint. On failure
                // the action returns 500 before writing any audit entry.
                amtSetupRepository.DeleteDbValues(bAmtSetupId, callerInfo.userId);
            }
            catch (Exception ex)
            {
                var m3 = "Unexpected failure when user " + callerInfo.userId + " tried to delete provisioning record for endpoint " + amtSetupId + ".";
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, m3);

                return InternalServerError();
            }

            #endregion

            // Update audit information
            var endpoint = await endpointRepository.GetEndpointByIdAsync(bAmtSetupId, null);
            // The endpoint is looked up after the delete only to get a computer name for the audit
            // resource name and event text.
            string computerName = endpoint.ComputerName;
            var callerHttpInfo = emaAuditLogger.GetHttpCallerInfo(Request);
            // The audit is written only after a successful delete. Its event text embeds the
            // computer name, for example "Deleted Manual Provisioning AMT Setup for Endpoint
            // 'PC1'".
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.DeleteManualProvisioning_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = callerHttpInfo.Uri,
                ResourceId = amtSetupId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = computerName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerHttpInfo.CallerIPAddress,
                CallerUserAgent = callerHttpInfo.CallerUserAgent,
                Event = "Deleted Manual Provisioning AMT Setup for Endpoint '" + computerName + "'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // 204 with no body, matching the void ResponseType.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Delete an automatic provisioning record associated with the specified endpoint group Id.
        /// </summary>
        /// <param name="amtSetupId">The Id of the endpoint group.</param>
        /// <returns>
        /// 204 <see cref="HttpStatusCode.NoContent"/> if the amtSetup was found and deleted.
        /// 400 <see cref="HttpStatusCode.BadRequest"/> if the amtSetupId is invalid or there is no endpoint group with that Id.
        /// 403 <see cref="HttpStatusCode.Forbidden"/> if the caller user has no rights for the endpoint.
        /// 404 <see cref="HttpStatusCode.NotFound"/> if the setup record for automatic provisioning is not found.
        /// 500 <see cref="HttpStatusCode.InternalServerError"/> for any unexpected failure.
        /// </returns>
        [Route("auto/{amtSetupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> DeleteAutoProvisioningRecordById(string amtSetupId = null)
        {
            #region Input Validation

            // Only null or empty is rejected at this point. The format is checked indirectly, by
            // the group lookup and by the hex conversion that follow.
            if (string.IsNullOrEmpty(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }

            // The group must exist before anything else happens. An unknown group id is reported
            // as 400, not 404, which is kept for a missing setup record.
            var endpointGroup = await endpointGroupRepository.GetById(amtSetupId);

            if (endpointGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }

            // A null result from HexToByteArray is treated as a malformed id and also answered
            // with 400.
            byte[] bAmtSetupId = EmaUtils.HexToByteArray(amtSetupId);

            if (bAmtSetupId == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }

            // The caller is resolved only after input validation, so invalid requests never reach
            // the caller lookup.
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            #endregion

            #region Validate Auto provisioning record exists in the system and caller has appropriate rights

            // Get endpoint group record
            AmtSetup<SecureString> amtSetup;
            try
            {
                // Reads with SetupType.Auto, keyed by the group id bytes. Read failures are logged
                // and answered with 500.
                amtSetup = amtSetupRepository.ReadDbValues(bAmtSetupId, SetupType.Auto);
            }
            catch (Exception ex)
            {
                var m2 = "Unexpected failure getting provisioning record for amtSetup " + amtSetupId + ".";
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, m2);

                return InternalServerError();
            }

            if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " not found.");
                return NotFound();
            }

            // This is the opposite of the manual delete: only a MeshPolicy record counts as an
            // auto provisioning record, and any other state gives 404.
            if (amtSetup.State != AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " exists, but not for auto provisioning.");
                return NotFound();
            }

            // Group rights come from the mesh-level lookup, because the key here is an endpoint
            // group id, not a node id.
            var rights = userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, bAmtSetupId);

            if (!AccessRights.HasAnyAccess(
                new AccessRights(false) { HasEndpointManagementAccess = true },
                rights)
                )
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to get amtSetup record for " + amtSetupId + ".");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has right to delete amtSetup record " + amtSetupId + ".");

            #endregion  
               
            #region Delete Auto Provisioning record

            // Delete provisioning record
            try
            {
                // Deletes with the same byte key used for the read. Failure returns 500 without
                // any audit entry.
                amtSetupRepository.DeleteDbValues(bAmtSetupId, callerInfo.userId);
            }
            catch (Exception ex)
            {
                var m3 = "Unexpected failure when user " + callerInfo.userId + " tried to delete provisioning record for endpoint " + amtSetupId + ".";
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, m3);

                return InternalServerError();
            }

            #endregion

            #region Update audit information near the end

            // The profile name is optional audit detail. It stays empty when the record has no
            // profile id or when the profile lookup fails, and neither case stops the 204.
            var amtProfileName = string.Empty;

            if (amtSetup.AmtProfileId.HasValue)
            {
                // The tenant id is dereferenced with .Value, so this assumes the resolved caller
                // always carries a tenant id.
                var getProfileResult = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtSetup.AmtProfileId.Value);

                if (getProfileResult.Success)
                {
                    var amtProfile = (AMTProfile)getProfileResult.Result;

                    // With a profile named "Office", the event text becomes "Deleted Auto
                    // Provisioning AMT Setup for Endpoint Group 'Sales' with AMT Profile
                    // 'Office'".
                    amtProfileName = " with AMT Profile '" + amtProfile.Name + "'";
                }
            }

            var callerHttpInfo = emaAuditLogger.GetHttpCallerInfo(Request);

            // The resource name is the group name taken from the lookup made during validation,
            // not from the deleted record.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.DeleteAutoProvisioning_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = callerHttpInfo.Uri,
                ResourceId = amtSetupId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointGroup.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerHttpInfo.CallerIPAddress,
                CallerUserAgent = callerHttpInfo.CallerUserAgent,
                Event = "Deleted Auto Provisioning AMT Setup for Endpoint Group '" + endpointGroup.Name + "'" + amtProfileName,
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // The return sits inside the audit region, so the 204 is sent only after the audit
            // call completes.
            return StatusCode(HttpStatusCode.NoContent);

            #endregion
        }

        /// <summary>
        /// Trigger provisioning of the endpoint.
        /// </summary>
        /// <param name="manualProvisioningRequest"></param>
        /// <returns>
        /// 200 OK with the created provisioning record.
        /// 400 BadRequest if the request is invalid or the provisioning record has some inconsistency in the fields,
        /// or the provided ID matches an EMA Endpoint Group ID instead of an EMA Endpoint ID.
        /// 403 Forbidden if the caller user has no rights for the endpoint.
        /// 404 NotFound if the record is not found.
        /// 409 Conflict if the action cannot be performed because provisioning is not possible.
        /// 500 InternalServerError for any unexpected failure.
        /// </returns>
        [Route("endpoints/provision")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult Provision(ManualProvisioningRequest manualProvisioningRequest)
        {
            #region Input Validation

            // Ensure we have a valid request
            if (manualProvisioningRequest == null)
            {
                // A null body is answered before ModelState is consulted, using a dedicated error
                // code instead of the generic model-state response.
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }           

            // Model validation comes from attributes on the request model. Its result is returned
            // directly as the 400 body.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var caller = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            var endpointId = manualProvisioningRequest.EndpointId;
            // The endpoint id is converted without an explicit IsValidEndpointId check here; the
            // model validation above is what stands in front of this conversion.
            byte[] endpointIdBytes = EmaUtils.HexToByteArray(endpointId);

            #endregion Input Validation

            #region Check user permission to provision the selected endpoint

            try
            {
                // The rights lookup and the existence check below sit in one try, so any exception
                // from either becomes a 500.
                var rights = userManagerWrapper.GetRightsByUserIdNodeId(caller.userId, endpointIdBytes);

                if (!AccessRights.HasAnyAccess(
                    new AccessRights(false) { HasEndpointManagementAccess = true },
                    rights))
                {
                    WebApiLogger.GetNLogger(caller.userId).Debug("User " + caller.userName + " has no right to AMT provision endpoint " + endpointId + ".");
                    
                    // A caller without rights gets 403 only when a setup record already exists for
                    // the id. Otherwise the reply is 400 with the invalid-setup-id code, so an
                    // unknown id and a forbidden one are answered differently.
                    return amtSetupRepository.Exists(endpointIdBytes) 
                        ? StatusCode(HttpStatusCode.Forbidden) 
                        : BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
                }

                WebApiLogger.GetNLogger(caller.userId).Debug("User " + caller.userName + " has right to AMT provision endpoint " + endpointId + ".");
            }
            catch (Exception ex)
            {
                var m = "Unexpected failure getting rights that user " + caller.userId + " has for endpoint " + endpointId + ".";
                WebApiLogger.GetNLogger(caller.userId).Error(ex, m);

                return InternalServerError();
            }

            #endregion

            #region Validate Request

            // These are filled by ValidateRequestForManualAmtProvisioning through out parameters
            // and are non-null only once that method has returned null.
            PolicyInfoBlock pi = null;
            NodeInfoBlock ni = null;
            string auditEvent = null;
            string computerName = string.Empty;

            AmtSetup<SecureString> amtSetup = null;
            AmtCertificate certificate = null;

            // The profile starts with an empty certificate hash and DNS suffix. The certificate
            // branch fills both later, while host-based provisioning keeps them empty, so
            // CreateProfileString leaves out the ACH and DNX keys.
            var pp = new ProvisioningProfile<SecureString>
            {
                AdminPassword = new SecureString(),
                CiraIntranetSuffix = manualProvisioningRequest.CiraIntranetSuffix,
                ProvisionCertificateHash = string.Empty,
                ProvisioningDnsSuffix = string.Empty,
                UsesCIRA = manualProvisioningRequest.UsesCira,
                UsesTLS = manualProvisioningRequest.UsesTls,
                UsesEmaAccount = manualProvisioningRequest.UsesEmaAccount
            };

            // AdminCredential and its Password are dereferenced without a null check, so the
            // request model must supply them.
            var credentials = manualProvisioningRequest.AdminCredential;
            var adminPassword = credentials.Password;

            // Copies the plain password into the SecureString one character at a time, because
            // SecureString can only be built by appending.
            for (int i = 0; i < adminPassword.Length; i++)
            {
                char c = adminPassword[i];
                pp.AdminPassword.AppendChar(c);
            }

            // No certificate id means host-based provisioning; a certificate id selects the
            // certificate-based branch below.
            if (!manualProvisioningRequest.AmtCertificateId.HasValue)
            {    
                /***** Host-Based Provisioning Request ******/

                if (manualProvisioningRequest.SetsRandomMebxPassword)
                {
                    // Host-based provisioning cannot set a random MEBx password, so this request
                    // is refused before any endpoint lookup.
                    WebApiLogger.GetNLogger(caller.userId).Debug("MEBx password change is not supported during Host Based Provisioning for endpoint " + endpointId + ".");

                    return BadRequest(ExtendedError.Create(ErrorCode.MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400).ToString());
                }

                // Check whether request is likely to succeed
                var errResponse = ValidateRequestForManualAmtProvisioning(manualProvisioningRequest.EndpointId, pp, caller, out pi, out ni);

                // A non-null result is already the complete error response (400, 403, 404, 409 or
                // 500) and is passed through unchanged.
                if (errResponse != null)
                {
                    return errResponse;
                }

                // The computer name is used only for audit text. It stays empty when the agent
                // reports no computer info.
                if (ni.ComputerInfo != null && ni.ComputerInfo.Name != null)
                {
                    computerName = ni.ComputerInfo.Name;
                }

                // Host-based provisioning is refused for reported versions below 393472. A version
                // of 0 is let through, so an unreported version does not block the request.
                uint amtVersion = ni.MeInfo.Version;
                if (amtVersion != 0 && amtVersion < 393472)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_HBP_PROVISIONING_NOT_SUPPORTED_400).ToString());
                }

                // The PID stored for host-based records. SetAutoProvisioningForEndpointGroup tells
                // certificate records apart by the "PKIX" prefix, which this value does not carry.
                const string pid = "HBPX-XXXX";

                // Now write the settings to the database
                try
                {
                    // The record is written, and read back, before provisioning is triggered. If
                    // the write throws, the trigger is never sent.
                    amtSetup = SubmitManualProvisioningRecordToDatabase(ni, pp, pid, caller);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error(ex, "Error occurred trying to host-based provision AMT with endpointId " + endpointId + ".");
                    return InternalServerError();
                }

                // Now trigger AMT provisioning
                try
                {
                    // Host-based provisioning is started through the node id bytes. The
                    // certificate branch instead sends an activation message by hex id.
                    amtSetupRepository.TriggerProvisioning(ni.NodeID);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error(ex, "Unexpected failure trying to trigger provisioning for endpointId " + endpointId + ".");
                    return InternalServerError();
                }               

                // Log event
                auditEvent = "Triggered Host Based Provisioning AMT Setup for Endpoint '" + computerName + "'";

            }
            else
            {
                /***** Certificate-Based Provisioning Request ******/

                var amtCertificateId = manualProvisioningRequest.AmtCertificateId.Value;

                // Get certificate details
                try
                {
                    // The certificate is looked up in the caller's scope. Lookup failures give
                    // 500, while a missing certificate gives 400 below.
                    certificate = certificatesRepository.GetAmtCertificate(caller, amtCertificateId);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error(ex, $"Unexpected failure getting AMT Certificate with ID {manualProvisioningRequest.AmtCertificateId} for provisioning.");
                    return InternalServerError();
                }

                // A null certificate means the id does not resolve for this caller, and the reply
                // is a 400 invalid-certificate-id error.
                if (certificate == null)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error($"AMT Certificate with ID {manualProvisioningRequest.AmtCertificateId} does not exist.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_ID_INVALID_400).ToString());
                }

                // The certificate must be marked for AMT provisioning and must hold a private key;
                // failing either check gives 400.
                if (!certificate.IsAmtProvisioningCert || !certificate.HasPrivateKey)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error($"AMT Certificate {manualProvisioningRequest.AmtCertificateId} is not an AMT provisiong certificate.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IS_NOT_FOR_AMT_PROVISIONING_400).ToString());
                }

                // Do not allow provisioning using expired certificates
                if (certificate.NotAfter < DateTime.UtcNow)
                {
                    WebApiLogger.GetNLogger(caller.userId).Debug($"Certificate {certificate.AmtCertificateId} has expired.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_HAS_EXPIRED_400).ToString());
                }

                // The MEBx state is changed only when the flag is set; otherwise it keeps the
                // profile's default value.
                if (manualProvisioningRequest.SetsRandomMebxPassword)
                {
                    // Only set the MEBx state to "random password pending" if the user checked the box to 
                    // "Set a different random MEBx admin password" 
                    pp.MebxPasswordState = MebxPasswordState.setRandomMebxPasswordPending;
                }

                // The thumbprint and common name go into the profile here, before validation and
                // encoding, so that CreateProfileString emits them as ACH and DNX.
                pp.ProvisionCertificateHash = certificate.Thumbprint;
                pp.ProvisioningDnsSuffix = certificate.CommonName;

                // Check whether request is likely to succeed
                var result = ValidateRequestForManualAmtProvisioning(manualProvisioningRequest.EndpointId, pp, caller, out pi, out ni);

                // The same validation as the host-based branch runs, but after the certificate
                // checks, so certificate errors are reported first.
                if (result != null)
                {
                    return result;
                }

                if (ni.ComputerInfo != null && ni.ComputerInfo.Name != null)
                {
                    computerName = ni.ComputerInfo.Name;
                }

                #region Calculate new PID

                // The PID for certificate-based records. Its "PKIX" prefix is what
                // SetAutoProvisioningForEndpointGroup checks when deciding whether a MEBx flag
                // change matters.
                const string pid = "PKIX-XXXX";

                #endregion

                // Now write the settings to the database
                try
                {
                    // As in the host-based branch, the database write comes first. A failure here
                    // returns 500 and no activation message is sent.
                    amtSetup = SubmitManualProvisioningRecordToDatabase(ni, pp, pid, caller);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error(ex, "Error occurred trying to certificate provision AMT with endpointId " + endpointId + ".");
                    return InternalServerError();
                }

                // Now trigger AMT provisioning
                try
                {
                    // Certificate activation is started by the hex endpoint id string, not the
                    // node id bytes used for host-based provisioning.
                    amtSetupRepository.SendAmtActivationMessage(endpointId);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error(ex, "Unexpected failure trying to SendAmtActivationMessage for endpointId " + endpointId + ".");
                    return InternalServerError();
                }

                // Log event
                auditEvent = "Triggered Certificate Provisioning AMT Setup for Endpoint '" + computerName + "'";

            }

            #endregion

            // The audit is written synchronously here, unlike the async audit calls in the delete
            // and auto actions. The event text comes from whichever branch ran.
            var callerHttpInfo = emaAuditLogger.GetHttpCallerInfo(Request);

            emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.Provision_AMTSetup,
                TenantId = caller.tenantId,
                Uri = callerHttpInfo.Uri,
                ResourceId = endpointId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = computerName,
                CallerId = caller.userId,
                CallerName = caller.userName,
                CallerIpAddress = callerHttpInfo.CallerIPAddress,
                CallerUserAgent = callerHttpInfo.CallerUserAgent,
                Event = auditEvent,
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // The type is set on the read-back record before it is copied, so the response always
            // reports Manual.
            amtSetup.Type = SetupType.Manual;
            // The secure password is disposed because the response carries only PasswordMask. If
            // the read-back returned null, this dereference throws.
            amtSetup.Profile.AdminPassword?.Dispose();

            // The string-typed copy exposes every profile field except the real password, which is
            // replaced by the mask.
            var amtSetupResponse = new AmtSetup<string>
            {
                AmtSetupId = amtSetup.AmtSetupId,
                Type = amtSetup.Type,
                PID = amtSetup.PID,
                Creation = amtSetup.Creation,
                SetsRandomMebxPassword = amtSetup.SetsRandomMebxPassword,

                Profile = new ProvisioningProfile<string>
                {
                    UsesTLS = amtSetup.Profile.UsesTLS,
                    UsesCIRA = amtSetup.Profile.UsesCIRA,
                    UsesEmaAccount = amtSetup.Profile.UsesEmaAccount,
                    CiraIntranetSuffix = amtSetup.Profile.CiraIntranetSuffix,
                    AdminPassword = PasswordMask,
                    MebxPasswordState = amtSetup.Profile.MebxPasswordState,
                    ProvisionCertificateHash = amtSetup.Profile.ProvisionCertificateHash,
                    ProvisioningDnsSuffix = amtSetup.Profile.ProvisioningDnsSuffix,
                    PPS = amtSetup.Profile.PPS
                },
                State = amtSetup.State,
                StateString = amtSetup.StateString,
                ExtraAmtInfo = amtSetup.ExtraAmtInfo,
                AmtProfileId = amtSetup.AmtProfileId
            };

            return Ok(amtSetupResponse);
        }

        /// <summary>
        /// Writes the provisioning profile supplied by the user to the database
        /// then reads back the completed provisioning settings.
        /// <para>This is called by the controller action method
        /// <see cref="Provision"/> to manually provision the AMT Setup of an endpoint.</para>
        /// </summary>
        /// <param name="ni">The endpoint to be provisioned. Must be non-null.</param>
        /// <param name="provisioningProfile">Provisioning profile entered by the caller. Must be non-null.</param>
        /// <param name="pid">Profile ID to store. Must be non-null.</param>
        /// <param name="callerInfo">The caller information.</param>
        /// <returns>AmtSetup record from the <see cref="IAmtSetupRepository"/>.</returns>
        public AmtSetup<SecureString> SubmitManualProvisioningRecordToDatabase(
            NodeInfoBlock ni, ProvisioningProfile<SecureString> provisioningProfile, string pid, CallerUserInfo callerInfo)
        {
            // The manual path always stores an all-zero PPS value in the profile string.
            string pps = "0000-0000-0000-0000-0000-0000-0000-0000";
            // Manual provisioning records are written with state 1; Unprovision writes 11 through
            // the same repository call.
            short state = 1;

            // ni is dereferenced before the null check on the profile, so a null ni throws
            // NullReferenceException, not ArgumentNullException.
            byte[] deviceGuid = ni.NodeID;
            string deviceIdHex = ni.NodeIdHex;

            // A null profile is rejected with ArgumentNullException. Provision catches it together
            // with other exceptions and answers 500.
            if (provisioningProfile == null)
            {
                throw new ArgumentNullException(nameof(provisioningProfile));
            }

            // The profile is encoded into the key=value string stored in the record; the password
            // inside it is encrypted by CreateProfileString.
            string mpStr = CreateProfileString(provisioningProfile, pps, ni);

            // Update AMT setup table
            try
            {
                // The MEBx state is passed as a separate argument as well as through the profile.
                // Failures are logged with the hex id and rethrown to the caller.
                amtSetupRepository.WriteDbValues(deviceGuid, pid, mpStr, callerInfo.userId, state, provisioningProfile.MebxPasswordState);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure updating IntelAmtSetup in DB for endpointId " + deviceIdHex + ".");
                throw;
            }

            // Read back the amtSetup after updating it in the database
            AmtSetup<SecureString> manualAmtSetup = null;

            try
            {
                // The record is read back so the caller gets the values as stored, including
                // fields the repository itself fills in, such as creation time and state.
                manualAmtSetup = amtSetupRepository.ReadDbValues(deviceGuid, SetupType.Manual);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting provisioning record for endpointId " + deviceIdHex + ".");
                throw;
            }

            // This may be null if the read finds nothing after the write; Provision then
            // dereferences it.
            return manualAmtSetup;
        }

        /// <summary>
        /// Writes the automatic provisioning profile supplied by the user to the database
        /// then reads back the completed provisioning settings.
        /// <para>This is called by the controller action method
        /// <see cref="SetAutoProvisioningForEndpointGroup"/> to set the AMT Setup of an endpoint group
        /// for endpoints that might be provisioned automatically.
        /// </para>
        /// </summary>
        /// <param name="usesEmaAccount"></param>
        /// <param name="amtAdminPassword"></param>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointGroupId">Endpoint Group Id as byte array. Must be non-null.</param>
        /// <param name="amtProfileId"></param>
        /// <returns>AmtSetup record from the <see cref="IAmtSetupRepository"/>.</returns>
        public AmtSetup<SecureString> SubmitHbpAutoProvisioningRecordToDatabase(
            bool usesEmaAccount,
            string amtAdminPassword, 
            CallerUserInfo callerInfo, 
            byte[] endpointGroupId,
            int? amtProfileId,
            bool suppressPhase2,
            bool setsRandomAdminPassword,
            bool isAdminPasswordChangeNeeded)
        {
            // The hex form of the group id is used only in log messages.
            string epgIdHex = TaldaVel.MeshAgent.MeshUtils.BytesToHex(endpointGroupId);
            
            // Update AMT autoprovisioning setup table
            try
            {
                // Host-based auto setups pass a null certificate and false for the MEBx flag, so a
                // group enabled this way never requests a random MEBx password.
                amtSetupRepository.WriteDbValuesForEnablingAutoProvisioning(
                    usesEmaAccount,
                    amtAdminPassword,
                    endpointGroupId,
                    suppressPhase2,
                    amtProfileId,
                    null, false,
                    setsRandomAdminPassword,
                    isAdminPasswordChangeNeeded);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure updating IntelAmtSetup in DB for Endpoint Group " + epgIdHex);
                throw;
            }

            // Read back the auto amtSetup after updating it in the database
            AmtSetup<SecureString> autoAmtSetup = null;

            try
            {
                // Reads back with SetupType.Auto, keyed by the same group id. Both the write and
                // the read log and rethrow on failure.
                autoAmtSetup = amtSetupRepository.ReadDbValues(endpointGroupId, SetupType.Auto);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting provisioning record for Endpoint Group " + epgIdHex + ".");
                throw;
            }

            return autoAmtSetup;
        }

        /// <summary>
        /// Writes the automatic provisioning profile supplied by the user to the database
        /// then reads back the completed provisioning settings.
        /// <para>This is called by the controller action method
        /// <see cref="SetAutoProvisioningForEndpointGroup"/> to set the AMT Setup of an endpoint group
        /// for endpoints that might be provisioned automatically.
        /// </para>
        /// </summary>
        /// <param name="usesEmaAccount"></param>
        /// <param name="amtAdminPassword"></param>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="endpointGroupId">Endpoint Group Id as byte array. Must be non-null.</param>
        /// <param name="amtProfileId">Amt Profile Id</param>
        /// <param name="amtCertificate">AMT certificate to be used for certificate-based provisioning.</param>
        /// <returns>AmtSetup record from the <see cref="IAmtSetupRepository"/>.</returns>
        public AmtSetup<SecureString> SubmitCertificateAutoProvisioningRecordToDatabase(
            bool usesEmaAccount,
            string amtAdminPassword, 
            CallerUserInfo callerInfo,
            byte[] endpointGroupId, 
            int? amtProfileId,
            AmtCertificate amtCertificate,
            bool suppressPhase2,
            bool SetsRandomMebxPassword = false,
            bool setsRandomAdminPassword = false,
            bool isAdminPasswordChangeNeeded = false)
        {
            // The hex group id is used only for log text.
            string epgIdHex = TaldaVel.MeshAgent.MeshUtils.BytesToHex(endpointGroupId);
            
            // Update AMT autoprovisioning setup table
            try
            {
                // Same repository call as the host-based version, but with the certificate and the
                // caller's MEBx flag. The default parameter values of false apply when a caller
                // leaves out the last three flags.
                amtSetupRepository.WriteDbValuesForEnablingAutoProvisioning(
                    usesEmaAccount,
                    amtAdminPassword,
                    endpointGroupId, 
                    suppressPhase2,
                    amtProfileId,
                    amtCertificate,
                    SetsRandomMebxPassword,
                    setsRandomAdminPassword,
                    isAdminPasswordChangeNeeded);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure updating IntelAmtSetup in DB for Endpoint Group " + epgIdHex);
                throw;
            }

            // Read back the auto amtSetup after updating it in the database
            AmtSetup<SecureString> autoAmtSetup = null;

            try
            {
                // Reads back the group record so the action can build its response from the stored
                // values.
                autoAmtSetup = amtSetupRepository.ReadDbValues(endpointGroupId, SetupType.Auto);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting provisioning record for Endpoint Group " + epgIdHex + ".");
                throw;
            }

            return autoAmtSetup;
        }

        /// <summary>
        /// Trigger un-provisioning of the endpoint.
        /// </summary>
        /// <param name="manualUnprovisioningRequest"></param>
        /// <returns>
        /// 204 <see cref="HttpStatusCode.NoContent"/>
        /// 400 <see cref="HttpStatusCode.BadRequest"/> if the request contains invalid request parameters.
        /// 403 <see cref="HttpStatusCode.Forbidden"/> if the caller has no user rights under EMA for unprovisioning of the endpoint. 
        /// 404 <see cref="HttpStatusCode.NotFound"/> if the provisioning record for the supplied endpoint Id is not found.
        /// 409 <see cref="HttpStatusCode.Conflict"/> if the action cannot be performed because unprovisioning is not possible.
        /// 500 <see cref="HttpStatusCode.InternalServerError"/> for any unexpected failure.
        /// </returns>
        [Route("endpoints/unprovision")]
        [HttpPost]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult Unprovision(ManualUnprovisioningRequest manualUnprovisioningRequest)
        {
            #region Input Validation

            // Ensure we have a valid request
            if (manualUnprovisioningRequest == null)
            {
                // A null body gets the model-null error before any other check.
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Unlike Provision, this action validates the endpoint id explicitly instead of
            // relying on model validation.
            if (!EmaUtils.IsValidEndpointId(manualUnprovisioningRequest.EndpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // A supplied credential must have a password of 8 to 31 characters, as enforced by the
            // pattern ^.{8,31}$. For example, 7 or 32 characters fail and 31 pass. A null
            // credential skips the check.
            if (manualUnprovisioningRequest.AdminCredential != null &&
                (string.IsNullOrEmpty(manualUnprovisioningRequest.AdminCredential.Password) ||
                !Regex.IsMatch(manualUnprovisioningRequest.AdminCredential.Password, "^.{8,31}$")))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
            }

            // The caller is resolved only after the request shape is valid.
            var caller = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            var endpointId = manualUnprovisioningRequest.EndpointId;

            var endpointIdBytes = EmaUtils.HexToByteArray(endpointId);

            #endregion Input Validation

            #region Check user access permission, caller's permission to unprovision the selected endpoint
            AmtSetup<SecureString> amtSetup = null;
            NodeInfoBlock ni;
            PolicyInfoBlock pi;

            try
            {
                // Access is computed first, but a refusal is held back until after the record
                // lookup.
                var callerHasAccess = AccessRights.HasAnyAccess(
                    new AccessRights(false) { HasEndpointManagementAccess = true },
                    userManagerWrapper.GetRightsByUserIdNodeId(caller.userId, endpointIdBytes));

                // Only logs the missing right. The 403 is returned later, after the not-found
                // check.
                if (!callerHasAccess)
                {
                    WebApiLogger.GetNLogger(caller.userId).Debug("User " + caller.userName + " has no right to unprovision for endpoint " + endpointId + ".");
                }

                // Check if amtSetup record exists for the endpoint Id
                amtSetup = amtSetupRepository.ReadDbValues(endpointIdBytes, SetupType.Manual);
                // Without a stored manual record the caller must supply a credential, otherwise
                // the reply is 404. Because this runs before the access check, a caller without
                // rights gets 404, not 403, in that case.
                if (amtSetup == null && manualUnprovisioningRequest.AdminCredential == null)
                {
                    WebApiLogger.GetNLogger(caller.userId).Debug("Provisioning record for endpointId " + endpointId + " not found.");
                    return NotFound();
                }

                // Reached only when a record exists or a credential was supplied; only now does
                // missing access produce 403.
                if (!callerHasAccess)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
            }
            catch (Exception ex)
            {
                var m = "Unexpected failure getting provisioning record for endpoint " + endpointId + ".";
                WebApiLogger.GetNLogger(caller.userId).Error(ex, m);

                return InternalServerError();
            }

            // Disable unprovisioning if TCP relay is disabled, as there is no other way to connect to AMT
            try
            {
                // A failed lookup or a null node block is answered with 400 invalid-endpoint-id,
                // not 404.
                if (!endpointRepository.GetNodeInformationWrapper(endpointIdBytes, out pi, out ni) ||
                    ni == null)
                {
                    WebApiLogger.GetNLogger(caller.userId).Debug("Caller " + caller.userName + " cannot find endpoint " + endpointId + " with WebTools.GetNodeInformation.");

                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }

                // Unprovisioning is refused with 409 when the endpoint policy does not allow the
                // Manage web service.
                if (!pi.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage))
                {
                    return ResponseMessage(Request.CreateErrorResponse(
                        HttpStatusCode.Conflict,
                        ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(caller.userId).Error(ex, "Unexpected failure calling WebTools.GetNodeInformation for endpoint " + endpointId + ".");

                return InternalServerError();
            }

            #endregion

            #region Check to see if Agent reports a change in Provisioning State first
            // The agent-reported provisioning state must be exactly 2. Any other value gets 409,
            // matching the log text that calls such endpoints not provisioned.
            if (ni.MeInfo.ProvisioningStateByte != 2)
            {
                WebApiLogger.GetNLogger(caller.userId).Debug("Endpoint " + endpointId + " is not provisioned and so unprovisioning is not possible.");

                return ResponseMessage(Request.CreateErrorResponse(
                    HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.AMT_NOT_PROVISIONED_UNPROVISIONING_NOT_POSSIBLE_409).ToString()));
            }
            #endregion

            #region Prepare Provisioning Profile

            // Unprovision records get this fixed PID, an all-zero PPS and state 11, unlike the
            // provisioning path.
            string pid = "XXXX-XXXX";
            string pps = "0000-0000-0000-0000-0000-0000-0000-0000";
            short state = 11;
            ProvisioningProfile<SecureString> pp = null;

            // An existing record's profile is reused, keeping its keys. Otherwise an empty profile
            // is built, and the 404 check above guarantees a credential is present on that branch.
            if (amtSetup != null)
            {
                /***** Using previously provisioned device profile ******/
                pp = amtSetup.Profile;
            }
            else
            {
                /***** Using create new profile (called without provisioning do overwrite either RC or PKI keys and with admin password) ******/

                pp = new ProvisioningProfile<SecureString>(); // in this case, all the AMT keys are not sent to the Agent
            }

            // A supplied credential replaces the stored admin password in the profile that will be
            // encoded.
            if (manualUnprovisioningRequest.AdminCredential != null)
            {
                // A fresh SecureString is assigned, so any password the reused profile held is
                // simply replaced, not appended to.
                pp.AdminPassword = new SecureString();
                var credentials = manualUnprovisioningRequest.AdminCredential;
                var adminPassword = credentials.Password;

                for (int i = 0; i < adminPassword.Length; i++)
                {
                    char c = adminPassword[i];
                    pp.AdminPassword.AppendChar(c);
                }
            }

            // The profile is re-encoded with this node's serial, since ni is non-null here.
            string mpStr = CreateProfileString(pp, pps, ni);

            // Update AMT setup table
            try
            {
                // The record is rewritten before the trigger, so the trigger runs against the
                // unprovisioning state. A write failure returns 500 and nothing is triggered.
                amtSetupRepository.WriteDbValues(endpointIdBytes, pid, mpStr, caller.userId, state, pp.MebxPasswordState);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(caller.userId).Error(ex, "Unexpected failure updating IntelAmtSetup in DB for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            #endregion

            #region Trigger Provisioning

            try
            {
                // Uses the same trigger as host-based provisioning; which operation runs is
                // decided by the record just written.
                amtSetupRepository.TriggerProvisioning(endpointIdBytes);
            }
            catch (Exception ex)
            {
                var m3 = "Unexpected failure triggering de-provisioning for endpoint " + endpointId + ".";
                WebApiLogger.GetNLogger(caller.userId).Error(ex, m3);

                return InternalServerError();
            }

            #endregion

            // Update audit information
            var computerName = string.Empty;
            // The computer name is used only in the audit text and stays empty when the agent
            // gives none.
            if (ni.ComputerInfo != null && ni.ComputerInfo.Name != null) { computerName = ni.ComputerInfo.Name; }

            var callerHttpInfo = emaAuditLogger.GetHttpCallerInfo(Request);

            // Audited synchronously and only after both the write and the trigger have succeeded.
            emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.Unprovision_AMTSetup,
                TenantId = caller.tenantId,
                Uri = callerHttpInfo.Uri,
                ResourceId = endpointId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = computerName,
                CallerId = caller.userId,
                CallerName = caller.userName,
                CallerIpAddress = callerHttpInfo.CallerIPAddress,
                CallerUserAgent = callerHttpInfo.CallerUserAgent,
                Event = "Triggered de-provisioning AMT Setup for Endpoint '" + computerName + "'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // 204 means the request was accepted and triggered, not that the endpoint is already
            // unprovisioned.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Validates the request to trigger provisioning of an endpoint.
        /// </summary>
        /// <param name="endpointId">The endpoint Id.</param>
        /// <param name="provisioningProfile">The provisioning profile.</param>
        /// <param name="callerInfo">The caller information.</param>
        /// <param name="mi">The output for PolicyInfoBlock. Non Null if action result is not a failure.</param>
        /// <param name="ni">The output for a NodeInfoBlock with information about the device manageability capabilities. Non Null if action result is not a failure.</param>
        /// <returns>An error result, or null if the request is valid.</returns>
        public IHttpActionResult ValidateRequestForManualAmtProvisioning(string endpointId, ProvisioningProfile<SecureString> provisioningProfile,
            CallerUserInfo callerInfo, out PolicyInfoBlock mi, out NodeInfoBlock ni)
        {
            // Both out parameters are cleared first, so every early return leaves them null;
            // callers may read them only when the result is null.
            ni = null;
            mi = null;

            // The byte form is used for both the node information lookup and the rights lookup.
            byte[] eId = EmaUtils.HexToByteArray(endpointId);

            // Exactly one of CIRA and TLS must be selected. Both true or both false give the same
            // 400, which is also logged.
            if ((provisioningProfile.UsesCIRA && provisioningProfile.UsesTLS) ||
                (!provisioningProfile.UsesCIRA && !provisioningProfile.UsesTLS))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug(ExtendedError.Create(ErrorCode.AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400).ToString());
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400).ToString());
            }

            // The CIRA intranet suffix is validated only when CIRA is chosen; a TLS request may
            // carry any suffix.
            if (provisioningProfile.UsesCIRA)
            {
                // The validator is built with 5 and 63. Anything other than
                // ValidationResult.Success rejects the suffix.
                var operation = new CiraDomainSuffixValidationOperation(5, 63);

                if (operation.ValidateEnvironmentDetectionDomainSuffix(provisioningProfile.CiraIntranetSuffix) != ValidationResult.Success)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.CIRA_INTRANET_SUFFIX_INVALID_400).ToString());
                }
            }

            // Disable provisioning if TCP relay connection to AMT is disabled, because we won't be able to connect to AMT to provision
            try
            {
                // A node that cannot be found gives 404 here, whereas Unprovision answers the same
                // failure with 400.
                if (!endpointRepository.GetNodeInformationWrapper(eId, out mi, out ni) ||
                    ni == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " cannot find endpoint " + endpointId + " with WebTools.GetNodeInformation.");
                    return NotFound();
                }

            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure calling WebTools.GetNodeInformation for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            // Provisioning needs the Manage web service permission in the endpoint's policy;
            // without it the reply is 409.
            if (!mi.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage))
            {
                return ResponseMessage(Request.CreateErrorResponse(
                    HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
            }

            try
            {
                // The endpoint management right is checked again here, with any failure giving
                // 403, so this method enforces it even when called on its own.
                var userProvisioningAccess = AccessRights.HasAnyAccess(
                        new AccessRights(false) { HasEndpointManagementAccess = true },
                        userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, eId));

                if (!userProvisioningAccess)
                {
                    // ni.ComputerInfo is read with ?. because the agent may leave it out; a null
                    // name just yields an empty spot in the log text.
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to provision endpoint " + ni.ComputerInfo?.Name + ".");

                    return StatusCode(HttpStatusCode.Forbidden);
                }

                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has the right to provisioning endpoint " + ni.ComputerInfo?.Name + ".");
            }
            catch (Exception ex)
            {
                var m = "Unexpected failure getting rights that user " + callerInfo.userName + " has for endpoint " + ni.ComputerInfo?.Name + ".";
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, m);

                return InternalServerError();
            }

            // An endpoint that reports no ME information is treated as lacking AMT and gets 400.
            if (ni.MeInfo == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + ni.ComputerInfo?.Name + " does not have AMT.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
            }

            // AMT that is globally disabled cannot be provisioned, and the request gets 400.
            if (!ni.MeInfo.IsAmtEnabled())
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("AMT in Endpoint " + ni.ComputerInfo?.Name + " is globally disabled and cannot be provisioned.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_GLOBALLY_DISABLED_400).ToString());
            }

            // CIRA requests are refused for reported versions below 393216. A version of 0 passes,
            // as in the host-based check in Provision.
            var amtVersion = ni.MeInfo.Version;
            if (provisioningProfile.UsesCIRA && amtVersion != 0 && amtVersion < 393216)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with amtversion {amtVersion} does not have support for CIRA.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_CIRA_NOT_SUPPORTED_400).ToString());
            }

            // The firmware must pass the node's validity check. Both outcomes are logged with the
            // ME version and build number.
            if (!ni.IsIntelFwValid())
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with ME version {ni.MeInfo.VersionString} and build {ni.MeInfo.FwBuildNumber} is invalid for AMT provisioning.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_FW_INVALID_400).ToString());
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with ME version {ni.MeInfo.VersionString} and build {ni.MeInfo.FwBuildNumber} is valid for AMT provisioning.");

            // The value 2, which the log text calls already provisioned, gives 409, the reverse of
            // Unprovision, which requires it.
            if (ni.MeInfo.ProvisioningStateByte == 2)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + ni.ComputerInfo?.Name + " is already provisioned.");

                return ResponseMessage(Request.CreateErrorResponse(
                    HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMT_ALREADY_PROVISIONED_409).ToString()));
            }

            // Null signals success to the caller, and at this point both out parameters are
            // non-null.
            return null;
        }

        /// <summary>
        /// Enables automatic AMT provisioning for an endpoint group.
        /// </summary>
        /// <param name="autoProvisioningRequest">The automatic provisioning settings.</param>
        /// <returns>The stored automatic provisioning record, or an error result.</returns>
        [Route("auto/set")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SetAutoProvisioningForEndpointGroup([FromBody] AutoProvisioningRequest autoProvisioningRequest)
        {
            // The caller is resolved before the null-body check, so even a rejected request
            // performs a caller lookup.
            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            AmtCertificate amtCertificate = null;
            EndpointGroup endpointGroup = null;
            // Stays empty unless a non-empty password is supplied. The empty string is what gets
            // written when no password is given.
            string adminCredentialPassword = string.Empty;
            
            if (autoProvisioningRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // A password supplied together with the random-admin-password flag is contradictory
            // and gets 400.
            if (autoProvisioningRequest.AdminCredential != null && !string.IsNullOrEmpty(autoProvisioningRequest.AdminCredential.Password))
            {
                if (autoProvisioningRequest.SetsRandomAdminPassword)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ADMINPASSWORD_NOT_REQUIRED_400).ToString());
                }

                adminCredentialPassword = autoProvisioningRequest.AdminCredential.Password;
            }

            // The hex conversion happens before the group lookup. The bytes are used for the
            // rights lookup, the record read and the write.
            var endpointGroupIdBytes = EmaUtils.HexToByteArray(autoProvisioningRequest.EndpointGroupId);

            try
            {
                 // Lookup errors, including a malformed tenant id in the group record, are caught
                 // below and answered with 500.
                 endpointGroup = await endpointGroupRepository.GetById(autoProvisioningRequest.EndpointGroupId);

                if (endpointGroup == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("EndpointGroup " + autoProvisioningRequest.EndpointGroupId + " not found.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
                }
                // A caller without a tenant id never matches, because a nullable Guid without a
                // value is not equal to a parsed Guid, so that caller gets 403.
                if (!callerInfo.tenantId.Equals(Guid.Parse(endpointGroup.TenantId)))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " and EndpointGroup " + autoProvisioningRequest.EndpointGroupId + " are not in the same tenant.");
                    return StatusCode(HttpStatusCode.Forbidden);
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Endpoint Group " + autoProvisioningRequest.EndpointGroupId + ".");
                return InternalServerError();
            }

            // Groups whose permissions forbid TCP communication are refused with 409 before the
            // rights check.
            if (!endpointGroup.Permissions.AllowTcpCommunication)
            {
                return ResponseMessage(Request.CreateErrorResponse(
                    HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
            }

            // Group-level rights are fetched by mesh id, and the endpoint management right is
            // required.
            var callerRights = userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, endpointGroupIdBytes);

            if (!AccessRights.HasAnyAccess(new AccessRights(false){HasEndpointManagementAccess = true}, callerRights))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to enable auto-provisioning for EndpointGroup " + autoProvisioningRequest.EndpointGroupId + ".");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The profile must resolve within the caller's tenant; any failed lookup gives 400.
            // The result is cast and used after the write.
            var amtProfileRepositoryResult = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, autoProvisioningRequest.AmtProfileId);

            if (!amtProfileRepositoryResult.Success)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }

            // Check if suppression of Phase2 needed.
            var suppressPhase2 = false;
            // The existing auto record, if any, decides whether the second phase may be suppressed
            // and whether the admin password changes.
            var oldRecord = amtSetupRepository.ReadDbValues(endpointGroupIdBytes, SetupType.Auto);

            // Keeping the same profile id normally suppresses the second phase. For example, an
            // old record with profile 4 and a request for profile 4 starts with suppressPhase2
            // true.
            if (oldRecord != null && oldRecord.AmtProfileId == autoProvisioningRequest.AmtProfileId)
            {
                suppressPhase2 = true;

                // For a certificate record, whose PID starts with "PKIX", changing the random MEBx
                // flag in a certificate request cancels the suppression.
                if (oldRecord.PID.StartsWith("PKIX"))
                {
                    if (autoProvisioningRequest.AmtCertificateId.HasValue && oldRecord.SetsRandomMebxPassword != autoProvisioningRequest.SetsRandomMebxPassword)
                    {
                        suppressPhase2 = false;
                    }
                }
            }

            // Stays false for a group with no prior record, so a first-time enable never asks for
            // a password change.
            var isAdminPasswordChangeNeeded = false;

            if (oldRecord != null)
            {
                // Toggling the random admin password flag in either direction cancels suppression
                // and marks the password as changed.
                if(autoProvisioningRequest.SetsRandomAdminPassword != oldRecord.SetsRandomAdminPassword)
                {
                    suppressPhase2 = false;
                    isAdminPasswordChangeNeeded = true;
                }
                else if(!autoProvisioningRequest.SetsRandomAdminPassword && !oldRecord.SetsRandomAdminPassword)
                {
                    // When neither old nor new setup uses a random password, the stored credential
                    // is decoded and compared in plain text. The using block disposes the parsed
                    // credential afterwards.
                    using (var amtCredential = _amtCredentialsRepository.ParseAmtCredentials(oldRecord))
                    {
                        var oldAmtCredentialsDTO = new AmtCredentialsDTO()
                        {
                            userName = amtCredential.UserName,
                            password = new System.Net.NetworkCredential(string.Empty, amtCredential.Password).Password
                        };

                        // The comparison uses the raw request password, not
                        // adminCredentialPassword, so an omitted credential compares as null
                        // against the stored text.
                        if (autoProvisioningRequest.AdminCredential?.Password != oldAmtCredentialsDTO.password)
                        {
                            suppressPhase2 = false;
                            isAdminPasswordChangeNeeded = true;
                        }
                    }
                }
            }

            AmtSetup<SecureString> amtSetup;

            // A certificate id selects certificate-based auto provisioning; without one the
            // host-based variant is written.
            if (autoProvisioningRequest.AmtCertificateId.HasValue)
            {
                try
                {
                    // The certificate checks match those in Provision: it must exist, be for AMT
                    // provisioning, have a private key and not be expired. Each failure gives 400.
                    amtCertificate = certificatesRepository.GetAmtCertificate(callerInfo, autoProvisioningRequest.AmtCertificateId.Value);

                    if (amtCertificate == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_ID_INVALID_400).ToString());
                    }

                    if (!amtCertificate.IsAmtProvisioningCert || !amtCertificate.HasPrivateKey)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IS_NOT_FOR_AMT_PROVISIONING_400).ToString());
                    }

                    if (amtCertificate.NotAfter < DateTime.UtcNow)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Certificate {amtCertificate.AmtCertificateId} has expired.");
                        return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_HAS_EXPIRED_400).ToString());
                    }
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting AMT Certificate with ID {autoProvisioningRequest.AmtCertificateId.Value} for enable auto-provisioning.");
                    return InternalServerError();
                }

                // Written outside the try above, so a write or read-back exception from this
                // helper is not turned into a 500 by that catch.
                amtSetup = SubmitCertificateAutoProvisioningRecordToDatabase(
                    autoProvisioningRequest.UsesEmaAccount,
                    adminCredentialPassword,
                    callerInfo,
                    endpointGroupIdBytes,
                    autoProvisioningRequest.AmtProfileId,
                    amtCertificate,
                    suppressPhase2,
                    autoProvisioningRequest.SetsRandomMebxPassword,
                    autoProvisioningRequest.SetsRandomAdminPassword,
                    isAdminPasswordChangeNeeded);
            }
            else
            {
                // Host-based auto setups cannot request a random MEBx password, so the request
                // gets 400 before anything is written.
                if (autoProvisioningRequest.SetsRandomMebxPassword)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("MEBx password change is not supported during Host Based Provisioning for endpoint " + autoProvisioningRequest.EndpointGroupId + ".");

                    return BadRequest(ExtendedError.Create(ErrorCode.MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400).ToString());
                }
                   
                // The host-based writer gets no certificate and no MEBx flag, but it does receive
                // the suppression and password-change decisions made above.
                amtSetup = SubmitHbpAutoProvisioningRecordToDatabase(
                    autoProvisioningRequest.UsesEmaAccount,
                    adminCredentialPassword,
                    callerInfo,
                    endpointGroupIdBytes,
                    autoProvisioningRequest.AmtProfileId,
                    suppressPhase2,
                    autoProvisioningRequest.SetsRandomAdminPassword,
                    isAdminPasswordChangeNeeded);
            }

            // Reuses the profile fetched before the write; its name appears in the audit text
            // below.
            var amtProfile = (AMTProfile)amtProfileRepositoryResult.Result;

            // When the profile has CIRA settings, they replace the CIRA and TLS values on the
            // returned object only; this happens after the write, so nothing is stored.
            if (amtProfile?.CIRASettings != null)
            {
                var ciraSettings = amtProfile.CIRASettings;                
                
                // Update profile entered by user with CIRA and Tunnel settings persisted in the profile.
                // Profile provided by user has this set for TLS and adding the CIRA settings from the profile because here we want to control it.
                amtSetup.Profile.UsesTLS = !ciraSettings.CIRATunnel;
                // The two flags are always opposite. For example, CIRATunnel true gives UsesCIRA
                // true and UsesTLS false.
                amtSetup.Profile.UsesCIRA = ciraSettings.CIRATunnel;
                amtSetup.Profile.CiraIntranetSuffix = ciraSettings.EnvironmentDetectionDomainSuffix;
            }

            var callerHttpInfo = emaAuditLogger.GetHttpCallerInfo(Request);

            // The audit records both the group name and the profile name in its event text.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.AutoProvisioningForEndpointGroup_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = callerHttpInfo.Uri,
                ResourceId = endpointGroup.EndpointGroupId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointGroup.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerHttpInfo.CallerIPAddress,
                CallerUserAgent = callerHttpInfo.CallerUserAgent,
                Event = "Enabled Auto Provisioning AMT Setup for Endpoint Group '" + endpointGroup.Name + "' with AMT Profile '" + amtProfile.Name + "'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // The response type is forced to Auto, and the secure password is disposed because
            // only the mask is returned.
            amtSetup.Type = SetupType.Auto;
            amtSetup.Profile.AdminPassword?.Dispose();

            // Unlike the manual Provision response, this one also carries SetsRandomAdminPassword.
            var amtSetupResponse = new AmtSetup<string>
            {
                AmtSetupId = amtSetup.AmtSetupId,
                Type = amtSetup.Type,
                PID = amtSetup.PID,
                Creation = amtSetup.Creation,
                SetsRandomMebxPassword = amtSetup.SetsRandomMebxPassword,
                Profile = new ProvisioningProfile<string>
                {
                    UsesTLS = amtSetup.Profile.UsesTLS,
                    UsesCIRA = amtSetup.Profile.UsesCIRA,
                    UsesEmaAccount = amtSetup.Profile.UsesEmaAccount,
                    CiraIntranetSuffix = amtSetup.Profile.CiraIntranetSuffix,
                    AdminPassword = PasswordMask,
                    MebxPasswordState = amtSetup.Profile.MebxPasswordState,
                    ProvisionCertificateHash = amtSetup.Profile.ProvisionCertificateHash,
                    ProvisioningDnsSuffix = amtSetup.Profile.ProvisioningDnsSuffix,
                    PPS = amtSetup.Profile.PPS
                },
                State = amtSetup.State,
                StateString = amtSetup.StateString,
                ExtraAmtInfo = amtSetup.ExtraAmtInfo,
                AmtProfileId = amtSetup.AmtProfileId,
                SetsRandomAdminPassword = amtSetup.SetsRandomAdminPassword
            };

            return Ok(amtSetupResponse);
        }

        /// <summary>
        /// Create Mesh Profile string.
        /// </summary>
        /// <param name="provisioningProfile">The provisioning profile.</param>
        /// <param name="pps"></param>
        /// <param name="nodeInfoBlock"></param>
        /// <returns></returns>
        public string CreateProfileString(ProvisioningProfile<SecureString> provisioningProfile, string pps, NodeInfoBlock nodeInfoBlock)
        {
            // The DNS suffix and certificate hash are optional. Empty values leave out the DNX and
            // ACH keys.
            string fqdn = provisioningProfile.ProvisioningDnsSuffix;
            string cert = provisioningProfile.ProvisionCertificateHash;
            bool useTls = provisioningProfile.UsesTLS;
            bool useCira = provisioningProfile.UsesCIRA;
            bool useEmaAdminCredentials = provisioningProfile.UsesEmaAccount;

            // NetworkCredential is used to turn the SecureString into plain text for encryption;
            // the plain text exists only for that call.
            NetworkCredential sstr = new NetworkCredential(string.Empty, provisioningProfile.AdminPassword);
            string suffix = provisioningProfile.CiraIntranetSuffix;

            // The keys are joined by carriage returns, and KV is always 1. For example, with the
            // EMA account, TLS and no CIRA the string starts
            // "PPS=0000-...\rMA=1\rCR=0\rKV=1\rTL=1\rAP=" followed by the encrypted password.
            string mpStr = "PPS=" + pps +
                "\rMA=" + (useEmaAdminCredentials ? "1" : "0") +
                "\rCR=" + (useCira ? "1" : "0") +
                "\rKV=1\rTL=" + (useTls ? "1" : "0") +
                "\rAP=" + EmaUtils.EncryptPassword(sstr.Password);

            // A certificate hash is present only on the certificate paths, so host-based profiles
            // never carry ACH.
            if (!string.IsNullOrEmpty(cert))
            {
                mpStr += "\rACH=" + cert;
            }

            if (!string.IsNullOrEmpty(fqdn))
            {
                mpStr += "\rDNX=" + fqdn;
            }

            // A null node block, which no caller in this class passes, simply leaves out the CS
            // serial key.
            if (nodeInfoBlock != null)
            {
                mpStr += "\rCS=" + nodeInfoBlock.Serial; 
            }

            // Unlike the other optional keys, CX is also left out for a whitespace-only suffix.
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                mpStr += "\rCX=" + suffix;
            }

            // The finished string is stored as-is by the repository write methods.
            return mpStr;
        }

        /// <summary>
        /// Add endpoint to AMT Setup with provided adoption id.
        /// </summary>
        /// <param name="endpointAdoptionRequest"></param>
        /// <returns>
        /// 200 OK if the record is found. The record is returned.
        /// 400 BadRequest if the amtSetupId is invalid or a provisioning record already exists for the provided EndpointId.
        /// 403 Forbidden if the caller user has no rights for the endpoint.
        /// 404 NotFound if the record is not found.
        /// 500 InternalServerError for any unexpected failure.
        /// </returns>
        [Route("endpoints/adopt")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.EndpointGroupsCreator,
            RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> AdoptEndpoint([FromBody]EndpointAdoptionRequest endpointAdoptionRequest)
        {
            // A null body is answered before model validation, with the model-null error code.
            if (endpointAdoptionRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Model errors are flattened into a message by WebTools, unlike the other actions,
            // which return ModelState directly.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Validation turns each failure into an ErrorCode, which is mapped to 404 or 403
                // here; every other non-success code becomes 400.
                var validationResult = await ValidateEndpointForAdoption(endpointAdoptionRequest.EndpointId, callerInfo);
                if (validationResult.Error == ErrorCode.ENDPOINTID_RECORD_NOT_FOUND)
                {
                    return NotFound();
                }

                if (validationResult.Error == ErrorCode.ENDPOINTADOPTION_CALLER_INVALID_403)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                if (validationResult.Error != ErrorCode.SUCCESS)
                {
                    return BadRequest(ExtendedError.Create(validationResult.Error).ToString());
                }

                // Reached only when validation succeeded, so NodeInfo is set. AutoProvisionRecord
                // may still be null when the group has no auto setup.
                return await CreateAmtSetupForEndpoint(
                    validationResult.NodeInfo,
                    validationResult.AutoProvisionRecord,
                    endpointAdoptionRequest.CurrentAdminCredential,
                    callerInfo);
            }
            catch (System.Exception ex)
            {
                // Any exception, including those rethrown by the setup creation, becomes a 500
                // that carries the exception.
                return InternalServerError(ex);
            }
        }

        /// <summary>
        /// Runs the user and endpoint check, refuses endpoints that already have a manual record,
        /// and collects the node info and the group's auto record for adoption.
        /// </summary>
        private async Task<EndpointAdoptionValidationResult> ValidateEndpointForAdoption(string endpointId, CallerUserInfo callerInfo)
        {
            var adoptionResult = new EndpointAdoptionValidationResult();

            byte[] endpointIdBytes = EmaUtils.HexToByteArray(endpointId);

            // Stops at the first failing code. The helper properties read below are used only
            // after this check has passed.
            adoptionResult.Error = await VerifyEndpointForAdoption(callerInfo.userId, endpointId).ConfigureAwait(false);
            if (adoptionResult.Error != ErrorCode.SUCCESS)
            {
                return adoptionResult;
            }

            // The group's auto record is keyed by the policy id taken from the helper. It may be
            // null, which later selects the full profile string.
            var autoSetupRecord = amtSetupRepository.ReadDbValues(_amtHelper.EndpointGroupPolicyInfoBlock.PolicyID, SetupType.Auto);

            // Ensure an adoption won't overwrite an existing EMA provisioning record
            if (amtSetupRepository.ReadDbValues(endpointIdBytes, SetupType.Manual) != null)
            {
                // An existing manual record blocks adoption with a 400 code so that adoption never
                // overwrites it.
                WebApiLogger.GetNLogger(callerInfo.userId).Error("The endpoint with ID: " + endpointId + " is already provisioned by EMA.");
                adoptionResult.Error = ErrorCode.ENDPOINTADOPTION_AMTSETUP_ALREADY_EXISTS_400;
                return adoptionResult;
            }

            // Returned to the action, which passes these on to the setup creation.
            adoptionResult.NodeInfo = _amtHelper.EndpointInfoBlock;
            adoptionResult.AutoProvisionRecord = autoSetupRecord;

            // Clear out any endpoint specific credentials in CIRA server in case the endpoint has been provisioned/adopted before
            amtSetupRepository.RemoveEndpointConnectInfo(endpointIdBytes);

            return adoptionResult;
        }

        /// <summary>
        /// Maps each refusal status from the helper's check onto an error code; any status not
        /// listed counts as success.
        /// </summary>
        private async Task<ErrorCode> VerifyEndpointForAdoption(Guid userId, string endpointId)
        {
            // The required right is passed as the integer form of a template with only endpoint
            // management access set.
            switch (await _amtHelper.CheckUserAndEndpointAsync(
                userId,
                endpointId,
                new AccessRights(false) { HasEndpointManagementAccess = true}.ToInt())
                .ConfigureAwait(false))
            {
                case EndpointOpStatus.InvalidEndpointId:
                    return ErrorCode.ENDPOINTID_PARAMETER_INVALID_400;

                case EndpointOpStatus.NotFound:
                    return ErrorCode.ENDPOINTID_RECORD_NOT_FOUND;

                case EndpointOpStatus.UserWithoutAccess:
                    return ErrorCode.ENDPOINTADOPTION_CALLER_INVALID_403;

                case EndpointOpStatus.AmtNotPresent:
                    return ErrorCode.AMT_NOT_SUPPORTED_400;

                case EndpointOpStatus.FwNotReady:
                    return ErrorCode.AMT_GLOBALLY_DISABLED_400;

                case EndpointOpStatus.BadProvisioningState:
                    return ErrorCode.AMT_PROVISION_STATE_CONFLICT_409;
            }

            // Any status without a case, including one meaning success, falls through to SUCCESS.
            return ErrorCode.SUCCESS;
        }

        /// <summary>
        /// Not async, so null arguments throw at once instead of being stored in the returned task;
        /// AdoptEndpoint's catch still turns them into a 500.
        /// </summary>
        private Task<IHttpActionResult> CreateAmtSetupForEndpoint(
            NodeInfoBlock nodeInfo,
            AmtSetup<SecureString> autoProvisionRecord,
            string currentAdminCredential,
            CallerUserInfo callerInfo)
        {
            if (nodeInfo == null)
            {
                throw new ArgumentNullException(nameof(nodeInfo));
            }

            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            // The actual work runs in the async method after the argument checks have passed.
            return CreateAmtSetupForEndpointAsync(nodeInfo, autoProvisionRecord, currentAdminCredential, callerInfo);
        }

        private async Task<IHttpActionResult> CreateAmtSetupForEndpointAsync(
            NodeInfoBlock nodeInfo,
            AmtSetup<SecureString> autoProvisionRecord,
            string currentAdminCredential,
            CallerUserInfo callerInfo)
        {
            try
            {
                // The PID is chosen from the endpoint's reported mode: admin mode takes
                // AdminModePId and every other mode takes ClientModePId.
                var pid = nodeInfo.MeInfo.IsAdminMode() ? AdminModePId : ClientModePId;
                // The content of the profile string depends on whether the group has an auto
                // record; see GenerateProfileString.
                var mpStr = GenerateProfileString(nodeInfo, autoProvisionRecord, currentAdminCredential);

                // The adoption write also receives the group's auto record, which may be null.
                amtSetupRepository.WriteDbValuesForEndpointAdoption(nodeInfo.NodeID, mpStr, pid, autoProvisionRecord);

                var callerHttpInfo = emaAuditLogger.GetHttpCallerInfo(Request);
                // The audit uses the hex node id as both resource id and event text, and an empty
                // name when the agent reports none.
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ProvisionedEndpointAdoption,
                    TenantId = callerInfo.tenantId,
                    Uri = callerHttpInfo.Uri,
                    ResourceId = nodeInfo.NodeIdHex,
                    ResourceType = LogResourceType.INTEL_AMT_SETUP,
                    ResourceName = nodeInfo.ComputerInfo?.Name ?? string.Empty,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerHttpInfo.CallerIPAddress,
                    CallerUserAgent = callerHttpInfo.CallerUserAgent,
                    Event = "Provisioned endpoint '" + nodeInfo.NodeIdHex + "' adopted by EMA.",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // The failure is logged with the node id and rethrown, so the caller decides the
                // HTTP result.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure saving IntelAmtSetup in DB to adopt endpoint with Id " + nodeInfo.NodeIdHex + ".");
                throw;
            }

            // The record is read back through the normal manual lookup, which re-applies the
            // rights, state and profile checks to the new record.
            var result = GetProvisioningRecordById(nodeInfo.NodeIdHex, false);
            // Only a successful lookup is changed: the response then reports Auto, while errors
            // pass through untouched.
            if (result is System.Web.Http.Results.OkNegotiatedContentResult<AmtSetup<string>> okResult)
            {
                okResult.Content.Type = SetupType.Auto;
            }
            
            return result;
        }

        /// <summary>
        /// Builds the stored profile string for adoption from the caller-supplied current admin
        /// password.
        /// </summary>
        private string GenerateProfileString(NodeInfoBlock nodeInfo, AmtSetup<SecureString> autoProvisionRecord, string currentAdminCredential)
        {
            // With no group auto record, a full CIRA profile is built. With one, only the MA and
            // AP keys are written, for example "MA=1\rAP=" followed by the encrypted password.
            if (autoProvisionRecord == null)
            {
                // host-based without any auto-provisioning record
                var sg = new StringGenerator();

                // The default adoption profile uses the EMA account and CIRA without TLS, with a
                // random 8-letter lowercase intranet suffix.
                var pp = new ProvisioningProfile<SecureString>
                {
                    AdminPassword = new SecureString(),
                    CiraIntranetSuffix = sg.GenerateAlphabeticLowerCaseString(8),
                    ProvisionCertificateHash = string.Empty,
                    ProvisioningDnsSuffix = string.Empty,
                    UsesCIRA = true,
                    UsesTLS = false,
                    UsesEmaAccount = true
                };

                // The plain password is copied character by character into the SecureString for
                // CreateProfileString to encrypt.
                foreach (var c in currentAdminCredential)
                {
                    pp.AdminPassword.AppendChar(c);
                }

                // Uses the same all-zero PPS as manual provisioning and includes this node's
                // serial.
                return CreateProfileString(pp, "0000-0000-0000-0000-0000-0000-0000-0000", nodeInfo);
            }
            else
            {
                // auto-provisioning profile
                return "MA=" + (autoProvisionRecord.Profile.UsesEmaAccount ? "1" : "0") +
                    "\rAP=" + EmaUtils.EncryptPassword(currentAdminCredential);
            }
        }

        /// <summary>
        /// Shared read path for both GET routes; isAuto picks the record type, the state filter and
        /// the rights source.
        /// </summary>
        private IHttpActionResult GetProvisioningRecordById(string amtSetupId, bool isAuto)
        {
            // Both routes are checked with the endpoint id validator before the hex conversion,
            // including the auto route.
            if (!EmaUtils.IsValidEndpointId(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            AmtSetup<SecureString> amtSetup = null;

            byte[] bAmtSetupId = EmaUtils.HexToByteArray(amtSetupId);

            var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            #region Get amtSetup

            try
            {
                // The record type passed to the repository follows isAuto; read failures are
                // logged and give 500.
                amtSetup = amtSetupRepository.ReadDbValues(bAmtSetupId, isAuto ? SetupType.Auto :  SetupType.Manual);
            }
            catch (Exception ex)
            {
                var m2 = "Unexpected failure getting provisioning record for amtSetup " + amtSetupId + ".";
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, m2);

                return InternalServerError();
            }

            if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " not found.");
                return NotFound();
            }

            // Auto lookups accept only MeshPolicy records, and manual lookups reject them, so one
            // id never serves both routes.
            if (isAuto &&amtSetup.State != AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " exists, but not for auto provisioning.");
                return NotFound();
            }

            if (!isAuto && amtSetup.State == AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " exists, but not for manual provisioning.");
                return NotFound();
            }

            #endregion

            #region Validate User Rights

            bool hasEndpointManagementRight;

            try
            {
                // Rights come from the mesh lookup for auto and the node lookup for manual. The
                // template has no flags set, unlike the write actions, which set
                // HasEndpointManagementAccess.
                hasEndpointManagementRight = isAuto
                    ? AccessRights.HasAnyAccess(new AccessRights(false), userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, bAmtSetupId))
                    : AccessRights.HasAnyAccess(new AccessRights(false), userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, bAmtSetupId));
            }
            catch (Exception ex)
            {
                var m4 = $"Unexpected failure getting right that user {callerInfo.userId} has for amtSetup {amtSetupId}.";
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, m4);

                return InternalServerError();
            }

            if (!hasEndpointManagementRight)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to get amtSetup record for " + amtSetupId + ".");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has right to read amtSetup record for " + amtSetupId + ".");

            // Zero is only a placeholder; it is used only when the record has a profile id.
            var amtProfileId = 0;

            if (amtSetup.AmtProfileId != null)
            {
                amtProfileId = (int)amtSetup.AmtProfileId;

                var amtProfileRepositoryResult = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileId);
                // A failure whose message contains "Unexpected exception" counts as a server error
                // and gives 500; any other failure, below, gives 404.
                if (!amtProfileRepositoryResult.Success && amtProfileRepositoryResult.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occured while getting the amt profile by Id{amtProfileId}:{amtProfileRepositoryResult.Message}");
                    return InternalServerError();
                }

                if (!amtProfileRepositoryResult.Success)
                {
                    return NotFound();
                }

                var amtProfile = (AMTProfile)amtProfileRepositoryResult.Result;

                // CIRA settings from the profile override the stored CIRA, TLS and suffix values
                // in the response only; the record is not rewritten.
                if (amtProfile?.CIRASettings != null)
                {
                    var ciraSettings = amtProfile.CIRASettings;

                    // Update profile string with CIRA and Tunnel settings persisted in the profile.
                    amtSetup.Profile.UsesTLS = !ciraSettings.CIRATunnel;
                    amtSetup.Profile.UsesCIRA = ciraSettings.CIRATunnel ? true : false;
                    amtSetup.Profile.CiraIntranetSuffix = ciraSettings.EnvironmentDetectionDomainSuffix;
                }
            }

            #endregion Validate User Rights

            // The type is set from the route, and the secure password is disposed before the
            // masked copy is built.
            amtSetup.Type = isAuto ? SetupType.Auto : SetupType.Manual;
            amtSetup.Profile.AdminPassword?.Dispose();

            // The real password never leaves this method; AdminPassword always carries
            // PasswordMask.
            var amtSetupResponse = new AmtSetup<string>
            {
                AmtSetupId = amtSetup.AmtSetupId,
                Type = amtSetup.Type,
                PID = amtSetup.PID,
                Creation = amtSetup.Creation,
                SetsRandomMebxPassword = amtSetup.SetsRandomMebxPassword,

                Profile = new ProvisioningProfile<string>
                {
                    UsesTLS = amtSetup.Profile.UsesTLS,
                    UsesCIRA = amtSetup.Profile.UsesCIRA,
                    UsesEmaAccount = amtSetup.Profile.UsesEmaAccount,
                    CiraIntranetSuffix = amtSetup.Profile.CiraIntranetSuffix,
                    AdminPassword = PasswordMask,
                    MebxPasswordState = amtSetup.Profile.MebxPasswordState,
                    ProvisionCertificateHash = amtSetup.Profile.ProvisionCertificateHash,
                    ProvisioningDnsSuffix = amtSetup.Profile.ProvisioningDnsSuffix,
                    PPS = amtSetup.Profile.PPS
                },
                State = amtSetup.State,
                StateString = amtSetup.StateString,
                ExtraAmtInfo = amtSetup.ExtraAmtInfo,
                AmtProfileId = amtSetup.AmtProfileId,
                SetsRandomAdminPassword = amtSetup.SetsRandomAdminPassword
            };

            // 200 with the masked record; CreateAmtSetupForEndpointAsync relies on this exact
            // result type to relabel adopted records.
            return Ok(amtSetupResponse);
        }
    }
}
