/*
 * Serves one HTTP GET that returns the AMT login credentials for a single endpoint, either the
 * admin account parsed from its setup record or the MEBx password. A request passes through a
 * fixed sequence: the endpoint id is validated and hex-decoded into a node id, the setup record is
 * loaded, the caller's rights on that node are checked, and then the credential type picks the
 * branch. Each failure returns early with its own status code (400, 403, 404, 409 or 500). Each
 * successful read is audited before the response goes back, and the audit entry's start time is
 * the time the controller was constructed.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// AMT credentials HTTP controller for V1.2.
    /// </summary>
    [RouteMultiPrefix("api/v12/amtCredentials")]
    public class AmtCredentialsV12Controller : ApiController
    {
        private readonly IAmtCredentialsRepository amtCredentialsRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserManagerWrapper userManagerWrapper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and read only by AddAuditLogEntryAsync, where it becomes
        /// ExecutionStartTimeUtc; the end time is taken when the entry is built.
        /// </summary>
        private readonly DateTime _execStartTime;


        /// <summary>
        /// Initializes a new instance of the <see cref="AmtCredentialsV12Controller" /> class
        /// </summary>
        /// <param name="amtCredentialsRepository">AMT credentials repository</param>
        /// <param name="callerInfoHelper">Caller information helper class</param>
        /// <param name="userManagerWrapper">User role manager wrapper></param>
        /// <param name="emaUtils">EMA Utilities interface.</param>
        /// <param name="emaAuditLogger">EMA audit logger interface.</param>
        public AmtCredentialsV12Controller(
            IAmtCredentialsRepository amtCredentialsRepository,
            ICallerInfoHelper callerInfoHelper,
            IUserManagerWrapper userManagerWrapper,
            IEmaUtils emaUtils,
            IEmaAuditLogger emaAuditLogger)
        {
            this.amtCredentialsRepository = amtCredentialsRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userManagerWrapper = userManagerWrapper;
            _emaUtils = emaUtils;
            _emaAuditLogger = emaAuditLogger;

            // Captured at construction rather than when the audit entry is built, so the audited
            // span covers the whole request handling that follows.
            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Get AMT credentials for target endpoint
        /// </summary>
        /// <param name="endpointId">Target endpoint Id</param>
        /// <param name="credentialType">Credential type. "mebx" or "admin".</param>
        /// <returns>AMT credentials</returns>
        [BuiltInRoleAuthorizationFilter(
           new MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum[] {
            MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator,
            MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.TenantAdministrator,
            MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.AccountManager,
            MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.EndpointGroupsCreator,
            MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.EndpointGroupsUser })]

        [ScopeAuthorizationFilter(new MeshServersCommon.code.Globals.CC_ScopeEnum[] {
            MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager })]
        [Obsolete]
        [Route("{endpointId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtCredentialsDTO))]
        public async Task<IHttpActionResult> GetById(string endpointId = null, string credentialType = null)
        {
            // The route parameter is optional, so endpointId can arrive as null; whether null is
            // rejected is left to IsValidEndpointId.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // Only emptiness is checked here. Values other than "admin" and "mebx" are rejected
            // much later, after the record and rights checks. For example, an unknown type for an
            // endpoint with no setup record yields 404, not 400.
            if (string.IsNullOrEmpty(credentialType))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_AMT_CREDENTIAL_TYPE_400).ToString());
            }

            // Resolved before any further step so that its userId can select the logger used by
            // every error path below.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            byte[] nodeid;

            try
            {
                // Decoding sits in its own try, so a string that passed validation but is not
                // valid hex still maps to the same 400 as a failed validation, instead of to a
                // 500.
                nodeid = TaldaVel.MeshAgent.MeshUtils.HexToBytes(endpointId);
            }
            catch (Exception exHexCheck)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exHexCheck, "Error occured due to invalid endpoint Id");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            IHttpActionResult ret;
            AmtSetup<System.Security.SecureString> setupRecord;
            try
            {
                // The record lookup comes before the rights check. As a result, a caller without
                // rights asking for an endpoint that has no record gets 404 rather than 403.
                setupRecord = amtCredentialsRepository.GetAmtSetupRecord(nodeid);
                if (setupRecord == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Amt provisioning record doesn't exist for endpointId " + endpointId + ".");
                    // CreateErrorResponse reads the HttpConfiguration from the request's
                    // properties, so a throwaway request is given a new configuration to produce
                    // the error body. The same pattern is repeated for the 403 and 409 responses
                    // below.
                    using (HttpRequestMessage emptyRequest = new HttpRequestMessage())
                    {
                        emptyRequest.Properties.Add(System.Web.Http.Hosting.HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                        return ResponseMessage(
                                emptyRequest.CreateErrorResponse(
                                    HttpStatusCode.NotFound,
                                    ExtendedError.Create(ErrorCode.AMT_PROVISION_RECORD_NOT_FOUND).ToString()));
                        
                    }
                }
            }
            catch (Exception exGetAmtSetupRecord)
            {
                // Any exception from the repository maps to a bare 500, with the details kept only
                // in the log.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exGetAmtSetupRecord, "Unexpected failure getting Amt provisioning record from " +
                    "AmtSetup table for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            try
            {

                // The rights value is looked up for this user on this node id. It is compared
                // against the two access flags below by AccessRights.HasAnyAccess.
                int rights = userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, nodeid);

                // The false argument starts from an AccessRights value that the code then fills
                // with only the two flags this endpoint cares about.
                AccessRights requiredRights = new AccessRights(false)
                {
                    HasEndpointManagementAccess = true,
                    HasHwManageabilityAccess = true
                };

                if (!AccessRights.HasAnyAccess(requiredRights, rights))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no rights to read AMT credential for endpoint " + endpointId + ".");
                    using (HttpRequestMessage emptyRequest = new HttpRequestMessage())
                    {
                        emptyRequest.Properties.Add(System.Web.Http.Hosting.HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                        return ResponseMessage(
                                emptyRequest.CreateErrorResponse(
                                    HttpStatusCode.Forbidden,
                                    ExtendedError.Create(ErrorCode.AMT_PROVISION_RECORD_RETRIEVE_FORBIDDEN).ToString()));
                    }
                }
            }
            catch (Exception exRights)
            {
                // Failures while reading rights also end in 500 and never fall through to
                // credential retrieval.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(exRights, "Unexpected failure getting rights for user " + callerInfo.userId.ToString() + "  and endpoint "
                    + endpointId + ".");
                return InternalServerError();
            }

            AmtCredentialsDTO mycredentials;
            try
            {

                // This is an exact, case-sensitive comparison: "Admin" or "MEBX" reaches the final
                // else branch and returns 400.
                if (credentialType == "admin")
                {
                    // The admin credentials come from the setup record already loaded above. The
                    // using block disposes the parsed object, including its secured password, once
                    // the DTO has been filled.
                    using (AmtCredentialsSecuredPassword credentials = amtCredentialsRepository.ParseAmtCredentials(setupRecord))
                    {
                        // A record that exists but cannot be parsed is reported as 409 Conflict
                        // rather than 404.
                        if (credentials == null)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Unable to retrieve Amt credentials data for endpointId " + endpointId + ".");
                            using (HttpRequestMessage emptyRequest = new HttpRequestMessage())
                            {
                                emptyRequest.Properties.Add(System.Web.Http.Hosting.HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());                                
                                return ResponseMessage(
                                    emptyRequest.CreateErrorResponse(
                                        HttpStatusCode.Conflict,
                                        ExtendedError.Create(ErrorCode.UNABLE_TO_RETRIEVE_AMT_PROVISION_RECORD).ToString()));
                            }                                
                        }
                        // The NetworkCredential built with an empty user name is used only to turn
                        // the SecureString password into a plain string for the response body.
                        mycredentials = new AmtCredentialsDTO()
                        {
                            userName = credentials.UserName,
                            password = new System.Net.NetworkCredential(string.Empty, credentials.Password).Password
                        };
                    }

                    // The audit entry is awaited before the result is returned. If auditing
                    // throws, the catch below turns the request into a 500 even though the
                    // credentials were read.
                    await AddAuditLogEntryAsync(callerInfo, endpointId, credentialType);
                    // Awaiting Task.FromResult completes immediately; ret simply holds the Ok
                    // result carrying the DTO.
                    ret = await Task.FromResult(Ok(mycredentials));
                }
                else if (credentialType == "mebx")
                {
                    // The MEBx password is fetched by node id rather than taken from setupRecord.
                    // It is still served only when a setup record exists, because that check ran
                    // earlier.
                    System.Net.NetworkCredential credentials = amtCredentialsRepository.GetMebxPassword(nodeid);
                    // A missing MEBx credential is reported as 409, mirroring the admin branch.
                    if (credentials == null)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Debug("Unable to retrieve MEBx password for endpointId " + endpointId + ".");
                        using (HttpRequestMessage emptyRequest = new HttpRequestMessage())
                        {
                            emptyRequest.Properties.Add(System.Web.Http.Hosting.HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());                            
                            return ResponseMessage(
                                emptyRequest.CreateErrorResponse(
                                    HttpStatusCode.Conflict,
                                    ExtendedError.Create(ErrorCode.UNABLE_TO_RETRIEVE_MEBX_PASSWORD).ToString()));
                        }                            
                    }
                    // Here the password is already a plain string, so no SecureString conversion
                    // is needed.
                    mycredentials = new AmtCredentialsDTO()
                    {
                        userName = credentials.UserName,
                        password = credentials.Password
                    };

                    await AddAuditLogEntryAsync(callerInfo, endpointId, credentialType);
                    ret = await Task.FromResult(Ok(mycredentials));
                }
                else
                {
                    // Unknown credential types are rejected only at this point, after the record
                    // and rights checks have succeeded.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occured due to invalid credential type");
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_AMT_CREDENTIAL_TYPE_400).ToString());
                }
            }
            catch (Exception ex)
            {
                // This catch covers parsing, MEBx lookup and audit logging alike, so a failure in
                // any of them yields 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting AMT Credentials for user " + callerInfo.userId.ToString()
                    + " and endpoint " + endpointId + ".");
                ret = InternalServerError();
            }
            return ret;

        }

        /// <summary>
        /// Add audit log entry for AMT credentials request.
        /// </summary>
        /// <param name="callerInfo">Caller user info.</param>
        /// <param name="endpointId">Endpoint ID.</param>
        /// <param name="credentialType">Credential type.</param>
        /// <returns>Task to allow client to wait for completion.</returns>
        private async Task AddAuditLogEntryAsync(CallerUserInfo callerInfo, string endpointId, string credentialType)
        {
            // The method returns without writing anything when an input is missing. At the two
            // call sites in GetById, both strings have already passed the earlier checks.
            if (callerInfo == null || String.IsNullOrWhiteSpace(endpointId) || String.IsNullOrWhiteSpace(credentialType))
            {
                return;
            }

            // The request URI, caller IP address and user agent recorded in the entry come from
            // the current request through the audit logger.
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            // Both Action and ResourceName come from the same GetAmtCredential action;
            // ResourceName is its enum name, and ResourceId holds the endpoint id string as
            // supplied by the caller.
            EmaAuditLogEntry auditLogEntry = new EmaAuditLogEntry()
            {
                Source = MeshServersCommon.MeshDatabase.LogEventSource.WebApi,
                Action = MeshServersCommon.MeshDatabase.LogEventAction.GetAmtCredential,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = endpointId,
                ResourceName = MeshServersCommon.MeshDatabase.LogEventAction.GetAmtCredential.ToString(),
                ResourceType = MeshServersCommon.MeshDatabase.LogResourceType.ENDPOINT,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = $"Retrieved {credentialType} credential.",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow,
            };

            // ConfigureAwait(false) is safe here because nothing after the await touches the
            // request context.
            await _emaAuditLogger.LogAuditAsync(auditLogEntry).ConfigureAwait(false);
        }
    }
}
