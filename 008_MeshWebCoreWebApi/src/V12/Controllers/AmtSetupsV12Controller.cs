/*
 * Serves versioned routes that read, create and delete AMT setup records, and that adopt an
 * endpoint which is already provisioned. A record belongs either to one endpoint (manual) or to an
 * endpoint group (auto). Each action resolves the caller, validates its input, checks the caller's
 * rights through the user manager wrapper, and then reads or writes through the setup repository
 * before writing an audit entry. Manual provisioning builds a profile string with
 * CreateProfileString, stores it through SubmitManualProvisioningRecordToDatabase, and then tells
 * the endpoint to act. Every response that carries a record is copied into a string-typed model in
 * which PasswordMask replaces the admin password, after the secure password has been disposed.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshServersCommon;
using MeshInterface;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using Newtonsoft.Json.Linq;
using System.DirectoryServices.AccountManagement;
using System.Security;
using System.Text.RegularExpressions;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.Common;
using ManualProvisioningRequest = MeshWebCore.WebApi.Models.ManualProvisioningRequest;
using ManualUnprovisioningRequest = MeshWebCore.WebApi.Models.ManualUnprovisioningRequest;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// End of life. Replaced by AmtProvisioningController.
    /// </summary>
    [RouteMultiPrefix("api/v12/amtSetups")]
    public class AmtSetupsV12Controller : ApiController
    {
        /// <summary>
        /// Reads, writes, deletes and triggers setup records. Every action in this controller goes
        /// through it, keyed by raw byte IDs converted from the hex IDs in the request.
        /// </summary>
        readonly IAmtSetupRepository amtSetupRepository;
        /// <summary>
        /// Turns the request principal into CallerUserInfo. Its userId keys the logger, the rights
        /// lookups and the audit entries, and its tenantId scopes the profile lookups.
        /// </summary>
        readonly ICallerInfoHelper callerInfoHelper;
        readonly IEndpointRepository endpointRepository;
        readonly IEndpointGroupRepository endpointGroupRepository;
        /// <summary>
        /// Supplies a caller's rights either for a node (endpoint) ID or, through the MeshId call,
        /// for a group ID. The result is then tested with AccessRights.HasAnyAccess against a
        /// required-rights object.
        /// </summary>
        readonly IUserManagerWrapper userManagerWrapper;
        readonly IAmtProvisioningCertificatesRepository certificatesRepository;
        readonly IAMTProfileRepository amtProfileRepository;
        /// <summary>
        /// This field is named like a type. Where the static type of the same name is needed, the
        /// code spells out its full namespace, as with the MEBx password state in Provision.
        /// </summary>
        readonly IEmaUtils EmaUtils;
        readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Set once in the constructor, in UTC, and used as ExecutionStartTimeUtc in every audit
        /// entry. Web API builds one controller per request, so this marks roughly when the request
        /// started.
        /// </summary>
        readonly DateTime execStartTime;

        /// <summary>
        /// Used only in SetAutoProvisioningForEndpointGroup, to decode the stored admin credential
        /// of an existing auto record so it can be compared with the request's password.
        /// </summary>
        readonly IAmtCredentialsRepository _amtCredentialsRepository;
        /// <summary>
        /// Used only for adoption. Its user and endpoint check supplies the status, and
        /// ValidateEndpointForAdoption then reads its EndpointGroupPolicyInfoBlock and
        /// EndpointInfoBlock.
        /// </summary>
        readonly IAmtHelper _amtHelper;

        /// <summary>
        /// PID written by CreateAmtSetupForEndpointAsync when the endpoint's ME reports admin mode.
        /// ClientModePId below is written in every other case.
        /// </summary>
        private const string AdminModePId = "PKIXXXXX";
        private const string ClientModePId = "HBPXXXXX";

        /// <summary>
        /// Sent in place of the admin password in every record response built here, so no response
        /// body from this controller carries the real password.
        /// </summary>
        public const string PasswordMask = "********";

        /// <summary>
        /// Leaves every dependency null and execStartTime at DateTime.MinValue. An action on such
        /// an instance throws NullReferenceException as soon as it reaches a dependency.
        /// </summary>
        public AmtSetupsV12Controller() { }

        /// <summary>
        /// Stores each injected dependency and stamps execStartTime with the current UTC time,
        /// which later becomes the audit start time.
        /// </summary>
        public AmtSetupsV12Controller(IAmtSetupRepository amtSetupRepository, IEndpointRepository endpointRepository, IEndpointGroupRepository endpointGroupRepository,
            ICallerInfoHelper callerInfoHelper, IUserManagerWrapper userManagerWrapper, IAmtProvisioningCertificatesRepository certificatesRepository
            , IAMTProfileRepository amtProfileRepository, IEmaUtils emaUtils, IEmaAuditLogger emaAuditLogger, IAmtCredentialsRepository amtCredentialsRepository
            , IAmtHelper amtHelper)
        {
            this.amtSetupRepository = amtSetupRepository;
            this.endpointRepository = endpointRepository;
            this.endpointGroupRepository = endpointGroupRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userManagerWrapper = userManagerWrapper;
            this.certificatesRepository = certificatesRepository;
            this.amtProfileRepository = amtProfileRepository;
            this.EmaUtils = emaUtils;
            this.emaAuditLogger = emaAuditLogger;
            _amtCredentialsRepository = amtCredentialsRepository;
            this.execStartTime = DateTime.UtcNow;
            _amtHelper = amtHelper;
        }

        #region GET endpointprovisioning/{amtSetupId}

        /// <summary>
        /// Gets manual provision record.
        /// </summary>
        /// <param name="amtSetupId"></param>
        /// <returns></returns>
        [Obsolete]
        [Route("endpoints/{amtSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetManualProvisioningRecordById(string amtSetupId = null)
        {
            // Calls the shared lookup with isAuto false. The ID is treated as an endpoint ID, the
            // record must not be in MeshPolicy state, and rights are looked up per node.
            return GetProvisioningRecordById(amtSetupId, false);
        }

        /// <summary>
        /// Gets auto provision record.
        /// </summary>
        /// <param name="amtSetupId"></param>
        /// <returns></returns>
        [Obsolete]
        [Route("auto/{amtSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager)]
        public IHttpActionResult GetAutoProvisioningRecordById(string amtSetupId = null)
        {
            // Calls the same shared lookup with isAuto true. The ID names an endpoint group, only
            // MeshPolicy records are returned, and rights are looked up per group.
            return GetProvisioningRecordById(amtSetupId, true);
        }

        /// <summary>
        /// Deletes the manual provisioning record of an endpoint.
        /// </summary>
        /// <param name="amtSetupId"></param>
        /// <returns></returns>
        [Obsolete]
        [Route("endpoints/{amtSetupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> DeleteManualProvisioningRecordById(string amtSetupId = null)
        {
            // Rejects malformed IDs before any conversion, so HexToByteArray below only sees IDs
            // that passed this check.
            if (!EmaUtils.IsValidEndpointId(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            AmtSetup<SecureString> amtSetup = null;
            byte[] endpointIdBytes = EmaUtils.HexToByteArray(amtSetupId);
            // The caller is resolved after input validation, so a malformed ID gets its 400
            // without a caller lookup.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Reads the manual record for this node. A repository exception is logged and
                // answered with 500 before anything is deleted.
                amtSetup = amtSetupRepository.ReadDbValues(endpointIdBytes, SetupType.Manual);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting provisioning record for amtSetup " + amtSetupId + ".");
                return InternalServerError();
            }
            // A missing record is a 404, and nothing is deleted or audited.
            if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " not found.");
                return NotFound();
            }
            // Records in MeshPolicy state belong to endpoint groups. The manual route reports them as
            // not found, so it never deletes one.
            if (amtSetup.State == AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " exists, but not for manual provisioning.");
                return NotFound();
            }

            // The caller needs endpoint management access on this node. The 403 is decided only
            // after the record has been found and its state checked, so a missing record yields
            // 404 for any caller.
            AccessRights rights = new AccessRights(false) { HasEndpointManagementAccess = true };
            if (!AccessRights.HasAnyAccess(rights, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdBytes)))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to get amtSetup record for " + amtSetupId + ".");
                return StatusCode(HttpStatusCode.Forbidden);
            }
            WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has right to delete amtSetup record " + amtSetupId + ".");

            try
            {
                // The delete runs only after the record, its state and the caller's rights have
                // all passed. A repository failure is logged and returns 500, with no audit entry.
                amtSetupRepository.DeleteDbValues(endpointIdBytes, callerInfo.userId);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure when user " + callerInfo.userId.ToString() +" tried to delete provisioning record for endpoint " + amtSetupId + ".");
                return InternalServerError();
            }

            // Fetches the computer name for the audit text. By the time this runs the record has
            // already been deleted.
            string nodeName = (await endpointRepository.GetEndpointByIdAsync(endpointIdBytes)).ComputerName;

            var caller = emaAuditLogger.GetHttpCallerInfo(base.Request);

            // The audit write is awaited, so the 204 is sent only after the entry has been handed
            // to the logger, and ExecutionEndTimeUtc is taken at that moment.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.DeleteManualProvisioning_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = caller.Uri,
                ResourceId = amtSetupId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = nodeName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = caller.CallerIPAddress,
                CallerUserAgent = caller.CallerUserAgent,
                Event = $"Deleted Manual Provisioning AMT Setup for Endpoint '{nodeName}'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // Success returns 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes the auto provisioning record of an endpoint group.
        /// </summary>
        /// <param name="amtSetupId"></param>
        /// <returns></returns>
        [Obsolete]
        [Route("auto/{amtSetupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> DeleteAutoProvisioningRecordById(string amtSetupId = null)
        {
            // This route does not call IsValidEndpointId. It checks for empty input, then for an
            // existing endpoint group, then for a successful hex conversion, and each failure
            // gives the same 400 code.
            if (string.IsNullOrEmpty(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }

            // The group is fetched first so that a nonexistent group is rejected before any record
            // read. Its Name is also used as the audit resource name.
            var endpointGroup = await endpointGroupRepository.GetById(amtSetupId);
            if (endpointGroup == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }

            //convert endpointGroupId to byte[]
            byte[] endpointGroupIdBytes = EmaUtils.HexToByteArray(amtSetupId);
            // A null result from the hex conversion is treated as an invalid ID, the same as a
            // missing group.
            if (endpointGroupIdBytes == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            AmtSetup<SecureString> amtSetup;
            try
            {
                // Reads the group's auto record. A read failure is logged and answered with 500.
                amtSetup = amtSetupRepository.ReadDbValues(endpointGroupIdBytes, SetupType.Auto);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting provisioning record for amtSetup " + amtSetupId + ".");
                return InternalServerError();
            }
            if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " not found.");
                return NotFound();
            }

            // This is the inverse of the manual rule: only MeshPolicy records count as auto records.
            if (amtSetup.State != AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " exists, but not for auto provisioning.");
                return NotFound();
            }

            AccessRights rights = new AccessRights(false) { HasEndpointManagementAccess = true };
            // Rights are checked against the group ID through the MeshId lookup, not against a
            // node. Management access is required, as for the manual delete.
            if (!AccessRights.HasAnyAccess(rights, userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, endpointGroupIdBytes)))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to get amtSetup record for " + amtSetupId + ".");
                return StatusCode(HttpStatusCode.Forbidden);
            }
            WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has right to delete amtSetup record " + amtSetupId + ".");
            
            try
            {
                // The delete runs only after the existence, state and rights checks. A failure
                // returns 500 without an audit entry.
                amtSetupRepository.DeleteDbValues(endpointGroupIdBytes, callerInfo.userId);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure when user " + callerInfo.userId.ToString() +" tried to delete provisioning record for endpoint " + amtSetupId + ".");
                return InternalServerError();
            }

            // The profile suffix stays empty unless the deleted record carried a profile ID and
            // that lookup succeeds. A failed lookup only drops the suffix. For example, group
            // 'Lab' with profile 'Base' gives "...Endpoint Group 'Lab' with AMT Profile 'Base'".
            string profileName = string.Empty;
            if (amtSetup.AmtProfileId.HasValue)
            {
                var result = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtSetup.AmtProfileId.Value);
                if (result.Success)
                {
                    AMTProfile amtProfile = (AMTProfile)result.Result;
                    profileName = $" with AMT Profile '{amtProfile.Name}'";
                }
            }

            var caller = emaAuditLogger.GetHttpCallerInfo(base.Request);

            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.DeleteAutoProvisioning_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = caller.Uri,
                ResourceId = amtSetupId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointGroup.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = caller.CallerIPAddress,
                CallerUserAgent = caller.CallerUserAgent,
                Event = $"Deleted Auto Provisioning AMT Setup for Endpoint Group '{endpointGroup.Name}'{profileName}",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // Success returns 204, the same as the manual delete.
            return StatusCode(HttpStatusCode.NoContent);
        }

        #endregion

        #region POST endpointprovisioning/provision

        /// <summary>
        /// Manually provisions the endpoint specified by the EndpointId property in the provision request, according to the specifications in the request.
        /// Once provisioning is triggered and completes on the endpoint, another http call to <see cref="GetManualProvisioningRecordById"/> with the EndpointId property
        /// the same as that used for this provision list retrieves the status of the provisioning operation.
        /// 
        /// This call should be preceeded by a call to <see cref="GetManualProvisioningRecordById"/> with the EndpointId parameter as per this provision command. If the
        /// endpoint is provisioned already, this call will not issue another provisioning action on the endpoint and will return a status of 409 Conflict.
        /// 
        /// To issue an unprovision command add the EndpointId property as the EndpointId parameter to <see cref="Unprovision"/>.
        /// </summary>
        /// <param name="manualProvisioningRequest"></param>
        /// <returns></returns>
        [Obsolete]
        [Route("endpoints/provision")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult Provision(ManualProvisioningRequest manualProvisioningRequest)
        {
            // A missing body is rejected with its own error code before model validation runs.
            if (manualProvisioningRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Model validation failures are returned as the raw ModelState, not as an
            // ExtendedError string.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The caller is needed below both for the rights lookup and for the logger.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            //convert endpointId to byte[]

            string endpointId = manualProvisioningRequest.EndpointId;
            byte[] nodeId = EmaUtils.HexToByteArray(endpointId);

            try
            {
                // A caller without management rights gets 400 when no setup record exists for the
                // node and 403 when one does, depending on amtSetupRepository.Exists.
                // ValidateRequestForManualAmtProvisioning runs the same rights test again later.
                AccessRights rights = new AccessRights(false) { HasEndpointManagementAccess = true };
                //if the user doesn't have endpoint management rights, check to see if endpoint record doesn't exist.
                //return based on that.
                if (!AccessRights.HasAnyAccess(rights, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, nodeId)))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User { callerInfo.userName } has no right to AMT provision endpoint {endpointId}.");
                    if (!amtSetupRepository.Exists(nodeId))
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
                    }
                    return StatusCode(HttpStatusCode.Forbidden);
                }

                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has right to AMT provision endpoint {endpointId}.");
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting rights that user " + callerInfo.userId.ToString() + " has for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            // These are filled by whichever branch runs and then read by the shared audit and
            // response code after the branches.
            string computerName = null;
            string pid = null;
            string auditEvent = null;
            MeshInterface.NodeInfoBlock nib = null;
            AmtSetup<SecureString> amtSetup = null;

            /**
             * Constructing the ProvisioningProfile instance which is used to generate a profile string which is persisted to the database.
             * X.509 certificate provisioning attributes are considered to be null at this stage to allow the shared logic that follows to
             * validate the request before host-based or certificate provisioning is used.
             */
            MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> provisioningProfile = new MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString>
            {
                AdminPassword = new SecureString(),
                CiraIntranetSuffix = manualProvisioningRequest.CiraIntranetSuffix,
                ProvisionCertificateHash = string.Empty,
                ProvisioningDnsSuffix = string.Empty,
                UsesCIRA = manualProvisioningRequest.UsesCira,
                UsesTLS = manualProvisioningRequest.UsesTls,
                UsesEmaAccount = manualProvisioningRequest.UsesEmaAccount
            };
            // SecureString is filled one character at a time with AppendChar. CreateProfileString
            // later turns it back into plain text so it can encrypt it.
            var amtAdminPassword = manualProvisioningRequest.AdminCredential.Password;
            for (int i = 0; i < amtAdminPassword.Length; i++)
            {
                provisioningProfile.AdminPassword.AppendChar(amtAdminPassword[i]);
            }

            // Only the presence of AmtCertificateId picks the path: null means host-based, and any
            // value means certificate-based.
            bool provisionWithCertificate = manualProvisioningRequest.AmtCertificateId != null;
            computerName = string.Empty;
            if (!provisionWithCertificate)
            {
                #region Host Based AMT Provisioning

                // On the host-based path a random MEBx password is refused before any endpoint
                // lookup, so this 400 takes priority over every endpoint validation error.
                if (manualProvisioningRequest.SetsRandomMebxPassword)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"MEBx password change is not supported during Host Based Provisioning for endpoint {endpointId}.");
                    return BadRequest(ExtendedError.Create(ErrorCode.MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400).ToString());
                }

                // Validation fills nib when it succeeds. A non-null result is an error response
                // and is returned unchanged.
                IHttpActionResult result = ValidateRequestForManualAmtProvisioning(manualProvisioningRequest.EndpointId, provisioningProfile, callerInfo, out var mi, out nib);
                if (result != null)
                {
                    return result;
                }

                // computerName stays empty when the node has no computer info or name. It is used
                // in the audit text and resource name.
                if (nib.ComputerInfo?.Name != null) computerName = nib.ComputerInfo.Name;

                // Host-based provisioning needs a firmware version of at least 393472, and a
                // reported version of 0 skips this test. For example, 393471 gives 400, while 0
                // and 393472 continue.
                uint version = nib.MeInfo.Version;
                if (version != 0 && version < 393472)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_HBP_PROVISIONING_NOT_SUPPORTED_400).ToString());
                }

                pid = "HBPX-XXXX";    // PID (last 4 chars will be updated with bytes of node id in the stored procedure (padded with 0))

                try
                {
                    // The helper logs and rethrows write or read-back failures, and this catch
                    // turns them into 500.
                    amtSetup = SubmitManualProvisioningRecordToDatabase(nib, provisioningProfile, pid, callerInfo);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to host-based provision AMT with endpointId {endpointId}.");
                    return InternalServerError();
                }

                // trigger aggregator to start the provisioning process by opening a TCP tunnel.
                try
                {
                    // The record is already written when this runs, so a failure here returns 500
                    // with the record still stored.
                    amtSetupRepository.TriggerProvisioning(nib.NodeID);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure trying to trigger provisioning for endpointId {endpointId}.");
                    return InternalServerError();
                }

                // Audit logging (async not necessary)
                auditEvent = $"Triggered Host Based Provisioning AMT Setup for Endpoint '{computerName}'";

                #endregion
            }
            else
            {
                #region Certificate based AMT Provisioning

                // On this path the certificate checks run before endpoint validation. A missing
                // certificate gives CERTIFICATE_ID_INVALID, one that is not a provisioning
                // certificate or has no private key gives the not-for-provisioning code, and one
                // whose NotAfter is before the current UTC time gives the expired code.
                AmtCertificate amtCertificate = null;

                try
                {
                    // The lookup is scoped by callerInfo, and a repository exception is logged
                    // with the certificate ID and answered with 500.
                    amtCertificate = certificatesRepository.GetAmtCertificate(callerInfo, manualProvisioningRequest.AmtCertificateId.Value);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId)
                        .Error(e, string.Format("Unexpected failure getting AMT Certificate with ID {0} for provisioning.", manualProvisioningRequest.AmtCertificateId));
                    return InternalServerError();
                }

                if (amtCertificate == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(string.Format("AMT Certificate with ID {0} does not exist.",
                        manualProvisioningRequest.AmtCertificateId));
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_ID_INVALID_400).ToString());
                }

                if (!amtCertificate.IsAmtProvisioningCert || !amtCertificate.HasPrivateKey)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId)
                        .Error(string.Format("AMT Certificate {0} is not an AMT provisiong certificate.",
                            manualProvisioningRequest.AmtCertificateId));
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IS_NOT_FOR_AMT_PROVISIONING_400).ToString());
                }

                if (amtCertificate.NotAfter < DateTime.UtcNow)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug(string.Format("Certificate {0} has expired.",
                        amtCertificate.AmtCertificateId));
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_HAS_EXPIRED_400).ToString());
                }

                // Only the certificate path can ask for a random MEBx password. It is stored as a
                // pending state in the profile and passed to WriteDbValues.
                if (manualProvisioningRequest.SetsRandomMebxPassword)
                {
                    provisioningProfile.MebxPasswordState = MeshServersCommon.code.EmaUtils.MebxPasswordState.setRandomMebxPasswordPending;
                }

                // These fill the fields that were left empty at construction, so
                // CreateProfileString adds ACH and DNX entries only on this path.
                provisioningProfile.ProvisionCertificateHash = amtCertificate.Thumbprint;
                provisioningProfile.ProvisioningDnsSuffix = amtCertificate.CommonName;

                // Validation runs only now, after the certificate fields are set. Any
                // endpoint-level error is therefore reported only for a usable certificate.
                var validationResult = ValidateRequestForManualAmtProvisioning(manualProvisioningRequest.EndpointId, provisioningProfile, callerInfo, out var mi, out nib);

                if (validationResult != null)
                {
                    return validationResult;
                }

                if (nib.ComputerInfo?.Name != null) computerName = nib.ComputerInfo.Name;

                // The certificate path stores a PKIX-prefixed PID, while the host-based path
                // stores an HBPX-prefixed one.
                pid = "PKIX-XXXX";   // PID (last 4 chars will be updated with bytes of node id in the stored procedure (padded with 0))

                try
                {
                    amtSetup = SubmitManualProvisioningRecordToDatabase(nib, provisioningProfile, pid, callerInfo);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to certificate provision AMT with endpointId {endpointId}.");
                    return InternalServerError();
                }

                // trigger aggregator to start the provisioning process by opening a TCP tunnel.
                try
                {
                    // Unlike the host-based path, this one sends an activation message addressed
                    // by the hex endpoint ID instead of calling TriggerProvisioning with node
                    // bytes.
                    amtSetupRepository.SendAmtActivationMessage(endpointId);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure trying to SendAmtActivationMessage for endpointId {endpointId}.");
                    return InternalServerError();
                }

                // Audit logging (async not necessary)
                auditEvent = $"Triggered Certificate Provisioning AMT Setup for Endpoint '{computerName}'";

                #endregion
            }

            // Both branches end here. The audit call is synchronous, and its event text comes from
            // whichever branch ran.
            var caller = emaAuditLogger.GetHttpCallerInfo(base.Request);

            emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.Provision_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = caller.Uri,
                ResourceId = endpointId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = computerName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = caller.CallerIPAddress,
                CallerUserAgent = caller.CallerUserAgent,
                Event = auditEvent,
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // Type is set on the record that was read back, and its secure password is disposed
            // before the string response is built from it.
            amtSetup.Type = SetupType.Manual;
            amtSetup.Profile.AdminPassword?.Dispose();

            // Copies the stored record into the string model and replaces the password with
            // PasswordMask. SetsRandomAdminPassword is not copied on this route.
            AmtSetup<string> amtSetupResponse = new AmtSetup<string>
            {
                AmtSetupId = amtSetup.AmtSetupId,
                Type = amtSetup.Type,
                PID = amtSetup.PID,
                Creation = amtSetup.Creation,
                SetsRandomMebxPassword = amtSetup.SetsRandomMebxPassword,
                Profile = new MeshWebCore.WebApi.Models.ProvisioningProfile<string>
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

            // Returns 200 with the record as stored, not 204, so the caller sees its PID and
            // state.
            return Ok(amtSetupResponse);
        }

        #endregion

        /// <summary>
        /// Builds the profile string, writes it with the all-zero PPS and state 1, and then reads
        /// the manual record back so the caller receives the record as stored, including its PID
        /// and creation time. Failures are logged with the node's hex ID and rethrown for the
        /// caller to map.
        /// </summary>
        public AmtSetup<SecureString> SubmitManualProvisioningRecordToDatabase(MeshInterface.NodeInfoBlock ni, MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> provisioningProfile, string pid, CallerUserInfo callerInfo)
        {
            // This value follows "PPS=" at the start of the profile string built below.
            string pps = "0000-0000-0000-0000-0000-0000-0000-0000"; // PPS
            Int16 state = 1;    // Preferred Manual state
            byte[] nodeId = ni.NodeID;
            string nodeIdHex = ni.NodeIdHex;

            // Guards the profile before CreateProfileString reads its fields.
            if (provisioningProfile == null)
            {
                throw new ArgumentNullException(nameof(provisioningProfile));
            }

            string profile = CreateProfileString(provisioningProfile, pps, ni);

            try
            {
                // The MEBx state from the profile is stored next to the profile string. A write
                // failure is logged and rethrown, so no read-back is attempted.
                amtSetupRepository.WriteDbValues(nodeId, pid, profile, callerInfo.userId, state, provisioningProfile.MebxPasswordState);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure updating IntelAmtSetup in DB for endpointId " +
                   nodeIdHex + ".");
                throw;
            }

            // read the provisioning record with the state and return that
            AmtSetup<SecureString> amtSetup = null;
            try
            {
                // The read-back uses the Manual setup type, matching the type the record was
                // written under.
                amtSetup = amtSetupRepository.ReadDbValues(nodeId, SetupType.Manual);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting provisioning record for endpointId " +
                  nodeIdHex + ".");
                throw;
            }
            return amtSetup;
        }

        /// <summary>
        /// Enables host-based auto provisioning for a group: the repository receives null for the
        /// certificate and false for the random MEBx flag. The group's auto record is then read
        /// back. Failures at either step are logged with the group's hex ID and rethrown.
        /// </summary>
        public AmtSetup<SecureString> SubmitHbpAutoProvisioningRecordToDatabase(bool usesEmaAccount, string amtAdminPassword, CallerUserInfo callerInfo, byte[] endpointGroupId,
            int? amtProfileId, bool suppressPhase2, bool setsRandomAdminPassword, bool isAdminPasswordChangeNeeded)
        {
            // The hex form is used only in log messages. The repository calls take the raw bytes.
            string endpointGroupIdHex = TaldaVel.MeshAgent.MeshUtils.BytesToHex(endpointGroupId);
            try
            {
                amtSetupRepository.WriteDbValuesForEnablingAutoProvisioning(usesEmaAccount, amtAdminPassword, endpointGroupId, suppressPhase2, amtProfileId, null, false, setsRandomAdminPassword, isAdminPasswordChangeNeeded);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure updating IntelAmtSetup in DB for Endpoint Group " +
                   endpointGroupIdHex);
                throw;
            }

            // read the provisioning record with the state and return that
            AmtSetup<SecureString> amtSetup = null;
            try
            {
                amtSetup = amtSetupRepository.ReadDbValues(endpointGroupId, SetupType.Auto);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting provisioning record for Endpoint Group " +
                  endpointGroupIdHex + ".");
                throw;
            }
            return amtSetup;
        }

        /// <summary>
        /// Certificate variant of the helper above: it passes the certificate and the caller's MEBx
        /// choice to the same repository call. Its optional flags default to false.
        /// </summary>
        public AmtSetup<SecureString> SubmitCertificateAutoProvisioningRecordToDatabase(bool usesEmaAccount, string amtAdminPassword, CallerUserInfo callerInfo, byte[] endpointGroupId,
            int? amtProfileId, AmtCertificate amtCertificate, bool suppressPhase2, bool SetsRandomMebxPassword = false, bool setsRandomAdminPassword = false, bool isAdminPasswordChangeNeeded = false)
        {
            string endpointGroupIdHex = TaldaVel.MeshAgent.MeshUtils.BytesToHex(endpointGroupId);
            try
            {
                amtSetupRepository.WriteDbValuesForEnablingAutoProvisioning(usesEmaAccount, amtAdminPassword, endpointGroupId, suppressPhase2, amtProfileId, amtCertificate, SetsRandomMebxPassword, setsRandomAdminPassword, isAdminPasswordChangeNeeded);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure updating IntelAmtSetup in DB for Endpoint Group " +
                   endpointGroupIdHex);
                throw;
            }

            // read the provisioning record with the state and return that
            AmtSetup<SecureString> amtSetup = null;
            try
            {
                // Reads back the group's auto record so the response reflects what was stored.
                amtSetup = amtSetupRepository.ReadDbValues(endpointGroupId, SetupType.Auto);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting provisioning record for Endpoint Group " +
                  endpointGroupIdHex + ".");
                throw;
            }
            return amtSetup;
        }

        #region shared-code

        /// <summary>
        /// Creates PPS string.
        /// </summary>
        /// <param name="provisioningProfile">AMT provisioning profile.</param>
        /// <param name="pps"></param>
        /// <param name="nodeInfoBlock"></param>
        /// <returns></returns>
        public string CreateProfileString(MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> provisioningProfile, string pps, MeshInterface.NodeInfoBlock nodeInfoBlock)
        {
            // Produces a list of key=value entries separated by carriage returns. PPS, MA, CR, KV
            // (always 1), TL and AP come first in that order. ACH, DNX, CS and CX follow only when
            // present. Example: all-zero PPS, EMA account on, CIRA off, TLS on, no hash or suffix,
            // and a null node give "PPS=0000-…\rMA=1\rCR=0\rKV=1\rTL=1\rAP=<encrypted>".
            string dnsSuffix = provisioningProfile.ProvisioningDnsSuffix;
            string hash = provisioningProfile.ProvisionCertificateHash;
            bool usesTls = provisioningProfile.UsesTLS;
            bool usesCira = provisioningProfile.UsesCIRA;
            bool usesEmaAccount = provisioningProfile.UsesEmaAccount;
            // NetworkCredential reads the SecureString back as plain text, which EncryptPassword
            // needs. The profile's AdminPassword must therefore not yet be disposed when this
            // runs.
            var amtAdminPassword = new System.Net.NetworkCredential(string.Empty, provisioningProfile.AdminPassword);
            string ciraIntranetSuffix = provisioningProfile.CiraIntranetSuffix;

            // creates PPS from parameters

            string ppsString = "PPS=" + pps
                + "\rMA=" + (usesEmaAccount ? "1" : "0") + "\rCR=" + (usesCira ? "1" : "0") + "\rKV=1"
                + "\rTL=" + (usesTls ? "1" : "0") + "\rAP=" + EmaUtils.EncryptPassword(amtAdminPassword.Password);

            // The host-based path leaves the hash and DNS suffix as string.Empty, so its profile
            // string has no ACH or DNX entry.
            if (!string.IsNullOrEmpty(hash)) ppsString += "\rACH=" + hash;

            if (!string.IsNullOrEmpty(dnsSuffix)) ppsString += "\rDNX=" + dnsSuffix;

            // The node's serial is added only when a node block is given. Both callers in this
            // controller pass one.
            if (nodeInfoBlock != null) ppsString += "\rCS=" + nodeInfoBlock.Serial.ToString();
            
            // This test also omits a suffix that is only whitespace, while the tests above omit
            // only null or empty values.
            if (!string.IsNullOrWhiteSpace(ciraIntranetSuffix)) ppsString += "\rCX=" + ciraIntranetSuffix;

            return ppsString;
        }

        #endregion

        #region DELETE endpointprovisioning/unprovision

        /// <summary>
        /// Unprovisions the endpoint specified by the EndpointId property in the unprovision request, according to the specifications in the request.
        /// Once unprovisioning is triggered and completes on the endpoint, another http call to <see cref="GetManualProvisioningRecordById"/> with the EndpointId property
        /// the same as that used for this provision list retrieves the status of the unprovisioning operation.
        /// </summary>
        /// <param name="manualUnprovisioningRequest"></param>
        /// <returns></returns>
        [Obsolete]
        [Route("endpoints/unprovision")]
        [HttpPost]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult Unprovision(ManualUnprovisioningRequest manualUnprovisioningRequest)
        {
            // A missing body is rejected before the ID is validated.
            if (manualUnprovisioningRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // The endpoint ID is validated up front here, whereas Provision relies on model
            // validation for it.
            if (!EmaUtils.IsValidEndpointId(manualUnprovisioningRequest.EndpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // The admin credential is optional, but a supplied password must be 8 to 31
            // characters, none of them a newline. For example, "abc12345" passes, while "abc" and
            // any 32-character password give 400.
            if (manualUnprovisioningRequest.AdminCredential != null)
            {
                if (string.IsNullOrEmpty(manualUnprovisioningRequest.AdminCredential.Password) || !Regex.IsMatch(manualUnprovisioningRequest.AdminCredential.Password, "^.{8,31}$"))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());

                }
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            string endpointId = manualUnprovisioningRequest.EndpointId;
            byte[] nodeId = EmaUtils.HexToByteArray(endpointId);

            // first check to see if the caller has a policy that enables them to get the AMT setup they've requested for unprovisioning.
            // if not, then see if an AMT setup record exists for the setup requested. If there is not and no admin credential is given, it is not found.
            // Otherwise, if the caller has no rights for the endpoint, then it is a forbidden error.

            AmtSetup<SecureString> amtSetup = null;

            try
            {
                // Rights are computed first, but the 403 is held back until after the not-found
                // test below.
                bool hasRights = AccessRights.HasAnyAccess(new AccessRights(false) { HasEndpointManagementAccess = true }, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, nodeId));

                if (!hasRights)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName +
                    " has no right to unprovision for endpoint " + endpointId + ".");
                }

                // Reads the manual record. It may be null when a credential is supplied, in which
                // case a fresh profile is built later.
                amtSetup = amtSetupRepository.ReadDbValues(nodeId, SetupType.Manual);

                // The result is not found only when there is neither a record nor a credential.
                // With a credential and no record the flow continues.
                if (amtSetup == null && manualUnprovisioningRequest.AdminCredential == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Provisioning record for endpointId " + endpointId + " not found.");
                    return NotFound();
                }

                // The deferred 403 is applied here, after the existence test.
                if (!hasRights)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting provisioning record for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            MeshInterface.PolicyInfoBlock mi = null;
            MeshInterface.NodeInfoBlock nib = null;

            try
            {
                // A failed node lookup is a 400 here, while
                // ValidateRequestForManualAmtProvisioning answers the same case with 404.
                if (!endpointRepository.GetNodeInformationWrapper(nodeId, out mi, out nib) || nib == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " cannot find endpoint " + endpointId + " with WebTools.GetNodeInformation.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }
                // The endpoint's policy must allow the Manage web service. Otherwise the result is
                // 409, the same code used when provisioning.
                if (!mi.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage))
                {
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure calling WebTools.GetNodeInformation for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            // Only an endpoint whose ME reports the Post provisioning state can be unprovisioned.
            // Any other state gives 409.
            if (nib.MeInfo.ProvisioningStateByte != (byte)IntelAmtProvisioningState.Post)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + endpointId + " is not provisioned and so unprovisioning is not possible.");
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMT_NOT_PROVISIONED_UNPROVISIONING_NOT_POSSIBLE_409).ToString()));
            }

            // we still need to create an AMT provisioning record in the database for unprovisioning that endpoint can respond to. Preserve a record if
            // one already exists.

            string pid = "XXXX-XXXX"; // PID doesn't matter for unprovisioning.
            string pps = "0000-0000-0000-0000-0000-0000-0000-0000"; // PPS remains 0
            Int16 state = (Int16)AmtProvisioningKeyState.PendingDeactivate;  //State remains 11 (HostBasedKeyStateUnprovisioned)

            // An existing record's profile is reused so its flags, certificate hash and DNS suffix
            // carry into the new profile string. Without a record, a default profile is used.
            MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> provisioningProfile = null;

            if (amtSetup != null)
            {
                provisioningProfile = amtSetup.Profile;
            }
            else
            {
                provisioningProfile = new MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString>();
            }

            // A supplied credential replaces the stored password. Without one, the existing
            // record's AdminPassword is kept. The not-found test above guarantees that at least
            // one of the two exists.
            if (manualUnprovisioningRequest.AdminCredential != null)
            {
                provisioningProfile.AdminPassword = new SecureString();
                string amtAdminPassword = manualUnprovisioningRequest.AdminCredential.Password;
                for (int i = 0; i < amtAdminPassword.Length; i++)
                {
                    provisioningProfile.AdminPassword.AppendChar(amtAdminPassword[i]);
                }
            }

            // Rebuilds the profile string with the node block, so the serial is included in CS.
            string profile = CreateProfileString(provisioningProfile, pps, nib);

            try
            {
                // The record is written with state PendingDeactivate and the MEBx state taken from
                // the reused or new profile.
                amtSetupRepository.WriteDbValues(nodeId, pid, profile, callerInfo.userId, state, provisioningProfile.MebxPasswordState);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure updating IntelAmtSetup in DB for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            // trigger aggregator to start the de-provisioning process by opening a TCP tunnel.
            try
            {
                // The request to open the tunnel uses the same TriggerProvisioning call as
                // host-based provisioning. A failure returns 500 after the record has been
                // written.
                amtSetupRepository.TriggerProvisioning(nodeId);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure triggering de-provisioning for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            string computerName = string.Empty;
            // The computer name falls back to empty for the audit entry.
            if (nib.ComputerInfo != null && nib.ComputerInfo.Name != null) computerName = nib.ComputerInfo.Name;

            var caller = emaAuditLogger.GetHttpCallerInfo(Request);

            // The audit entry is written synchronously before the 204 is returned.
            emaAuditLogger.LogAudit(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.Unprovision_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = caller.Uri,
                ResourceId = endpointId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = computerName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = caller.CallerIPAddress,
                CallerUserAgent = caller.CallerUserAgent,
                Event = "Triggered de-provisioning AMT Setup for Endpoint '" + computerName + "'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // Success returns 204 with no body, so the result must be read through the manual GET
            // route.
            return StatusCode(HttpStatusCode.NoContent);
        }
        #endregion

        /// <summary>
        /// Validates a manual provisioning request to ensure it is valid and that the endpoint can be provisioned.
        /// </summary>
        /// <param name="endpointId">Endpoint identifier (hex).</param>
        /// <param name="provisioningProfile">AMT provisioning profile prepared using the input from manual provisioning request.</param>
        /// <param name="callerInfo">Caller user information.</param>
        /// <param name="mi">Policy information block if found. Out.</param>
        /// <param name="ni">Node information block if found. Out.</param>
        /// <returns></returns>
        public IHttpActionResult ValidateRequestForManualAmtProvisioning(string endpointId, MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> provisioningProfile, CallerUserInfo callerInfo, out MeshInterface.PolicyInfoBlock mi, out MeshInterface.NodeInfoBlock ni)
        {
            // The outs are cleared first, so an early return leaves them null or partly filled.
            // Callers read nib only after a null result.
            ni = null;
            mi = null;
            byte[] nodeId = EmaUtils.HexToByteArray(endpointId);

            // Exactly one of CIRA and TLS must be chosen. CIRA and TLS both true, or both false,
            // gives 400. CIRA alone or TLS alone passes.
            if (provisioningProfile.UsesCIRA && provisioningProfile.UsesTLS || !provisioningProfile.UsesCIRA && !provisioningProfile.UsesTLS)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug(ExtendedError.Create(ErrorCode.AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400).ToString());
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400).ToString());
            }

            // The intranet suffix is checked only when CIRA is chosen, using the validator built
            // with 5 and 63. Any result other than Success gives 400.
            if (provisioningProfile.UsesCIRA && new CiraDomainSuffixValidationOperation(5, 63).ValidateEnvironmentDetectionDomainSuffix(provisioningProfile.CiraIntranetSuffix) != ValidationResult.Success)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CIRA_INTRANET_SUFFIX_INVALID_400).ToString());
            }

            try
            {
                // A failed lookup, or a successful one that returns no node block, gives 404. A
                // thrown exception gives 500.
                if (!endpointRepository.GetNodeInformationWrapper(nodeId, out mi, out ni) || ni is null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Caller " + callerInfo.userName + " cannot find endpoint " + endpointId + " with WebTools.GetNodeInformation.");
                    return NotFound();
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure calling WebTools.GetNodeInformation for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            // mi is used directly because a successful lookup above is taken to fill it.
            if (!mi.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage))
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
            }

            try
            {
                // This repeats the management-rights test for the node. A failure of the rights
                // lookup itself gives 500.
                var rights = new AccessRights(false) { HasEndpointManagementAccess = true };
                if (!AccessRights.HasAnyAccess(rights, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, nodeId)))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to provision endpoint " + ni.ComputerInfo?.Name + ".");
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has the right to provisioning endpoint " +
                    ni.ComputerInfo?.Name + ".");
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting rights that user " + callerInfo.userName + " has for endpoint " +
                   ni.ComputerInfo?.Name + ".");
                return InternalServerError();
            }

            // A node without ME information is treated as having no AMT and gets 400.
            if (ni.MeInfo == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + ni.ComputerInfo?.Name + " does not have AMT.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
            }

            // AMT must be enabled on the endpoint. Otherwise the result is 400 with the
            // globally-disabled code.
            if (!ni.MeInfo.IsAmtEnabled())
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("AMT in Endpoint " + ni.ComputerInfo?.Name + " is globally disabled and cannot be provisioned.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_GLOBALLY_DISABLED_400).ToString());
            }

            uint amtv = ni.MeInfo.Version;

            // CIRA needs a firmware version of at least 393216, and 0 again skips the test. For
            // example, CIRA with 393215 gives 400, while CIRA with 0 continues.
            if (provisioningProfile.UsesCIRA && amtv != 0 && amtv < 393216)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with amtversion {amtv} does not have support for CIRA.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_CIRA_NOT_SUPPORTED_400).ToString());
            }

            // AMT doesn't allow to set server provisioning certificate that is not generic in the provisioning profile
            // through AMT setup and config service (provioning api).
            // We want to block AMT provisioning if newly signed certificates are stuck refusing to work
            // with server provisioning certificate.
            if (!ni.IsIntelFwValid())
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with ME version {ni.MeInfo.VersionString} and build {ni.MeInfo.FwBuildNumber} is invalid for AMT provisioning.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_FW_INVALID_400).ToString());
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with ME version {ni.MeInfo.VersionString} and build {ni.MeInfo.FwBuildNumber} is valid for AMT provisioning.");

            // An endpoint already in the Post state gives 409. This is the last check, so a
            // request that passes everything returns null.
            if (ni.MeInfo.ProvisioningStateByte == (byte)IntelAmtProvisioningState.Post)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Endpoint " + ni.ComputerInfo?.Name + " is already provisioned.");
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMT_ALREADY_PROVISIONED_409).ToString()));
            }

            // Null means valid: callers continue only on null and otherwise return the given
            // response.
            return null;
        }

        #region POST amtSetups/auto/set
        /// <summary>
        /// Insert or Update record of DB for auto provisioning
        /// </summary>
        /// <param name="autoProvisioningRequest"></param>
        /// <returns></returns>
        [Obsolete]
        [Route("auto/set")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> SetAutoProvisioningForEndpointGroup([FromBody]AutoProvisioningRequest autoProvisioningRequest)
        {
            // Here the caller is resolved before the null-body check, unlike the other actions.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            AmtCertificate amtCertificate = null;
            EndpointGroup endpointGroup = null;
            string adminCredentialPassword = string.Empty;

            if (autoProvisioningRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The password is kept only when it is non-empty, and a non-empty password combined
            // with SetsRandomAdminPassword is a 400. Otherwise adminCredentialPassword stays
            // string.Empty, and that value reaches the repository.
            if (autoProvisioningRequest.AdminCredential != null && !string.IsNullOrEmpty(autoProvisioningRequest.AdminCredential.Password))
            {
                if (autoProvisioningRequest.SetsRandomAdminPassword)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.ADMINPASSWORD_NOT_REQUIRED_400).ToString());
                }
                adminCredentialPassword = autoProvisioningRequest.AdminCredential.Password;
            }

            // The hex group ID is converted once here and used for the rights lookup and all
            // record reads and writes.
            byte[] endpointGroupIdBytes = EmaUtils.HexToByteArray(autoProvisioningRequest.EndpointGroupId);

            try
            {
                endpointGroup = await endpointGroupRepository.GetById(autoProvisioningRequest.EndpointGroupId);

                if (endpointGroup == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("EndpointGroup " + autoProvisioningRequest.EndpointGroupId + " not found.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
                }

                // The tenants must match: the group's TenantId string is parsed as a Guid and
                // compared with the caller's. A parse failure falls into the catch and becomes
                // 500.
                if (!callerInfo.tenantId.Equals(Guid.Parse(endpointGroup.TenantId)))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " and EndpointGroup " + autoProvisioningRequest.EndpointGroupId + " are not in the same tenant.");
                    return StatusCode(HttpStatusCode.Forbidden);
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting Endpoint Group " + autoProvisioningRequest.EndpointGroupId + ".");
                return InternalServerError();
            }

            // TCP permission is read from the group's own settings, not from a node policy block.
            // If it is missing the result is 409.
            if (!endpointGroup.Permissions.AllowTcpCommunication)
            {
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
            }

            var rights = new AccessRights(false) { HasEndpointManagementAccess = true };
            // The caller needs management access on the group, checked through the MeshId lookup.
            if (!AccessRights.HasAnyAccess(rights, userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, endpointGroupIdBytes)))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has no right to enable auto-provisioning for EndpointGroup {autoProvisioningRequest.EndpointGroupId}.");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The profile must exist for the caller's tenant. Its result is used later for CIRA
            // overrides and the audit text.
            var amtProfileResult = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, autoProvisioningRequest.AmtProfileId);

            if (!amtProfileResult.Success)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }

            // Starts false and becomes true only when an auto record already exists with the same
            // profile ID. Later checks can clear it. Example: stored profile 7, request 7, same
            // random-password flag and same password gives true. Request 8 gives false.
            bool suppressPhase2 = false;

            AmtSetup<SecureString> setup = amtSetupRepository.ReadDbValues(endpointGroupIdBytes, SetupType.Auto);

            if (setup != null && setup.AmtProfileId == autoProvisioningRequest.AmtProfileId)
            {
                suppressPhase2 = true;
                // Records whose PID starts with PKIX, re-requested with a certificate, lose the
                // suppression when the MEBx choice changes.
                if (setup.PID.StartsWith("PKIX") && autoProvisioningRequest.AmtCertificateId != null && setup.SetsRandomMebxPassword != autoProvisioningRequest.SetsRandomMebxPassword)
                {
                    suppressPhase2 = false;
                }
            }

            // Set only by the comparisons below and passed to the repository as
            // isAdminPasswordChangeNeeded.
            bool isAmtPasswordChangeNeeded = false;
            if (setup != null)
            {
                //IsAmtPassoworChangeNeeded check applies to subset of scenarios.
                //We want to avoid false negatives and acknowledge that the user has to use randomly generated password in case it was set by us.
                //Since they didn't ask for a new password in a comparable request, update will occur.
                if (autoProvisioningRequest.SetsRandomAdminPassword != setup.SetsRandomAdminPassword)
                {
                    // Switching between a random and a caller-chosen admin password, in either
                    // direction, always marks a change and clears the suppression.
                    suppressPhase2 = false;
                    isAmtPasswordChangeNeeded = true;
                }
                else if (!autoProvisioningRequest.SetsRandomAdminPassword && !setup.SetsRandomAdminPassword)
                {
                    // When neither the old nor the new setup uses a random password, the stored
                    // credential is decoded and compared as plain text with the request password.
                    // The using block disposes the secured password. A missing request credential
                    // compares as null.
                    using (AmtCredentialsSecuredPassword amtCredentialsSecuredPassword = _amtCredentialsRepository.ParseAmtCredentials(setup))
                    {
                        var amtCredentialsDTO = new AmtCredentialsDTO
                        {
                            userName = amtCredentialsSecuredPassword.UserName,
                            password = new System.Net.NetworkCredential(string.Empty, amtCredentialsSecuredPassword.Password).Password
                        };

                        if (autoProvisioningRequest.AdminCredential?.Password != amtCredentialsDTO.password)
                        {
                            suppressPhase2 = false;
                            isAmtPasswordChangeNeeded = true;
                        }
                    }
                }
            }

            AmtSetup<SecureString> amtSetup;
            // The certificate path is picked by the presence of AmtCertificateId, as in Provision.
            if (autoProvisioningRequest.AmtCertificateId != null)
            {
                #region PKI X.509 based AMT Provisioning

                try
                {
                    // The same three certificate checks as in Provision run here, inside one try
                    // block, so a lookup exception becomes 500 and the certificate ID is logged.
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
                        WebApiLogger.GetNLogger(callerInfo.userId).Debug(string.Format("Certificate {0} has expired.",
                            amtCertificate.AmtCertificateId));
                        return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_HAS_EXPIRED_400).ToString());
                    }
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, string.Format(
                        "Unexpected failure getting AMT Certificate with ID {0} for enable auto-provisioning.",
                        autoProvisioningRequest.AmtCertificateId.Value));
                    return InternalServerError();
                }
                // Writes and reads back the group record with the certificate, the MEBx choice and
                // the two flags computed above.
                amtSetup = SubmitCertificateAutoProvisioningRecordToDatabase(autoProvisioningRequest.UsesEmaAccount, adminCredentialPassword,
                    callerInfo, endpointGroupIdBytes, autoProvisioningRequest.AmtProfileId, amtCertificate, suppressPhase2, autoProvisioningRequest.SetsRandomMebxPassword, autoProvisioningRequest.SetsRandomAdminPassword, isAmtPasswordChangeNeeded);
                #endregion
            }
            else
            {
                // A random MEBx password without a certificate is refused. This runs after the
                // existing record has been read but before anything is written.
                if (autoProvisioningRequest.SetsRandomMebxPassword)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"MEBx password change is not supported during Host Based Provisioning for endpoint {autoProvisioningRequest.EndpointGroupId}.");
                    return BadRequest(ExtendedError.Create(ErrorCode.MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400).ToString());
                }

                amtSetup = SubmitHbpAutoProvisioningRecordToDatabase(autoProvisioningRequest.UsesEmaAccount, adminCredentialPassword,
                    callerInfo, endpointGroupIdBytes, autoProvisioningRequest.AmtProfileId, suppressPhase2, autoProvisioningRequest.SetsRandomAdminPassword, isAmtPasswordChangeNeeded);
            }

            // The profile's CIRA settings override the TLS flag, the CIRA flag and the suffix only
            // in the returned record. Nothing is written back afterwards.
            AMTProfile profile = (AMTProfile)amtProfileResult.Result;

            if (profile?.CIRASettings != null)
            {
                var ciraSettings = profile.CIRASettings;
                // TLS is the opposite of the tunnel flag. For example, CIRATunnel true gives
                // UsesCIRA true and UsesTLS false.
                amtSetup.Profile.UsesTLS = !ciraSettings.CIRATunnel;
                amtSetup.Profile.UsesCIRA = ciraSettings.CIRATunnel ? true : false;
                amtSetup.Profile.CiraIntranetSuffix = ciraSettings.EnvironmentDetectionDomainSuffix;
            }

            var caller = emaAuditLogger.GetHttpCallerInfo(base.Request);

            // The audit entry names both the group and the profile. It is awaited before the
            // response is built.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.AutoProvisioningForEndpointGroup_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = caller.Uri,
                ResourceId = endpointGroup.EndpointGroupId,
                ResourceType = LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointGroup.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = caller.CallerIPAddress,
                CallerUserAgent = caller.CallerUserAgent,
                Event = $"Enabled Auto Provisioning AMT Setup for Endpoint Group '{endpointGroup.Name}' with AMT Profile '{profile.Name}'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // The type is set explicitly, and the password is disposed before the string model is
            // built.
            amtSetup.Type = SetupType.Auto;
            //return all server side generated values in response body.
            amtSetup.Profile.AdminPassword?.Dispose();

            // Unlike Provision's response, this one also copies SetsRandomAdminPassword.
            AmtSetup<string> amtSetupResponse = new AmtSetup<string>
            {
                AmtSetupId = amtSetup.AmtSetupId,
                Type = amtSetup.Type,
                PID = amtSetup.PID,
                Creation = amtSetup.Creation,
                SetsRandomMebxPassword = amtSetup.SetsRandomMebxPassword,
                Profile = new MeshWebCore.WebApi.Models.ProvisioningProfile<string>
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

        #endregion end post amtSetups/set


        /// <summary>
        /// Will mark the endpoint as adopted, which means EMA will take over AMT provisiong.
        /// If the endpoint's endpoint group has an AutoSetup profile and all the information is valid including the provided admin password,
        /// EMA will delete the AMT credentials from the endpoint's database.
        /// </summary>
        /// <param name="endpointAdoptionRequest"></param>
        /// <returns></returns>
        [Obsolete]
        [Route("endpoints/adopt")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> AdoptEndpoint([FromBody]EndpointAdoptionRequest endpointAdoptionRequest)
        {
            // A missing body is rejected before model validation runs.
            if (endpointAdoptionRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // Model errors are flattened into a message by WebTools instead of returning the
            // ModelState.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The validation outcome is mapped as follows: record not found gives 404,
                // caller-invalid gives 403, and any other non-SUCCESS code gives 400 carrying that
                // code. Only SUCCESS reaches record creation.
                EndpointAdoptionValidationResult callerValidationResult =
                    await ValidateEndpointForAdoption(endpointAdoptionRequest.EndpointId, callerInfo);

                if (callerValidationResult.Error == ErrorCode.ENDPOINTID_RECORD_NOT_FOUND)
                {
                    return NotFound();
                }
                if (callerValidationResult.Error == ErrorCode.ENDPOINTADOPTION_CALLER_INVALID_403)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                if (callerValidationResult.Error != ErrorCode.SUCCESS)
                {
                    return BadRequest(ExtendedError.Create(callerValidationResult.Error).ToString());
                }

                // Passes the node block and group auto record found during validation, together
                // with the caller's current admin credential.
                return await CreateAmtSetupForEndpoint(callerValidationResult.NodeInfo, callerValidationResult.AutoProvisionRecord,
                    endpointAdoptionRequest.CurrentAdminCredential, callerInfo);
            }
            catch (Exception e)
            {
                // Any exception from validation or creation, including rethrown database failures,
                // becomes 500 with the exception attached.
                return InternalServerError(e);
            }
        }

        /// <summary>
        /// Runs the helper check, then requires an auto record for the endpoint's group and no
        /// manual record for the endpoint. On success it removes the endpoint's connect info and
        /// returns the node block and the auto record. Failures are reported through result.Error,
        /// not by throwing.
        /// </summary>
        private async Task<EndpointAdoptionValidationResult> ValidateEndpointForAdoption(string endpointId, CallerUserInfo callerInfo)
        {
            var result = new EndpointAdoptionValidationResult();

            byte[] endpointIdBytes = EmaUtils.HexToByteArray(endpointId);

            // validationResult and result refer to the same object, so setting Error through one
            // is seen through the other.
            EndpointAdoptionValidationResult validationResult = result;

            ErrorCode verificationResult = await VerifyEndpointForAdoption(callerInfo.userId, endpointId).ConfigureAwait(false);

            validationResult.Error = verificationResult;

            if (result.Error != ErrorCode.SUCCESS)
            {
                return result;
            }

            // The group ID comes from the helper's EndpointGroupPolicyInfoBlock, which is read
            // only after the check returned SUCCESS.
            AmtSetup<SecureString> endpointGroupAutoProvisionRecord = amtSetupRepository.ReadDbValues(_amtHelper.EndpointGroupPolicyInfoBlock.PolicyID, SetupType.Auto);

            if (endpointGroupAutoProvisionRecord == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"The endpoint group of the endpoint with ID: {endpointId} does not have AutoSetup enabled.");
                result.Error = ErrorCode.ENDPOINTADOPTION_ENDPOINTGROUP_AUTOSETUP_NOT_FOUND_400;
                return result;
            }

            // An existing manual record for the endpoint blocks adoption with 400.
            if (amtSetupRepository.ReadDbValues(endpointIdBytes, SetupType.Manual) != null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"The endpoint with ID: {endpointId} is already provisioned by EMA.");
                result.Error = ErrorCode.ENDPOINTADOPTION_AMTSETUP_ALREADY_EXISTS_400;
                return result;
            }

            result.NodeInfo = _amtHelper.EndpointInfoBlock;
            result.AutoProvisionRecord = endpointGroupAutoProvisionRecord;
            // The connect info is removed as the last validation step, before
            // CreateAmtSetupForEndpoint writes anything.
            amtSetupRepository.RemoveEndpointConnectInfo(endpointIdBytes);
            return result;
        }

        /// <summary>
        /// Checks the caller against the endpoint, requiring management access passed as an
        /// integer, and maps the status to an error code. Any status not listed maps to SUCCESS.
        /// </summary>
        private async Task<ErrorCode> VerifyEndpointForAdoption(Guid userId, string endpointId)
        {
            switch (await _amtHelper.CheckUserAndEndpointAsync(userId, endpointId, new AccessRights(false) { HasEndpointManagementAccess = true }.ToInt(), null).ConfigureAwait(false))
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
                    // AdoptEndpoint gives special responses only to not-found and caller-invalid,
                    // so this 409-named code reaches the client as a 400.
                    return ErrorCode.AMT_PROVISION_STATE_CONFLICT_409;
                default:
                    return ErrorCode.SUCCESS;
            }
        }

        /// <summary>
        /// The argument checks run in this non-async wrapper, so a null argument throws at the call
        /// site before any asynchronous work starts. The work itself is in
        /// CreateAmtSetupForEndpointAsync.
        /// </summary>
        private Task<IHttpActionResult> CreateAmtSetupForEndpoint(MeshInterface.NodeInfoBlock nodeInfo, AmtSetup<SecureString> autoProvisionRecord,
            string currentAdminCredential, CallerUserInfo callerInfo)
        {
            if (nodeInfo == null)
            {
                throw new ArgumentNullException(nameof(nodeInfo));
            }
            if (callerInfo == null)
            {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            return CreateAmtSetupForEndpointAsync(nodeInfo, autoProvisionRecord, currentAdminCredential, callerInfo);
        }

        private async Task<IHttpActionResult> CreateAmtSetupForEndpointAsync(MeshInterface.NodeInfoBlock nodeInfo, AmtSetup<SecureString> autoProvisionRecord,
          string currentAdminCredential, CallerUserInfo callerInfo)
        {
            try
            {
                // The PID depends only on whether the ME reports admin mode.
                string provisionState = nodeInfo.MeInfo.IsAdminMode()
                    ? AdminModePId
                    : ClientModePId;

                // Writes the endpoint's record from the current admin credential, the chosen PID
                // and the group's auto record.
                amtSetupRepository.WriteDbValuesForEndpointAdoption(nodeInfo.NodeID, currentAdminCredential, provisionState, autoProvisionRecord);

                var caller = emaAuditLogger.GetHttpCallerInfo(base.Request);

                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ProvisionedEndpointAdoption,
                    TenantId = callerInfo.tenantId,
                    Uri = caller.Uri,
                    ResourceId = nodeInfo.NodeIdHex,
                    ResourceType = LogResourceType.INTEL_AMT_SETUP,
                    ResourceName = nodeInfo.ComputerInfo?.Name ?? string.Empty,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = caller.CallerIPAddress,
                    CallerUserAgent = caller.CallerUserAgent,
                    Event = $"Provisioned endpoint '{nodeInfo.NodeIdHex}' adopted by EMA.",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
            }
            catch (Exception e)
            {
                // The failure is logged with the node's hex ID and rethrown, and AdoptEndpoint
                // then turns it into 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure saving IntelAmtSetup in DB to adopt endpoint with Id " +
                   nodeInfo.NodeIdHex + ".");
                throw;
            }

            // read the provisioning record with the state and return that
            IHttpActionResult responseResult = GetProvisioningRecordById(nodeInfo.NodeIdHex, false);
            // The record is read back through the manual lookup (isAuto false), which also
            // rechecks rights. When that succeeds, the response Type is changed to Auto. A non-OK
            // result such as 404 or 403 is returned unchanged.
            if (responseResult is OkNegotiatedContentResult<AmtSetup<string>> okNegotiatedContentResult)
            {
                okNegotiatedContentResult.Content.Type = SetupType.Auto;
            }
            return responseResult;
        }

        /// <summary>
        /// Gets manual or auto provision record
        /// </summary>
        /// <param name="amtSetupId"></param>
        /// <param name="isAuto">Decides whether the record is Auto or Manual type</param>
        /// <returns></returns>
        private IHttpActionResult GetProvisioningRecordById(string amtSetupId, bool isAuto)
        {
            // The same endpoint-ID validation is applied whether the ID names an endpoint or a
            // group.
            if (!EmaUtils.IsValidEndpointId(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            AmtSetup<SecureString> amtSetup;
            byte[] endpointIdBytes = EmaUtils.HexToByteArray(amtSetupId);
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The isAuto flag selects the setup type for the read.
                amtSetup = amtSetupRepository.ReadDbValues(endpointIdBytes, isAuto ? SetupType.Auto : SetupType.Manual);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting provisioning record for amtSetup " + amtSetupId + ".");
                return InternalServerError();
            }
            if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " not found.");
                return NotFound();
            }

            // The state splits the records: MeshPolicy records are returned only for auto, and all
            // other states only for manual. A mismatch gives 404.
            if (isAuto)
            {
                if (amtSetup.State != AmtProvisioningKeyState.MeshPolicy)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " exists, but not for auto provisioning.");
                    return NotFound();
                }
            }
            else
            {
                if (amtSetup.State == AmtProvisioningKeyState.MeshPolicy)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("amtSetupId " + amtSetupId + " exists, but not for manual provisioning.");
                    return NotFound();
                }
            }

            bool hasRights;
            try
            {
                if (isAuto)
                {
                    // The required-rights object here has no flag set, unlike the delete and
                    // provision routes, which ask for management access.
                    hasRights = AccessRights.HasAnyAccess(new AccessRights(false), userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, endpointIdBytes));
                }
                else
                {
                    hasRights = AccessRights.HasAnyAccess(new AccessRights(false), userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdBytes));
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure getting right that user {callerInfo.userId} has for amtSetup {amtSetupId}.");
                return InternalServerError();
            }

            if (!hasRights)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no right to get amtSetup record for " + amtSetupId + ".");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has right to read amtSetup record for " + amtSetupId + ".");

            int profileId = 0;
            // A record without a profile ID skips the profile lookup and keeps its stored CIRA and
            // TLS flags.
            if (amtSetup.AmtProfileId.HasValue)
            {
                profileId = amtSetup.AmtProfileId.Value;
                var result = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, profileId);
                // A failure whose message contains "Unexpected exception" gives 500. Any other
                // failure gives 404, even though the setup record itself exists.
                if (!result.Success && result.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occured while getting the amt profile by Id{profileId}:{result.Message}");
                    return InternalServerError();
                }
                else if (!result.Success)
                {
                    return NotFound();
                }
                AMTProfile profile = (AMTProfile)result.Result;
                // The profile's CIRA settings override the stored flags and suffix in the
                // response, in the same way as SetAutoProvisioningForEndpointGroup.
                if (profile != null && profile.CIRASettings != null)
                {
                    var ciraSettings = profile.CIRASettings;
                    amtSetup.Profile.UsesTLS = !ciraSettings.CIRATunnel;
                    amtSetup.Profile.UsesCIRA = ciraSettings.CIRATunnel ? true : false;
                    amtSetup.Profile.CiraIntranetSuffix = ciraSettings.EnvironmentDetectionDomainSuffix;
                }
            }
            // The type is set from the route, not from the stored record.
            amtSetup.Type = isAuto ? SetupType.Auto : SetupType.Manual;
            // The secure password is disposed before the string response is built.
            amtSetup.Profile.AdminPassword?.Dispose();

            // Copies the record into the string model with the password masked.
            AmtSetup<string> amtSetupResponse = new AmtSetup<string>
            {
                AmtSetupId = amtSetup.AmtSetupId,
                Type = amtSetup.Type,
                PID = amtSetup.PID,
                Creation = amtSetup.Creation,
                SetsRandomMebxPassword = amtSetup.SetsRandomMebxPassword,
                Profile = new MeshWebCore.WebApi.Models.ProvisioningProfile<string>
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

            // Returns 200 with the masked record. CreateAmtSetupForEndpointAsync recognises this
            // result type and changes its Type.
            return Ok(amtSetupResponse);
        }
    }
}
