/*
 * Web API controller for AMT setup records. It creates, reads and deletes records for single
 * endpoints (manual, keyed by node ID) and for endpoint groups (auto, keyed by group ID), and it
 * also unprovisions endpoints and adopts already provisioned ones. Each action follows the same
 * order: validate the request, resolve the caller with callerInfoHelper, check rights through
 * userManagerWrapper, read or write amtSetupRepository, optionally trigger the endpoint, write an
 * audit entry, and return a copy of the record with the admin password replaced by PasswordMask.
 * Manual writes build a carriage-return-separated key=value profile string with
 * CreateProfileString and read the row back, so the response shows what was stored. Adoption first
 * runs a check on _amtHelper and only afterwards reads the node and group policy blocks from that
 * same helper. Where a repository call is wrapped in try/catch, a failure is logged against the
 * caller's ID and answered with 500.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using MeshServersCommon.Manageability.AMT;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using AutoProvisioningRequest = MeshWebCore.WebApi.Models.AutoProvisioningRequest;
using EndpointAdoptionRequest = MeshWebCore.WebApi.Models.EndpointAdoptionRequest;
using EndpointGroup = MeshWebCore.WebApi.Models.EndpointGroup;
using ManualProvisioningRequest = MeshWebCore.WebApi.Models.ManualProvisioningRequest;
using ManualUnprovisioningRequest = MeshWebCore.WebApi.Models.ManualUnprovisioningRequest;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Routes under api/v13/amtSetups. Manual records are keyed by endpoint (node) ID and automatic
    /// records by endpoint group ID. Both come from the same repository and are told apart by State
    /// MeshPolicy.
    /// </summary>
    [RouteMultiPrefix("api/v13/amtSetups")]
    public class AmtSetupsV13Controller : ApiController
    {
        /// <summary>
        /// Holds both manual and automatic AMT setup rows. Every read, write, delete and trigger in
        /// this controller goes through it, and the SetupType argument decides which kind of row
        /// ReadDbValues looks up.
        /// </summary>
        private readonly IAmtSetupRepository amtSetupRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IEndpointRepository endpointRepository;
        private readonly IEndpointGroupRepository endpointGroupRepository;
        private readonly UserRoleWrappers.IUserManagerWrapper userManagerWrapper;
        private readonly IAmtProvisioningCertificatesRepository certificatesRepository;
        private readonly IAMTProfileRepository amtProfileRepository;
        /// <summary>
        /// Validates endpoint IDs, converts hex IDs to bytes and, inside CreateProfileString,
        /// encrypts the admin password before it goes into the stored profile string.
        /// </summary>
        private readonly IEmaUtils EmaUtils;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and written as ExecutionStartTimeUtc in every audit entry.
        /// ExecutionEndTimeUtc is instead taken at the moment each entry is built.
        /// </summary>
        private readonly DateTime execStartTime;
        /// <summary>
        /// Used only by the auto/set action, to read the plaintext admin password of the group's
        /// previous auto record so it can be compared with the new request.
        /// </summary>
        private readonly IAmtCredentialsRepository _amtCredentialsRepository;
        /// <summary>
        /// Adoption state. CheckUserAndEndpointAsync is called on this helper first. Afterwards its
        /// EndpointGroupPolicyInfoBlock and EndpointInfoBlock properties are read as the endpoint's
        /// group policy and node data.
        /// </summary>
        private readonly IAmtHelper _amtHelper;

        /// <summary>
        /// PID written into the row of an adopted endpoint whose MeInfo reports admin mode;
        /// ClientModePId on the next line is written otherwise.
        /// </summary>
        private const string AdminModePId = "PKIXXXXX";
        private const string ClientModePId = "HBPXXXXX";
        /// <summary>
        /// Replaces the admin password in every AmtSetup&lt;string&gt; this controller returns, so
        /// the stored password is never serialized into a response.
        /// </summary>
        public const string PasswordMask = "********";

        /// <summary>
        /// Needed for unit testing mocking
        /// </summary>
        public AmtSetupsV13Controller()
        {

        }

        /// <summary>
        /// Constructor for tests
        /// </summary>
        /// <param name="amtSetupRepository"></param>
        /// <param name="endpointRepository"></param>
        /// <param name="endpointGroupRepository"></param>
        /// <param name="callerInfoHelper"></param>
        /// <param name="userManagerWrapper"></param>
        /// <param name="certificatesRepository"></param>
        /// <param name="amtProfileRepository"></param>
        /// <param name="emaUtils"></param>
        /// <param name="emaAuditLogger"></param>
        /// <param name="amtCredentialsRepository"></param>
        /// <param name="amtHelper"></param>
        public AmtSetupsV13Controller(
            IAmtSetupRepository amtSetupRepository,
            IEndpointRepository endpointRepository,
            IEndpointGroupRepository endpointGroupRepository,
            ICallerInfoHelper callerInfoHelper,
            UserRoleWrappers.IUserManagerWrapper userManagerWrapper,
            IAmtProvisioningCertificatesRepository certificatesRepository,
            IAMTProfileRepository amtProfileRepository,
            IEmaUtils emaUtils,
            IEmaAuditLogger emaAuditLogger,
            IAmtCredentialsRepository amtCredentialsRepository,
            IAmtHelper amtHelper)
        {
            // All dependencies are assigned here. The parameterless constructor leaves every field
            // null, so any action that gets past its first request checks needs an instance built
            // through this constructor.
            this.amtSetupRepository = amtSetupRepository;
            this.endpointRepository = endpointRepository;
            this.endpointGroupRepository = endpointGroupRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userManagerWrapper = userManagerWrapper;
            this.certificatesRepository = certificatesRepository;
            this.amtProfileRepository = amtProfileRepository;
            this.EmaUtils = emaUtils;
            this.emaAuditLogger = emaAuditLogger;
            this._amtCredentialsRepository = amtCredentialsRepository;
            // Captured at construction, so the audit start time marks when this controller
            // instance was created rather than when the repository work began.
            this.execStartTime = DateTime.UtcNow;
            this._amtHelper = amtHelper;
        }

        /// <summary>
        /// Gets a manual provisioning record by its ID.
        /// </summary>
        /// <param name="amtSetupId">ID of the record, which is the node ID for manual provisioning.</param>
        [Route("endpoints/{amtSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager })]
        public IHttpActionResult GetManualProvisioningRecordById(string amtSetupId = null)
        {
            // Uses the read shared with the auto route. Passing false makes it read a Manual row,
            // require a State other than MeshPolicy and check the caller's rights on the node ID.
            return GetProvisioningRecordById(amtSetupId, false);
        }

        /// <summary>
        /// Gets an automatic provisioning record by its ID.
        /// </summary>
        /// <param name="amtSetupId">ID of the record, which is the endpoint group ID for auto provisioning.</param>
        [Route("auto/{amtSetupId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser  })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager, CC_ScopeEnum.TenantManager })]
        public IHttpActionResult GetAutoProvisioningRecordById(string amtSetupId = null)
        {
            // Same shared read with true: it reads an Auto row, requires State MeshPolicy and
            // checks rights on the endpoint group ID instead of a node ID.
            return GetProvisioningRecordById(amtSetupId, true);
        }

        /// <summary>
        /// Deletes a manual provisioning record by its ID.
        /// </summary>
        /// <param name="amtSetupId">ID of the record, which is the node ID for manual provisioning.</param>
        [Route("endpoints/{amtSetupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager })]
        public async Task<IHttpActionResult> DeleteManualProvisioningRecordById(string amtSetupId = null)
        {
            // Rejects a malformed ID with 400 before anything is read from the database.
            if (!EmaUtils.IsValidEndpointId(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            AmtSetup<SecureString> amtSetup = null;
            // This one byte form is used for the record read, the rights lookup, the delete and
            // the endpoint lookup that supplies the audit name.
            byte[] endpointID = EmaUtils.HexToByteArray(amtSetupId);
            // The caller identity from the request principal supplies the user ID for logging and
            // rights, and the tenant, name and ID for the audit entry.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // Reading first lets a missing record answer 404, and lets a record of the other
                // kind be turned away, before any rights check or delete.
                amtSetup = amtSetupRepository.ReadDbValues(endpointID, SetupType.Manual);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting provisioning record for amtSetup {amtSetupId}.");
                return InternalServerError();
            }
            // A missing row gives 404, so the rights check below only ever runs for an existing
            // row.
            if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"amtSetupId {amtSetupId} not found.");
                return NotFound();
            }

            // Manual and automatic records share one store, and State MeshPolicy marks an automatic one.
            // Answering 404 here keeps this route from deleting a group's auto record that happens
            // to match the ID.
            if (amtSetup.State == AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"amtSetupId {amtSetupId} exists, but not for manual provisioning.");
                return NotFound();
            }
            // Checking finally is the user has distinct rights to provisioning or unprovisioning the computer
            var accessRights = userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointID);
            // Rights are checked on the node ID and require HasEndpointManagementAccess. A caller
            // without that right gets 403 even though the record exists, because the existence
            // checks above have already run.
            if (!AccessRights.HasAnyAccess(new AccessRights() { HasEndpointManagementAccess = true }, accessRights)) {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has no right to get amtSetup record for {amtSetupId}.");
                return StatusCode(HttpStatusCode.Forbidden);
            }
            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has right to delete amtSetup record {amtSetupId}.");
            try
            {
                // The delete runs before the endpoint lookup below, so the audit entry is written
                // only after the row is gone. A failure here returns 500 and no audit entry is
                // written.
                amtSetupRepository.DeleteDbValues(endpointID, callerInfo.userId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure when user {callerInfo.userId} tried to delete provisioning record for endpoint {amtSetupId}.");
                return InternalServerError();
            }
            // The endpoint details are fetched only to put the computer name into the audit
            // entry's ResourceName and Event text.
            var endpoint = await endpointRepository.GetEndpointByIdAsync(endpointID);
            var endpointComputerName = endpoint.ComputerName;
            // Collects the request URI, caller IP address and user agent from the HTTP request for
            // the audit entry.
            var logHttpContext = emaAuditLogger.GetHttpCallerInfo(Request);
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = MeshServersCommon.MeshDatabase.LogEventAction.DeleteManualProvisioning_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = logHttpContext.Uri,
                ResourceId = amtSetupId,
                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointComputerName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = logHttpContext.CallerIPAddress,
                CallerUserAgent = logHttpContext.CallerUserAgent,
                Event = $"Deleted Manual Provisioning AMT Setup for Endpoint '{endpointComputerName}'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });
            // 204 with no body once the row is deleted and the audit entry is written.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes an automatic provisioning record by its ID.
        /// </summary>
        /// <param name="amtSetupId">ID of the record, which is the endpoint group ID for auto provisioning.</param>
        [Route("auto/{amtSetupId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager })]
        public async Task<IHttpActionResult> DeleteAutoProvisioningRecordById(string amtSetupId = null)
        {
            // Only a null or empty ID is rejected up front. The group lookup and the hex
            // conversion below reject the other bad IDs.
            if (string.IsNullOrEmpty(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }
            // An unknown group answers 400 rather than 404. The found group's Name is kept for the
            // audit entry at the end.
            var endpointGroupFound = await endpointGroupRepository.GetById(amtSetupId);
            if (endpointGroupFound == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }
            // A null result from the hex conversion is treated as an invalid ID and gets the same
            // 400 code.
            byte[] endpointGroupIDBytes = EmaUtils.HexToByteArray(amtSetupId);
            if (endpointGroupIDBytes == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
            }
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            AmtSetup<SecureString> amtSetup;
            try
            {
                // Auto rows are read by the endpoint group ID bytes; a group with no auto record
                // gives 404 below.
                amtSetup = amtSetupRepository.ReadDbValues(endpointGroupIDBytes, SetupType.Auto);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting provisioning record for amtSetup {amtSetupId}.");
                return InternalServerError();
            }
           if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"amtSetupId {amtSetupId} not found.");
                return NotFound();
            }

            // The reverse of the manual check: a record without State MeshPolicy is a manual record and
            // is not deleted through the auto route.
            if (amtSetup.State != AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"amtSetupId {amtSetupId} exists, but not for auto provisioning.");
                return NotFound();
            }
            // Check if caller have distinct rights of provisioning and unprovisioning, but for now use HasEndpointManagementAccess
            var accessRights = userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, endpointGroupIDBytes);
            if (!AccessRights.HasAnyAccess(new AccessRights() { HasEndpointManagementAccess = true }, accessRights))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has no right to get amtSetup record for {amtSetupId}.");
                return StatusCode(HttpStatusCode.Forbidden);
            }
            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has right to delete amtSetup record {amtSetupId}.");
            try
            {
                // This is the same delete call as the manual route; the State check above already
                // decided that this row is an auto row.
                amtSetupRepository.DeleteDbValues(endpointGroupIDBytes, callerInfo.userId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure when user {callerInfo.userId} tried to delete provisioning record for endpoint {amtSetupId}.");
                return InternalServerError();
            }

            // The profile name only adds detail to the audit text. When the record has no profile
            // ID or the lookup fails, the suffix stays empty and the delete still reports success.
            // Example: group 'Lab' with profile 'Office' gives "Deleted Auto Provisioning AMT
            // Setup for Endpoint Group 'Lab' with AMT Profile 'Office'".
            string amtProfileInfo = String.Empty;
            if (amtSetup.AmtProfileId != null)
            {
                // tenantId is nullable and .Value is taken directly, so this line requires the
                // caller to have a tenant.
                OperationResult getamtProfileResponse = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, (int)amtSetup.AmtProfileId);
                if (getamtProfileResponse.Success)
                {
                    var amtProfile = (AMTProfile)getamtProfileResponse.Result;
                    amtProfileInfo = $" with AMT Profile '{amtProfile.Name}'";
                }
            }

            var logHttpContext = emaAuditLogger.GetHttpCallerInfo(Request);
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = MeshServersCommon.MeshDatabase.LogEventAction.DeleteAutoProvisioning_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = logHttpContext.Uri,
                ResourceId = amtSetupId,
                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointGroupFound.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = logHttpContext.CallerIPAddress,
                CallerUserAgent = logHttpContext.CallerUserAgent,
                Event = $"Deleted Auto Provisioning AMT Setup for Endpoint Group '{endpointGroupFound.Name}'{amtProfileInfo}",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });
            return StatusCode(HttpStatusCode.NoContent);
        }

        #region Create new manual provisioning record

        /// <summary>
        /// Provisions AMT for the specific endpoint
        /// </summary>
        /// <returns>Returns Ok, BadRequest or InternalServerError</returns>
        [Route("endpoints/provision")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter( new[] { CC_ScopeEnum.EndpointManager })]
        public IHttpActionResult Provision(ManualProvisioningRequest manualProvisioningRequest)
        {

            // A missing request body binds to null, which ModelState.IsValid does not catch, so
            // the null case is checked first.
            if (manualProvisioningRequest == null){
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // An invalid model returns the ModelState object itself as the 400 body.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
 
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            string endpointID = manualProvisioningRequest.EndpointId;
            // The byte form is used for the early rights and existence checks.
            // ValidateRequestForManualAmtProvisioning converts the same string again for its own
            // lookups.
            byte[] endpointGuid = EmaUtils.HexToByteArray(endpointID);
            // Starts a profile with an empty SecureString password and an empty certificate hash
            // and DNS suffix. The certificate branch fills the hash and the suffix; the HBP branch
            // leaves them empty, so CreateProfileString omits ACH and DNX.
            var ProvisiongProfile = new MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString>
            {
                AdminPassword = new SecureString(),
                CiraIntranetSuffix = manualProvisioningRequest.CiraIntranetSuffix,
                ProvisionCertificateHash = string.Empty,
                ProvisioningDnsSuffix = string.Empty,
                UsesCIRA = manualProvisioningRequest.UsesCira,
                UsesTLS = manualProvisioningRequest.UsesTls,
                UsesEmaAccount = manualProvisioningRequest.UsesEmaAccount
            };

            try
            {
                // First rights check, made before any endpoint data is loaded.
                // ValidateRequestForManualAmtProvisioning repeats the same check later, against
                // the node it resolves.
                if (!AccessRights.HasAnyAccess(new AccessRights() { HasEndpointManagementAccess = true }, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointGuid)))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has no right to AMT provision endpoint {endpointID}.");
                    // Check to see whether the endpoint actually exists and return not found if it doesn't.
                    if (!amtSetupRepository.Exists(endpointGuid)) {
                        return BadRequest(ExtendedError.Create(ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400).ToString());
                    }
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has right to AMT provision endpoint {endpointID}.");
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting rights that user {callerInfo.userId} has for endpoint {endpointID}.");
                return InternalServerError();
            }

            // Copies the plaintext password into the profile's SecureString one character at a
            // time. CreateProfileString later reads it back out to encrypt it into the AP field.
            foreach (char character in manualProvisioningRequest.AdminCredential.Password)
            {
                ProvisiongProfile.AdminPassword.AppendChar(character);
            }

            MeshInterface.PolicyInfoBlock endpointPolicy = null;
            MeshInterface.NodeInfoBlock nodeInfo = null;
            string pid;
            string endpointName = string.Empty;
            string auditMessage;
            AmtSetup<SecureString> submittedProvisioningRecord = null;

            // A null certificate ID selects host based provisioning; any certificate ID selects
            // certificate provisioning. Both branches validate the endpoint, write a Manual row
            // with state 1 and then trigger the endpoint. They differ in the PID, in the profile
            // fields and in how the trigger is sent.
            if (manualProvisioningRequest.AmtCertificateId == null)
            {
                // ------------------------------------------ HBP Provisioning -----------------------------------------------------
                if (manualProvisioningRequest.SetsRandomMebxPassword)
                {
                    // A random MEBx password request is refused for HBP before any endpoint
                    // lookup. In the certificate branch the same flag instead sets
                    // MebxPasswordState.
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"MEBx password change is not supported during Host Based Provisioning for endpoint {endpointID}.");
                    return BadRequest(ExtendedError.Create(ErrorCode.MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400).ToString());
                }
                // Returns null when every check passes and fills endpointPolicy and nodeInfo. Any
                // non-null result is an error response and is returned unchanged.
                var checkProvisioningRequest = ValidateRequestForManualAmtProvisioning(manualProvisioningRequest.EndpointId, ProvisiongProfile, callerInfo, out endpointPolicy, out nodeInfo);
                if (checkProvisioningRequest != null)
                    return checkProvisioningRequest;

                // The audit entry falls back to an empty name when the node has no computer info
                // or no name.
                if (nodeInfo.ComputerInfo?.Name != null)
                {
                    endpointName = nodeInfo.ComputerInfo.Name;
                }

                // HBP has its own minimum firmware check in addition to the validator's CIRA
                // check. MeInfo is non-null here because the validator returns 400 otherwise. A
                // version of 0 skips the check. For example, 0x60000 is refused because it is
                // below 0x60100, while 0x60100 and higher values pass.
                var amtVersion = nodeInfo.MeInfo.Version;
                if (amtVersion != 0 && amtVersion < 0x60100)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_HBP_PROVISIONING_NOT_SUPPORTED_400).ToString());
                }

                // PID written into the Manual row for HBP; the certificate branch writes a
                // different fixed value.
                pid = "HBPX-XXXX";
                // ---------------------------------------------- Create the AMT Setup record in the database ---------------------
                try
                {
                    // Writes the profile string and reads the row back. The helper has already
                    // logged any exception, and this catch adds a branch-specific log line before
                    // answering 500.
                    submittedProvisioningRecord = SubmitManualProvisioningRecordToDatabase(nodeInfo, ProvisiongProfile, pid, callerInfo);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to host-based provision AMT with endpointId {endpointID}.");
                    return InternalServerError();
                }

                // --------------------------------------------- Trigger the endpoint provisioning ---------------------------------------------
                try
                {
                    // HBP is triggered by node ID bytes. If this call throws, the row written just
                    // above stays in the database and the response is 500.
                    amtSetupRepository.TriggerProvisioning(nodeInfo.NodeID);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure trying to trigger provisioning for endpointId {endpointID}.");
                    return InternalServerError();
                }
                auditMessage = $"Triggered Host Based Provisioning AMT Setup for Endpoint '{endpointName}'";
            }
            else
            {
                // ----------------------------------------- Certificate Provisioning ----------------------------------------------
                AmtCertificate amtCertificate = null;
                try
                {
                    // The certificate lookup receives the caller info along with the ID. A null
                    // result gives 400 below; an exception gives 500.
                    amtCertificate = certificatesRepository.GetAmtCertificate(callerInfo, manualProvisioningRequest.AmtCertificateId.Value);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting AMT Certificate with ID {manualProvisioningRequest.AmtCertificateId} for provisioning.");
                    return InternalServerError();
                }

                if (amtCertificate == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"AMT Certificate with ID {manualProvisioningRequest.AmtCertificateId} does not exist.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_ID_INVALID_400).ToString());
                }
                // The certificate must be marked for AMT provisioning and must also hold a private
                // key. If either is missing, or NotAfter is earlier than the current UTC time, the
                // response is 400.
                if (!(amtCertificate.IsAmtProvisioningCert && amtCertificate.HasPrivateKey))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"AMT Certificate {manualProvisioningRequest.AmtCertificateId} is not an AMT provisiong certificate.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IS_NOT_FOR_AMT_PROVISIONING_400).ToString());
                }
                if (amtCertificate.NotAfter < DateTime.UtcNow)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Certificate {amtCertificate.AmtCertificateId} has expired.");
                    return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_HAS_EXPIRED_400).ToString());
                }

                // The random MEBx password flag is honoured only in this certificate branch. It
                // marks the profile as pending a random MEBx password, and that state is passed to
                // WriteDbValues separately from the profile string.
                if (manualProvisioningRequest.SetsRandomMebxPassword)
                {
                    ProvisiongProfile.MebxPasswordState = MeshServersCommon.code.EmaUtils.MebxPasswordState.setRandomMebxPasswordPending;
                }
                // The thumbprint and common name become the ACH and DNX fields of the profile
                // string. They are set before validation, which reads only UsesCIRA, UsesTLS and
                // CiraIntranetSuffix from the profile.
                ProvisiongProfile.ProvisionCertificateHash = amtCertificate.Thumbprint;
                ProvisiongProfile.ProvisioningDnsSuffix = amtCertificate.CommonName;

                // Validation runs after the certificate checks, so an invalid certificate is
                // reported even for an endpoint that would also fail validation.
                var checkProvisioningRequest = ValidateRequestForManualAmtProvisioning(manualProvisioningRequest.EndpointId, ProvisiongProfile, callerInfo, out endpointPolicy, out nodeInfo);
                if (checkProvisioningRequest != null)
                    return checkProvisioningRequest;

                if (nodeInfo.ComputerInfo != null && nodeInfo.ComputerInfo.Name != null)
                {
                    endpointName = nodeInfo.ComputerInfo.Name;
                }

                pid = "PKIX-XXXX";
                // ---------------------------------------------- Create the AMT Setup record in the database ---------------------
                try
                {
                    submittedProvisioningRecord = SubmitManualProvisioningRecordToDatabase(nodeInfo, ProvisiongProfile, pid, callerInfo);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Error occurred trying to certificate provision AMT with endpointId {endpointID}.");
                    return InternalServerError();
                }

                // --------------------------------------------- Trigger the endpoint provisioning ---------------------------------------------
                try
                {
                    // Certificate provisioning is triggered with the hex ID string through
                    // SendAmtActivationMessage, not with the node bytes through
                    // TriggerProvisioning as in the HBP branch.
                    amtSetupRepository.SendAmtActivationMessage(endpointID);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure trying to SendAmtActivationMessage for endpointId {endpointID}.");
                    return InternalServerError();
                }
                auditMessage = $"Triggered Certificate Provisioning AMT Setup for Endpoint '{endpointName}'";
            }

            // ------------------------------------------------------------------------------------------------------------------
            // ----------------------------------- Log the successful request and return an Ok ----------------------------------
            // Log the successful request
            var logHttpContext = emaAuditLogger.GetHttpCallerInfo(Request);
            // The audit entry is written synchronously here, while the delete routes await
            // LogAuditAsync. The message text records which branch ran.
            emaAuditLogger.LogAudit(new EmaAuditLogEntry()
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = MeshServersCommon.MeshDatabase.LogEventAction.Provision_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = logHttpContext.Uri,
                ResourceId = endpointID,
                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = logHttpContext.CallerIPAddress,
                CallerUserAgent = logHttpContext.CallerUserAgent,
                Event = auditMessage,
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });

            // Type is set on the in-memory record only, for the response.
            submittedProvisioningRecord.Type = SetupType.Manual;

            // The read-back record's SecureString is disposed before mapping. The response gets
            // PasswordMask, so the disposed value is never read.
            submittedProvisioningRecord.Profile.AdminPassword?.Dispose();

            // Masking the password so that it doesn't appear in response
            var responseAmtSetup = new AmtSetup<string>()
            {
                AmtSetupId = submittedProvisioningRecord.AmtSetupId,
                Type = submittedProvisioningRecord.Type,
                PID = submittedProvisioningRecord.PID,
                Creation = submittedProvisioningRecord.Creation,
                SetsRandomMebxPassword = submittedProvisioningRecord.SetsRandomMebxPassword,
                Profile = new MeshWebCore.WebApi.Models.ProvisioningProfile<string>
                {
                    UsesTLS = submittedProvisioningRecord.Profile.UsesTLS,
                    UsesCIRA = submittedProvisioningRecord.Profile.UsesCIRA,
                    UsesEmaAccount = submittedProvisioningRecord.Profile.UsesEmaAccount,
                    CiraIntranetSuffix = submittedProvisioningRecord.Profile.CiraIntranetSuffix,
                    AdminPassword = PasswordMask,
                    MebxPasswordState = submittedProvisioningRecord.Profile.MebxPasswordState,
                    ProvisionCertificateHash = submittedProvisioningRecord.Profile.ProvisionCertificateHash,
                    ProvisioningDnsSuffix = submittedProvisioningRecord.Profile.ProvisioningDnsSuffix,
                    PPS = submittedProvisioningRecord.Profile.PPS
                },
                State = submittedProvisioningRecord.State,
                StateString = submittedProvisioningRecord.StateString,
                ExtraAmtInfo = submittedProvisioningRecord.ExtraAmtInfo,
                AmtProfileId = submittedProvisioningRecord.AmtProfileId
            };
            // Returns 200 with a masked copy of what the database now holds.
            return Ok(responseAmtSetup);
        }

        /// <summary>
        /// Writes a Manual row for the node and returns it as read back from the database. pps is
        /// fixed to the zero value and state to 1, and the profile string comes from
        /// CreateProfileString with the node's serial included. Database errors are logged with the
        /// node's hex ID and rethrown, so the caller decides the HTTP response. A null profile
        /// throws ArgumentNullException before anything is written.
        /// </summary>
        public AmtSetup<SecureString> SubmitManualProvisioningRecordToDatabase(NodeInfoBlock ni, MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> provisioningProfile, string pid, CallerUserInfo callerInfo)
        {
            string pps = "0000-0000-0000-0000-0000-0000-0000-0000"; // no provisioning service across a network for this type
            short state = 1; // pending config
            byte[] endpointID = ni.NodeID;
            var endpointIdHex = ni.NodeIdHex;

            if (provisioningProfile == null)
            {
                throw new ArgumentNullException(nameof(provisioningProfile));
            }

            // The node block is passed so that the CS field carries the endpoint serial.
            string profile = CreateProfileString(provisioningProfile, pps, ni);
            try
            {
                // MebxPasswordState is passed as its own argument, next to the profile string that
                // holds the encrypted admin password.
                amtSetupRepository.WriteDbValues(endpointID, pid, profile, callerInfo.userId, state, provisioningProfile.MebxPasswordState);
            }
            catch (Exception ex_dbw)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex_dbw, $"Unexpected failure updating IntelAmtSetup in DB for endpointId {endpointIdHex}.");
                throw;
            }

            // ------------------------------------------------------------------------------------------------------------------
            // ----------------------------------- Return the submitted values for validation  ----------------------------------
            AmtSetup<SecureString> submittedProvisioningRecord = null;
            try
            {
                // Reading the row back, instead of building the record locally, makes the returned
                // ID, creation time and state come from the stored row.
                submittedProvisioningRecord = amtSetupRepository.ReadDbValues(endpointID, SetupType.Manual);
            }
            catch (Exception exGetRecord)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exGetRecord, $"Unexpected failure getting provisioning record for endpointId {endpointIdHex}.");
                throw;
            }

            return submittedProvisioningRecord;
        }

        /// <summary>
        /// Auto counterpart for HBP. It writes the group's auto row through
        /// WriteDbValuesForEnablingAutoProvisioning, always passing null for the certificate and
        /// false for the MEBx flag, then reads the Auto row back. Errors from either call are
        /// logged with the group's hex ID and rethrown.
        /// </summary>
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
            // The hex form is used only in log messages.
            string endpointGroupIdHex = TaldaVel.MeshAgent.MeshUtils.BytesToHex(endpointGroupId);
            try
            {
                amtSetupRepository.WriteDbValuesForEnablingAutoProvisioning(
                                    usesEmaAccount,
                                    amtAdminPassword,
                                    endpointGroupId,
                                    suppressPhase2,
                                    amtProfileId,
                                    null,
                                    false,
                                    setsRandomAdminPassword,
                                    isAdminPasswordChangeNeeded);
            }
            catch (Exception e_ExitAmt)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e_ExitAmt, $"Unexpected failure updating IntelAmtSetup in DB for Endpoint Group {endpointGroupIdHex}");
                throw;
            }

            AmtSetup<SecureString> autoProvisioningRecord = null;
            try
            {
                autoProvisioningRecord = amtSetupRepository.ReadDbValues(endpointGroupId, SetupType.Auto);
            }
            catch (Exception exGetRecord)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exGetRecord, $"Unexpected failure getting provisioning record for Endpoint Group {endpointGroupIdHex}.");
                throw;
            }
            return autoProvisioningRecord;
        }

        #endregion

        #region Create new automatic provisioning record

        /// <summary>
        /// Certificate variant of the auto write. It follows the same write-then-read-back sequence
        /// as the HBP helper but passes the certificate and the random MEBx password flag through.
        /// The three trailing flags default to false when omitted.
        /// </summary>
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
            string endpointGroupIdHex = TaldaVel.MeshAgent.MeshUtils.BytesToHex(endpointGroupId);
            try
            {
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
            catch (Exception e_ExitAmt)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e_ExitAmt, $"Unexpected failure updating IntelAmtSetup in DB for Endpoint Group {endpointGroupIdHex}");
                throw;
            }

            AmtSetup<SecureString> autoProvisioningRecord = null;
            try
            {
                autoProvisioningRecord = amtSetupRepository.ReadDbValues(endpointGroupId, SetupType.Auto);
            }
            catch (Exception exGetRecord)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exGetRecord, $"Unexpected failure getting provisioning record for Endpoint Group {endpointGroupIdHex}.");
                throw;
            }
            return autoProvisioningRecord;
        }

        #endregion

        #region Unprovisioning

        /// <summary>
        /// Sets entries in the AMTSetups table to change the state so that activator triggers unprovisining.
        /// </summary>
        /// <returns>Returns Ok, BadRequest or InternalServerError</returns>
        [Route("endpoints/unprovision")]
        [HttpPost]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager })]
        public IHttpActionResult Unprovision(ManualUnprovisioningRequest manualUnprovisioningRequest) {
            // Same null-body guard as Provision; this route then checks the endpoint ID format
            // itself.
            if (manualUnprovisioningRequest == null) {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (!EmaUtils.IsValidEndpointId(manualUnprovisioningRequest.EndpointId)) {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            // Check the password is valid format, if it is present.
            if (manualUnprovisioningRequest.AdminCredential != null) {
                // A supplied credential must be non-empty and match ^.{8,31}$, so a 7-character
                // password fails, a 31-character one passes and a 32-character one fails. A null
                // credential is allowed and skips this check.
                if (string.IsNullOrEmpty(manualUnprovisioningRequest.AdminCredential.Password) || !System.Text.RegularExpressions.Regex.IsMatch(manualUnprovisioningRequest.AdminCredential.Password, "^.{8,31}$"))
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_PASSWORD_FORMAT_400).ToString());
                }
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            string endpointID = manualUnprovisioningRequest.EndpointId;
            // Converting the endpointID from hex to raw byte data.
            byte[] endpointGuid = EmaUtils.HexToByteArray(endpointID);

            AmtSetup<SecureString> amtSetup = null;
            try {
                // Check if caller have distinct rights of provisioning and unprovisioning, but for now use HasEndpointManagementAccess
                bool callerHasRightToUnprovision = AccessRights.HasAnyAccess(new AccessRights() { HasEndpointManagementAccess = true }, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointGuid));
                if (!callerHasRightToUnprovision) {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has no right to unprovision for endpoint {endpointID}.");
                    // The user has no rights to this endpoint. Return forbidden once the record lookup below is done.
                }
                // The Manual row is read even when the caller lacks rights, so a missing row can
                // answer 404 before the 403 below.
                amtSetup = amtSetupRepository.ReadDbValues(endpointGuid, SetupType.Manual);
                // A missing row is tolerated when the request brings an admin credential.
                // Unprovisioning then continues with an empty profile that carries only that
                // password.
                if (amtSetup == null && manualUnprovisioningRequest.AdminCredential == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Provisioning record for endpointId {endpointID} not found.");
                    return NotFound();
                }
                // Deferred 403 for the rights result computed above.
                if (!callerHasRightToUnprovision) {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
            } catch (Exception ex) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting provisioning record for endpoint {endpointID}.");
                return InternalServerError();
            }

            // Diverging from the provisioning path here in that we have to check the endpoint is provisioned.
            NodeInfoBlock nodeInfo = null;
            PolicyInfoBlock endpointPolicy = null;
            // Unlike the provisioning validator, this path answers 400, not 404, when the node
            // lookup fails or returns no node.
            try {
                // Get the endpoint information.
                if (!endpointRepository.GetNodeInformationWrapper(endpointGuid, out endpointPolicy, out nodeInfo) || nodeInfo == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Caller {callerInfo.userName} cannot find endpoint {endpointID} with WebTools.GetNodeInformation.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
                }
                // The group policy must allow the Manage web service; otherwise the response is
                // 409.
                if (!endpointPolicy.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage))
                {
                    // Check to see whether TCP relay is disabled. 
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure calling WebTools.GetNodeInformation for endpoint {endpointID}.");
                return InternalServerError();
            }

            // Confirm the endpoint is actually provisioned and can be unprovisioned.
            if (nodeInfo.MeInfo.ProvisioningStateByte != 2)
            {
                // Only a node whose ProvisioningStateByte is 2 can be unprovisioned, and any other
                // value answers 409. This is the reverse of the validator, which refuses 2 for
                // provisioning.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {endpointID} is not provisioned and so unprovisioning is not possible.");
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMT_NOT_PROVISIONED_UNPROVISIONING_NOT_POSSIBLE_409).ToString()));
            }

            // ------------------------------------------------------------------------------------------------------------------
            // ---------------------------------- Create the AMT Setup record in the database -----------------------------------
            string pid = "XXXX-XXXX";
            // Provisioning State for endpoint
            string newPPS = "0000-0000-0000-0000-0000-0000-0000-0000"; // no provisioning service across a network for this type
            // State 11 and PID 'XXXX-XXXX' overwrite the Manual row's values, and PPS is reset to
            // the zero value.
            short state = 11; // pending unprovisioning

            // Get the previous provisioning profile
            // Set the password property of the new profile
            MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> profile = null;
            // Reuses the stored profile, so the TLS, CIRA, certificate hash, DNS suffix and MEBx
            // state from the earlier provisioning are written again unchanged.
            if (amtSetup != null) {
                profile = amtSetup.Profile;
            }
            else {
                // Create an empty provisioning profile.
                profile = new MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString>();
            }
            // Now test whether the payload contains a password to be processed
            if (manualUnprovisioningRequest.AdminCredential != null) {
                // A supplied credential replaces the stored admin password. Without one, the
                // password already on the stored profile is encrypted into AP again.
                profile.AdminPassword = new SecureString();
                string tmpMAGeneratedPwd = manualUnprovisioningRequest.AdminCredential.Password;
                foreach (char character in tmpMAGeneratedPwd)
                {
                    profile.AdminPassword.AppendChar(character);
                }
            }
            // The new PPS and the node's serial go into the string; state and PID go to
            // WriteDbValues as separate arguments.
            string provisioningDetailsString = CreateProfileString(profile, newPPS, nodeInfo);

            // Write the values to the database to signal the necessary changes
            try {
                amtSetupRepository.WriteDbValues(endpointGuid, pid, provisioningDetailsString, callerInfo.userId, state, profile.MebxPasswordState);
            } catch (Exception ex_dbw) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex_dbw, $"Unexpected failure updating IntelAmtSetup in DB for endpoint {endpointID}.");
                return InternalServerError();
            }

            // ------------------------------------------ Trigger the endpoint de-provisioning ------------------------------
            try
            {
                // Unprovisioning uses the same trigger as HBP provisioning. The row carrying state
                // 11 is written before this call.
                amtSetupRepository.TriggerProvisioning(endpointGuid);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure triggering de-provisioning for endpoint {endpointID}.");
                return InternalServerError();
            }
            // ------------------------------------------------------------------------------------------------------------------
            // ----------------------------------- Log the successful request and return an Ok ----------------------------------
            // Log the successful request
            string endpointName = string.Empty;
            if (nodeInfo.ComputerInfo != null) {
                if (nodeInfo.ComputerInfo.Name != null) {
                    endpointName = nodeInfo.ComputerInfo.Name;
                }
            }
            var logHttpContext = emaAuditLogger.GetHttpCallerInfo(Request);
            // Synchronous audit entry like Provision's, using the node's computer name or an empty
            // string.
            emaAuditLogger.LogAudit(new EmaAuditLogEntry()
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = MeshServersCommon.MeshDatabase.LogEventAction.Unprovision_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = logHttpContext.Uri,
                ResourceId = endpointID,
                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointName,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = logHttpContext.CallerIPAddress,
                CallerUserAgent = logHttpContext.CallerUserAgent,
                Event = $"Triggered de-provisioning AMT Setup for Endpoint '{endpointName}'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });
            return StatusCode(HttpStatusCode.NoContent);
        }


        #endregion

        /// <summary>
        /// Shared endpoint checks for manual provisioning, run in a fixed order: the TLS/CIRA
        /// choice, the CIRA suffix, the node lookup, the Manage policy, rights, AMT presence, AMT
        /// enabled, the CIRA firmware version, firmware validity and not already provisioned. It
        /// returns the first failing response, or null after filling mi and ni. Callers read the
        /// out values only after a null result.
        /// </summary>
        public IHttpActionResult ValidateRequestForManualAmtProvisioning(string endpointId, MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> provisioningProfile, CallerUserInfo callerInfo, out PolicyInfoBlock mi, out NodeInfoBlock ni)
        {
            // The out values are cleared first so that every early return leaves them null.
            ni = null;
            mi = null;

            byte[] endpointMAGUID = EmaUtils.HexToByteArray(endpointId);

            // TLS and CIRA cannot both be true
            if ((provisioningProfile.UsesCIRA && provisioningProfile.UsesTLS) || (!provisioningProfile.UsesCIRA && !provisioningProfile.UsesTLS))
            {
                // Exactly one of CIRA and TLS must be chosen. true/false or false/true passes;
                // true/true and false/false both give 400 with the same code.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug(ExtendedError.Create(ErrorCode.AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400).ToString());
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400).ToString());
            }


            if (provisioningProfile.UsesCIRA)
            {
                // The CIRA intranet suffix is checked only when CIRA is chosen, by a validator
                // built with the values 5 and 63. Any result other than ValidationResult.Success
                // gives 400.
                CiraDomainSuffixValidationOperation validator = new CiraDomainSuffixValidationOperation(5, 63);
                var validationResult = validator.ValidateEnvironmentDetectionDomainSuffix(provisioningProfile.CiraIntranetSuffix);
                if (validationResult != ValidationResult.Success)
                {
                    return BadRequest(ExtendedError.Create(ErrorCode.CIRA_INTRANET_SUFFIX_INVALID_400).ToString());
                }
            }

            // ------------------------------------------ Get endpoint information ----------------------------------------------
            try
            {
                // A false return or a null node block both answer 404, and an exception answers
                // 500.
                if (!endpointRepository.GetNodeInformationWrapper(endpointMAGUID, out mi, out ni) || ni == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Caller {callerInfo.userName} cannot find endpoint {endpointId} with WebTools.GetNodeInformation.");
                    return NotFound();
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure calling WebTools.GetNodeInformation for endpoint {endpointId}.");
                return InternalServerError();
            }
            if (!mi.IsWebServiceAllowed(PolicyInfoBlock.WebServicePermissionFlags.Manage))
            {
                // Check to see whether TCP relay is disabled. 
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
            }

            try
            {
                // Rights are checked on the node ID with HasEndpointManagementAccess. The log
                // lines use the computer name, which may be null.
                bool callerHasRightToProvision = AccessRights.HasAnyAccess(new AccessRights() { HasEndpointManagementAccess = true }, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointMAGUID));
                if (!callerHasRightToProvision)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has no right to provision endpoint {ni.ComputerInfo?.Name}.");
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has the right to provisioning endpoint {ni.ComputerInfo?.Name}.");
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting rights that user {callerInfo.userName} has for endpoint {ni.ComputerInfo?.Name}.");
                return InternalServerError();
            }

            // Check to make sure endpoint has AMT
            if (ni.MeInfo == null)
            {
                // A node with no MeInfo answers 400. This check comes before every MeInfo access
                // below.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} does not have AMT.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());
            }

            // Check to make sure AMT is enabled
            if (!ni.MeInfo.IsAmtEnabled())
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"AMT in Endpoint {ni.ComputerInfo?.Name} is globally disabled and cannot be provisioned.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_GLOBALLY_DISABLED_400).ToString());
            }

            // Check to make sure the endpoint AMT version supports CIRA
            var currentVersion = ni.MeInfo.Version;
            // The CIRA version floor applies only when CIRA is chosen. A version of 0 passes, and
            // any other value below 0x60000 gives 400.
            if (provisioningProfile.UsesCIRA)
            {
                if (currentVersion != 0 && currentVersion < 0x60000)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with amtversion {currentVersion} does not have support for CIRA.");
                    return BadRequest(ExtendedError.Create(ErrorCode.AMT_CIRA_NOT_SUPPORTED_400).ToString());
                }
            }

            // Check that the firmware on the endpoint is valid
            if (!ni.IsIntelFwValid())
            {
                // IsIntelFwValid is a separate firmware check on the node block. Both the failure
                // and the success log record the ME version string and the build number.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with ME version {ni.MeInfo.VersionString} and build {ni.MeInfo.FwBuildNumber} is invalid for AMT provisioning.");
                return BadRequest(ExtendedError.Create(ErrorCode.AMT_FW_INVALID_400).ToString());
            }
            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} with ME version {ni.MeInfo.VersionString} and build {ni.MeInfo.FwBuildNumber} is valid for AMT provisioning.");


            // Check that the endpoint isn't already provisioned
            if (ni.MeInfo.ProvisioningStateByte == 2)
            {
                // A ProvisioningStateByte of 2 answers 409; every other state falls through to the
                // null success result.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"Endpoint {ni.ComputerInfo?.Name} is already provisioned.");
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMT_ALREADY_PROVISIONED_409).ToString()));
            }
            // ------------------------------------------------------------------------------------------------------------------
            return null;
        }

        /// <summary>
        /// Enables or updates automatic provisioning for an endpoint group. After the request and
        /// tenant checks, it compares the request with the group's previous Auto row to decide
        /// suppressPhase2 and isAdminPasswordChangeNeeded. It then validates an optional
        /// certificate, writes through one of the two auto helpers, and returns the masked record
        /// with CIRA and TLS taken from the AMT profile.
        /// </summary>
        [Route("auto/set")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager })]
        public async Task<IHttpActionResult> SetAutoProvisioningForEndpointGroup(
            [FromBody] AutoProvisioningRequest autoProvisioningRequest)
        {

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            AmtCertificate amtCertificate = null;
            OperationResult amtProfileRequestedStatus = null;
            EndpointGroup endpointGroup = null;
            // Stays empty unless the request brings a non-empty password; an empty string is what
            // the write receives when SetsRandomAdminPassword is on.
            string adminCredentialPassword = string.Empty;

            if (autoProvisioningRequest == null) {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (!ModelState.IsValid) {
                return BadRequest(ModelState);
            }
            // Supplying a password together with SetsRandomAdminPassword gives 400. An empty or
            // missing password is accepted with either setting.
            if (autoProvisioningRequest.AdminCredential != null)
            {
                if (!string.IsNullOrEmpty(autoProvisioningRequest.AdminCredential.Password))
                {
                    if (autoProvisioningRequest.SetsRandomAdminPassword)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.ADMINPASSWORD_NOT_REQUIRED_400).ToString());
                    }
                    adminCredentialPassword = autoProvisioningRequest.AdminCredential.Password;
                }
            }
            // The hex-to-bytes conversion runs before the group is known to exist. The bytes are
            // used for the rights lookup, the previous-row read and the write.
            byte[] endpointGroupIdBytes = EmaUtils.HexToByteArray(autoProvisioningRequest.EndpointGroupId);
            try
            {
                // The group lookup and the tenant comparison share one try block, so an exception
                // from either answers 500.
                endpointGroup = await endpointGroupRepository.GetById(autoProvisioningRequest.EndpointGroupId);
                if (endpointGroup == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"EndpointGroup {autoProvisioningRequest.EndpointGroupId} not found.");
                    return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400).ToString());
                }

                // The group's TenantId string is parsed as a Guid and compared with the caller's
                // nullable tenant. A caller with no tenant never matches and gets 403, and a
                // TenantId that cannot be parsed throws and ends in the 500 below.
                if (!callerInfo.tenantId.Equals(System.Guid.Parse(endpointGroup.TenantId)))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} and EndpointGroup {autoProvisioningRequest.EndpointGroupId} are not in the same tenant.");
                    return StatusCode(HttpStatusCode.Forbidden);
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting Endpoint Group {autoProvisioningRequest.EndpointGroupId}.");
                return InternalServerError();
            }

            // Check the new endpoint policy is permitted
            if (!endpointGroup.Permissions.AllowTcpCommunication)
            {
                // A group whose permissions do not allow TCP communication answers 409 before
                // rights are checked.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409).ToString()));
            }

            // Group-level rights are checked through GetRightsByUserIdMeshId and require
            // HasEndpointManagementAccess.
            if (!AccessRights.HasAnyAccess(new AccessRights() { HasEndpointManagementAccess = true }, userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, endpointGroupIdBytes)))
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has no right to enable auto-provisioning for EndpointGroup {autoProvisioningRequest.EndpointGroupId}.");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // Check if the caller has right to the AMTProfile
            amtProfileRequestedStatus = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, autoProvisioningRequest.AmtProfileId);
            // The profile lookup uses the caller's tenant, and any failure, including a missing
            // profile, gives 400. The result is kept and cast later for its CIRA settings and the
            // audit text.
            if (!amtProfileRequestedStatus.Success)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.AMTPROFILE_ID_INVALID_400).ToString());
            }
            // suppressPhase2 starts false and becomes true only when the group already has an Auto
            // row with the same AMT profile ID. Later checks can turn it back to false.
            bool suppressPhase2 = false;
            // Returns the group's previous Auto row, or null on first enable. It is read before
            // the write so the comparisons below see the old values.
            var previousAmtSetup = amtSetupRepository.ReadDbValues(endpointGroupIdBytes, SetupType.Auto);
            if (previousAmtSetup != null)
            {
                // Example: a previous row has profile 7 and a PID starting 'PKIX', and the request
                // has profile 7, a certificate and a different MEBx flag; suppressPhase2 is set
                // true, then reset to false. With profile 7 and an unchanged MEBx flag it stays
                // true. With profile 8 it is never set.
                if (previousAmtSetup.AmtProfileId == autoProvisioningRequest.AmtProfileId)
                {
                    suppressPhase2 = true;

                    // To detect change to Mebx password
                    if (previousAmtSetup.PID.StartsWith("PKIX"))
                    {
                        if (autoProvisioningRequest.AmtCertificateId != null)
                        {
                            if (previousAmtSetup.SetsRandomMebxPassword != autoProvisioningRequest.SetsRandomMebxPassword)
                            {
                                suppressPhase2 = false;
                            }
                        }
                    }
                }
            }
            // Set true when the admin password handling changed between the previous row and this
            // request; it always stays false when there is no previous row.
            bool isAdminPasswordChangeNeeded = false;
            if (previousAmtSetup != null)
            {
                // Switching SetsRandomAdminPassword in either direction forces phase 2 and a
                // password change, whatever the profile comparison above decided.
                if (autoProvisioningRequest.SetsRandomAdminPassword != previousAmtSetup.SetsRandomAdminPassword)
                {
                    suppressPhase2 = false;
                    isAdminPasswordChangeNeeded = true;
                }
                else
                {
                    // When both the old and the new settings use a fixed password, the new
                    // password is compared in plaintext with the stored one. When both use a
                    // random password, nothing changes here.
                    if(!autoProvisioningRequest.SetsRandomAdminPassword && !previousAmtSetup.SetsRandomAdminPassword)
                    {
                        // The parsed credentials are disposed when the using block ends.
                        using (var previousCredentials = _amtCredentialsRepository.ParseAmtCredentials(previousAmtSetup))
                        {
                            // NetworkCredential turns the stored SecureString password into a
                            // plain string for the comparison.
                            AmtCredentialsDTO amtCredentials = new AmtCredentialsDTO() { userName = previousCredentials.UserName, password = new System.Net.NetworkCredential(string.Empty, previousCredentials.Password).Password };
                            // A request with no credential compares as null, so it differs from
                            // any non-null stored password. Example: with stored 'abcd1234', a
                            // request with 'abcd1234' leaves both flags as they were, while
                            // 'wxyz9876' sets suppressPhase2 false and isAdminPasswordChangeNeeded
                            // true.
                            if (autoProvisioningRequest.AdminCredential?.Password != amtCredentials.password)
                            {
                                suppressPhase2 = false;
                                isAdminPasswordChangeNeeded = true;
                            }
                        }
                    }
                }
            }

            // Certificate validation mirrors Provision. A missing certificate, one that is not a
            // provisioning certificate with a private key, or an expired one gives 400, and a
            // lookup exception gives 500.
            if (autoProvisioningRequest.AmtCertificateId != null)
            {
                // The controller HAS a certificate request we need to check.
                // Get the certificate information from the database
                try
                {
                    // The nullable certificate ID is cast to int after the null check above.
                    amtCertificate = certificatesRepository.GetAmtCertificate(callerInfo, (int)autoProvisioningRequest.AmtCertificateId);

                    if (amtCertificate == null)
                    {
                        return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_ID_INVALID_400).ToString());
                    }

                    if (!(amtCertificate.IsAmtProvisioningCert && amtCertificate.HasPrivateKey))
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
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting AMT Certificate with ID {autoProvisioningRequest.AmtCertificateId} for enable auto-provisioning.");
                    return InternalServerError();
                }
            }

            // Write the values to the database to signal a change to auto configuration mode
            AmtSetup<SecureString> amtSetup;
            // ----------------------------------------- Certificate Provisioning ----------------------------------------------
            if (autoProvisioningRequest.AmtCertificateId != null)
            {
                // The certificate path passes the MEBx flag through. Exceptions that the helper
                // rethrows after logging are not caught in this action.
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
            // ------------------------------------------ HBP Provisioning -----------------------------------------------------
            else
            {
                // HBP auto provisioning refuses a random MEBx password with 400. This check runs
                // after the certificate block, which was skipped because no certificate ID was
                // given.
                if(autoProvisioningRequest.SetsRandomMebxPassword)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug($"MEBx password change is not supported during Host Based Provisioning for endpoint {autoProvisioningRequest.EndpointGroupId}.");
                    return BadRequest(ExtendedError.Create(ErrorCode.MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400).ToString());
                }
                // The HBP helper passes no certificate; SetsRandomAdminPassword and the change
                // flag go through just as on the certificate path.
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

            // The profile was fetched and checked earlier. When it has CIRA settings, they
            // overwrite UsesTLS, UsesCIRA and the intranet suffix on the in-memory record only,
            // for the response. CIRATunnel true gives CIRA on and TLS off; false gives the
            // opposite.
            var amtProfile = (AMTProfile)amtProfileRequestedStatus.Result;
            if (amtProfile?.CIRASettings is MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings ciraSettings)
            {
                amtSetup.Profile.UsesTLS = !ciraSettings.CIRATunnel;
                amtSetup.Profile.UsesCIRA = ciraSettings.CIRATunnel;
                amtSetup.Profile.CiraIntranetSuffix = ciraSettings.EnvironmentDetectionDomainSuffix;
            }

            // Log the successful request
            var logHttpContext = emaAuditLogger.GetHttpCallerInfo(Request);
            // The audit entry records the group ID and name and the AMT profile name.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = MeshServersCommon.MeshDatabase.LogEventAction.AutoProvisioningForEndpointGroup_AMTSetup,
                TenantId = callerInfo.tenantId,
                Uri = logHttpContext.Uri,
                ResourceId = endpointGroup.EndpointGroupId,
                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.INTEL_AMT_SETUP,
                ResourceName = endpointGroup.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = logHttpContext.CallerIPAddress,
                CallerUserAgent = logHttpContext.CallerUserAgent,
                Event = $"Enabled Auto Provisioning AMT Setup for Endpoint Group '{endpointGroup.Name}' with AMT Profile '{amtProfile.Name}'",
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });
            // Type Auto is set on the in-memory record for the response; the stored row is not
            // rewritten.
            amtSetup.Type = SetupType.Auto;

            // Disposes the read-back password before mapping, as the manual path does.
            amtSetup.Profile.AdminPassword?.Dispose();

            // Masking the password so that it doesn't appear in response
            var responseAmtSetup = new AmtSetup<string>()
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
            // Unlike Provision's response, this one also carries SetsRandomAdminPassword.
            return Ok(responseAmtSetup);

        }

        /// <summary>
        /// Builds the key=value profile string stored in the setup row, with pairs separated by a
        /// carriage return. Six fields are always present. ACH, DNX and CX are appended only when
        /// their source is non-empty, and CS only when a node block is given. Example for a TLS,
        /// non-CIRA HBP profile with a node:
        /// PPS=&lt;pps&gt;\rMA=0\rCR=0\rKV=1\rTL=1\rAP=&lt;encrypted&gt;\rCS=&lt;serial&gt;.
        /// </summary>
        public string CreateProfileString(MeshWebCore.WebApi.Models.ProvisioningProfile<SecureString> provisioningProfile, string pps, NodeInfoBlock nodeInfoBlock)
        {
            string provisioningDnsSuffix = provisioningProfile.ProvisioningDnsSuffix;
            string provisionCertificateHash = provisioningProfile.ProvisionCertificateHash;
            bool usesTLS = provisioningProfile.UsesTLS;
            bool usesCIRA = provisioningProfile.UsesCIRA;
            bool usesEmaAccount = provisioningProfile.UsesEmaAccount;
            // Wrapping the SecureString in a NetworkCredential is how its plaintext is obtained
            // for EncryptPassword below.
            var AnpAdminPassword = new System.Net.NetworkCredential(string.Empty, provisioningProfile.AdminPassword);
            string ciraIntranetSuffix = provisioningProfile.CiraIntranetSuffix;

            // The six fixed fields always appear in the order PPS, MA, CR, KV, TL, AP, and KV is
            // always 1.
            string profileString = $"PPS={pps}" +                             // Required
                $"\r" + $"MA=" + (usesEmaAccount ? "1" : "0") +                    // Required - Enabled EMA (MPS) Account
                $"\r" + $"CR=" + (usesCIRA ? "1" : "0") +                          // Required - Enables CIRA for Endpoint.
                $"\r" + $"KV=1" +                                             // Required - Key version. Should be 1
                $"\r" + $"TL=" + (usesTLS ? "1" : "0") +                           // Required - Enables TLS for Endpoint.
                $"\r" + $"AP=" + EmaUtils.EncryptPassword(AnpAdminPassword.Password);    // Required - ANP Admin Password
            // Certificate provisioning fills both the hash and the DNS suffix, while HBP leaves
            // both empty, so an HBP string has neither ACH nor DNX.
            if (!string.IsNullOrEmpty(provisionCertificateHash))
                profileString = profileString + $"\r" + $"ACH=" + provisionCertificateHash;    // Only with Certificate Provisonig - Matching AMT Cred Hash
            if (!string.IsNullOrEmpty(provisioningDnsSuffix))
                profileString = profileString + $"\r" + $"DNX=" + provisioningDnsSuffix;       // Only with Certificate Provisonig - Shoud match certificate suffix
            // The manual provisioning and unprovisioning paths both pass a node block, so their
            // strings carry CS.
            if (nodeInfoBlock != null)
            {
                profileString = profileString + $"\r" + $"CS=" + nodeInfoBlock.Serial.ToString();  // BASE64ENCODED Endpoint Serial Number
            }
            // CX is added whenever the suffix contains visible text, even when CIRA is off; a
            // whitespace-only suffix counts as absent.
            if (!String.IsNullOrWhiteSpace(ciraIntranetSuffix))
                profileString = profileString + $"\r" + $"CX=" + ciraIntranetSuffix;   // Required for CIRA - EnvironmentDetectionDomainSuffix
            return profileString;
        }

        #region adopt endpoint


        /// <summary>
        /// Adopts an existing provisioned endpoint.
        /// </summary>
        /// <param name="endpointAdoptionRequest">Contains the ID of the endpoint to adopt and the credentials to connect to the endpoint.</param>
        /// <returns>
        /// The AmtSetup record for the endpoint that was adopted, or ExtendedError with details about the failure.
        /// </returns>
        [Route("endpoints/adopt")]
        [HttpPost]
        [ResponseType(typeof(AmtSetup<string>))]
        [BuiltInRoleAuthorizationFilter(new[] { RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser })]
        [ScopeAuthorizationFilter(new[] { CC_ScopeEnum.EndpointManager })]
        public async Task<IHttpActionResult> AdoptEndpoint([FromBody] EndpointAdoptionRequest endpointAdoptionRequest)
        {
            if (endpointAdoptionRequest == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            // This route reports an invalid model through
            // WebTools.GetInvalidModelStateErrorMessage instead of returning ModelState itself as
            // Provision and auto/set do.
            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // Validation turns the helper's status into an ErrorCode, and this chain maps it
                // to HTTP. Record not found gives 404, an invalid caller gives 403, and any other
                // non-success code gives 400 with its ExtendedError.
                var validateEndpointResult = await ValidateEndpointForAdoption(endpointAdoptionRequest.EndpointId, callerInfo);
                if (validateEndpointResult.Error == ErrorCode.ENDPOINTID_RECORD_NOT_FOUND)
                {
                    return NotFound();
                }
                else if (validateEndpointResult.Error == ErrorCode.ENDPOINTADOPTION_CALLER_INVALID_403)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                else if (validateEndpointResult.Error != ErrorCode.SUCCESS)
                {
                    return BadRequest(ExtendedError.Create(validateEndpointResult.Error).ToString());
                }

                // Only a SUCCESS result reaches this line, and then NodeInfo and
                // AutoProvisionRecord are both filled.
                return await CreateAmtSetupForEndpoint(validateEndpointResult.NodeInfo,
                                                 validateEndpointResult.AutoProvisionRecord,
                                                 endpointAdoptionRequest.CurrentAdminCredential,
                                                 callerInfo);
            }
            catch (Exception ex)
            {
                // Any exception from validation or the write, including the one
                // CreateAmtSetupForEndpointAsync rethrows after logging, becomes a 500 that
                // carries the exception.
                return InternalServerError(ex);
            }

        }

        /// <summary>
        /// Adoption pre-checks. The helper first checks the endpoint and the caller; then the group
        /// must have an Auto row and the endpoint must not have a Manual row. On success it returns
        /// the node block and the group's Auto row, and removes the endpoint's connect info through
        /// the repository. Every failure returns early with only Error set.
        /// </summary>
        private async Task<EndpointAdoptionValidationResult> ValidateEndpointForAdoption(string endpointId, CallerUserInfo callerInfo)
        {
            var result = new EndpointAdoptionValidationResult();
            byte[] endpointIdBytes = EmaUtils.HexToByteArray(endpointId);

            // Check if the request is valid for the provided endpoint and if the caller has the right permissions
            result.Error = await VerifyEndpointForAdoption(callerInfo.userId, endpointId).ConfigureAwait(false);
            if (result.Error != ErrorCode.SUCCESS)
            {
                return result;
            }

            // The group's policy ID comes from _amtHelper and is read only after
            // VerifyEndpointForAdoption has returned SUCCESS for this endpoint.
            var autoSetupRecord = amtSetupRepository.ReadDbValues(_amtHelper.EndpointGroupPolicyInfoBlock.PolicyID, SetupType.Auto);
            if (autoSetupRecord == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"The endpoint group of the endpoint with ID: {endpointId} does not have AutoSetup enabled.");
                result.Error = ErrorCode.ENDPOINTADOPTION_ENDPOINTGROUP_AUTOSETUP_NOT_FOUND_400;
                return result;
            }

            // An existing Manual row for the endpoint makes adoption answer 400.
            AmtSetup<SecureString> adminSetupRecord = amtSetupRepository.ReadDbValues(endpointIdBytes, SetupType.Manual);
            if (adminSetupRecord != null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error($"The endpoint with ID: {endpointId} is already provisioned by EMA.");
                result.Error = ErrorCode.ENDPOINTADOPTION_AMTSETUP_ALREADY_EXISTS_400;
                return result;
            }

            // EndpointInfoBlock from the same helper becomes the node block that
            // CreateAmtSetupForEndpoint uses for the row and the audit entry.
            result.NodeInfo = _amtHelper.EndpointInfoBlock;
            result.AutoProvisionRecord = autoSetupRecord;
            // RemoveEndpointConnectInfo runs during validation, before the adoption row is
            // written, so it has already happened if the write later fails.
            amtSetupRepository.RemoveEndpointConnectInfo(endpointIdBytes);

            return result;
        }

        /// <summary>
        /// Asks _amtHelper to check the endpoint and the caller's HasEndpointManagementAccess
        /// right, passed as an int mask, then translates the returned status into an ErrorCode.
        /// </summary>
        private async Task<ErrorCode> VerifyEndpointForAdoption(Guid userId, string endpointId)
        {
            var result = await _amtHelper.CheckUserAndEndpointAsync(userId,
                                                                    endpointId,
                                                                    new AccessRights() { HasEndpointManagementAccess = true }.ToInt(),
                                                                    // For CIRA-LMS, we need to first adopt the endpoint. For this reason we don't need "redirectionForAmt" = true.
                                                                    null)
                                                  .ConfigureAwait(false);
            switch (result)
            {
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.InvalidEndpointId:
                    return ErrorCode.ENDPOINTID_PARAMETER_INVALID_400;
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.NotFound:
                    return ErrorCode.ENDPOINTID_RECORD_NOT_FOUND;
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.UserWithoutAccess:
                    return ErrorCode.ENDPOINTADOPTION_CALLER_INVALID_403;
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.AmtNotPresent:
                    return ErrorCode.AMT_NOT_SUPPORTED_400;
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.FwNotReady:
                    return ErrorCode.AMT_GLOBALLY_DISABLED_400;
                case Frameworks.AmtApiStack.DataModels.Endpoint.EndpointOpStatus.BadProvisioningState:
                    return ErrorCode.AMT_PROVISION_STATE_CONFLICT_409;
                // Any status without its own case, including success, maps to ErrorCode.SUCCESS.
                default:
                    return ErrorCode.SUCCESS;
            }

        }

        /// <summary>
        /// The argument checks run here synchronously, so a null node or caller throws at the call
        /// instead of inside the returned task. The actual work is in the async method below.
        /// </summary>
        private Task<IHttpActionResult> CreateAmtSetupForEndpoint(NodeInfoBlock nodeInfo,
                                                                        AmtSetup<SecureString> autoProvisionRecord,
                                                                        String currentAdminCredential,
                                                                        CallerUserInfo callerInfo)
        {
            if (nodeInfo == null) {
                throw new ArgumentNullException(nameof(nodeInfo));
            }
            if (callerInfo == null) {
                throw new ArgumentNullException(nameof(callerInfo));
            }

            return CreateAmtSetupForEndpointAsync(nodeInfo, autoProvisionRecord, currentAdminCredential, callerInfo);
        }

        /// <summary>
        /// Writes the adoption row, writes an audit entry, then returns the record through the same
        /// read path as the manual GET.
        /// </summary>
        private async Task<IHttpActionResult> CreateAmtSetupForEndpointAsync(NodeInfoBlock nodeInfo,
                                                                            AmtSetup<SecureString> autoProvisionRecord,
                                                                            String currentAdminCredential,
                                                                            CallerUserInfo callerInfo) {
            try
            {
                // IsAdminMode selects AdminModePId; otherwise ClientModePId is used.
                string pid = nodeInfo.MeInfo.IsAdminMode() ? AdminModePId : ClientModePId;
                // The row is built from the node ID, the caller-supplied current admin credential,
                // the PID and the group's Auto row.
                amtSetupRepository.WriteDbValuesForEndpointAdoption(nodeInfo.NodeID, currentAdminCredential, pid, autoProvisionRecord);
                var logHttpContext = emaAuditLogger.GetHttpCallerInfo(Request);
                await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
                {
                    Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                    Action = MeshServersCommon.MeshDatabase.LogEventAction.ProvisionedEndpointAdoption,
                    TenantId = callerInfo.tenantId,
                    Uri = logHttpContext.Uri,
                    ResourceId = nodeInfo.NodeIdHex,
                    ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.INTEL_AMT_SETUP,
                    ResourceName = nodeInfo.ComputerInfo?.Name ?? String.Empty,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = logHttpContext.CallerIPAddress,
                    CallerUserAgent = logHttpContext.CallerUserAgent,
                    Event = $"Provisioned endpoint '{nodeInfo.NodeIdHex}' adopted by EMA.",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });


            }
            catch (Exception exSaveAmtSetup)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exSaveAmtSetup, $"Unexpected failure saving IntelAmtSetup in DB to adopt endpoint with Id {nodeInfo.NodeIdHex}.");
                throw;
            }

            // Re-reads the row through GetProvisioningRecordById, which repeats the ID, State and
            // rights checks, so this response can also be 404, 403 or 500.
            var result = GetProvisioningRecordById(nodeInfo.NodeIdHex, false);
            // Only an OK result is adjusted; any other result is passed through unchanged.
            System.Web.Http.Results.OkNegotiatedContentResult<AmtSetup<string>> okResult = result as System.Web.Http.Results.OkNegotiatedContentResult<AmtSetup<string>>;
            if (okResult != null)
            {
                okResult.Content.Type = SetupType.Auto; // We want to return the same structure as for AMT active devices.
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Shared read for both GET routes and for the adoption response. It reads the row of the
        /// chosen type and answers 404 when the row is missing or its State does not match the
        /// route (MeshPolicy for auto, anything else for manual). It then checks rights by group or
        /// node ID, applies the CIRA settings from the row's AMT profile, and returns a masked
        /// copy.
        /// </summary>
        private IHttpActionResult GetProvisioningRecordById(string amtSetupId, bool isAuto)
        {
            // Manual node IDs and auto group IDs must both pass the endpoint ID format check.
            if (!EmaUtils.IsValidEndpointId(amtSetupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            byte[] endpointOrEndpointGroupId = EmaUtils.HexToByteArray(amtSetupId);

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            AmtSetup<SecureString> amtSetup;
            try
            {
                // The route decides which row type is read: Auto for group IDs, Manual for node
                // IDs.
                amtSetup = amtSetupRepository.ReadDbValues(endpointOrEndpointGroupId, isAuto ?  SetupType.Auto : SetupType.Manual);
            }
            catch (Exception exGetRecord)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exGetRecord, $"Unexpected failure getting provisioning record for amtSetup {amtSetupId}.");
                return InternalServerError();
            }

            if (amtSetup == null)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"amtSetupId {amtSetupId} not found.");
                return NotFound();
            }

            // E.g. amtSetupId is not a for endpointGroupId => not auto provisioning record
            if (isAuto && amtSetup.State != AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"amtSetupId {amtSetupId} exists, but not for auto provisioning.");
                return NotFound();
            }

            // E.g. amtSetupId is not a for nodeId, or the wrong nodeId 
            if (!isAuto && amtSetup.State == AmtProvisioningKeyState.MeshPolicy)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"amtSetupId {amtSetupId} exists, but not for manual provisioning.");
                return NotFound();
            }

            bool accessCheckResult;
            try
            {
                // Rights are requested with an AccessRights that sets no flags, unlike the write
                // routes, which require HasEndpointManagementAccess. The lookup is by group for
                // auto and by node for manual.
                accessCheckResult = isAuto
                    ? AccessRights.HasAnyAccess(new AccessRights() { }, userManagerWrapper.GetRightsByUserIdMeshId(callerInfo.userId, endpointOrEndpointGroupId))
                    : AccessRights.HasAnyAccess(new AccessRights() { }, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointOrEndpointGroupId));
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, $"Unexpected failure getting right that user {callerInfo.userId} has for amtSetup {amtSetupId}.");
                return InternalServerError();
            }

            if (!accessCheckResult)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has no right to get amtSetup record for {amtSetupId}.");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            WebApiLogger.GetNLogger(callerInfo.userId).Debug($"User {callerInfo.userName} has right to read amtSetup record for {amtSetupId}.");

            // When the row has a profile ID, the profile is loaded too. A failed lookup whose
            // message contains 'Unexpected exception' gives 500, and any other failure gives 404
            // even though the setup row itself was found.
            int amtProfileIdForManualProv = 0;
            if (amtSetup.AmtProfileId != null)
            {
                amtProfileIdForManualProv = (int)amtSetup.AmtProfileId;
                var getamtProfileResponse = amtProfileRepository.GetAMTProfileById(callerInfo.tenantId.Value, amtProfileIdForManualProv);
                if (!getamtProfileResponse.Success && getamtProfileResponse.Message.Contains("Unexpected exception"))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error($"Error occured while getting the amt profile by Id{amtProfileIdForManualProv}:{getamtProfileResponse.Message}");
                    return InternalServerError();
                }
                if (!getamtProfileResponse.Success)
                {
                    return NotFound();
                }
                var amtProfile = (AMTProfile)getamtProfileResponse.Result;
                // As in auto/set, CIRATunnel decides CIRA versus TLS and sets the intranet suffix
                // in the response; the stored row is unchanged.
                if (amtProfile?.CIRASettings is MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.CIRASettings ciraSettings)
                {
                    amtSetup.Profile.UsesTLS = !ciraSettings.CIRATunnel;
                    amtSetup.Profile.UsesCIRA = ciraSettings.CIRATunnel ? true : false;
                    amtSetup.Profile.CiraIntranetSuffix = ciraSettings.EnvironmentDetectionDomainSuffix;
                }
            }
            // Type is not taken from the row but set from the route; adoption later switches it to
            // Auto.
            amtSetup.Type = isAuto ? SetupType.Auto : SetupType.Manual;

            // The read-back password is disposed before mapping; the response carries PasswordMask
            // instead.
            amtSetup.Profile.AdminPassword?.Dispose();

            // Masking the password so that it doesn't appear in response
            var responseAmtSetup = new AmtSetup<string>()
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
            return Ok(responseAmtSetup);
        }
    }
}
