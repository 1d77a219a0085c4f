/*
 * Returns either the AMT admin credentials or the MEBx credentials of one endpoint, running its
 * checks in a fixed order: endpoint id, credential type present, hex decode, AMT setup record
 * lookup, then the caller's rights on that node. Each failed step returns its own response: 400
 * for bad input, 404 when no record exists, 403 when the rights check fails, 409 when credentials
 * cannot be read, and 500 for unexpected exceptions. After each successful read an audit entry is
 * written. Its start time is the one captured in the constructor, so the logged span runs from
 * controller construction to the audit write.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using TaldaVel.MeshAgent;
using System.Web.Http.Hosting;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.code.AccessRight.Model;
using AmtCredentialsDTO = MeshWebCore.WebApi.V12.Models.AmtCredentialsDTO;


namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Amt Provisioning Record controller.
    /// </summary>
    [RouteMultiPrefix("api/v14/amtCredentials")]
    [RouteMultiPrefix("api/latest/amtCredentials")]
    public class AmtCredentialsController : ApiController
    {
        private readonly IAmtCredentialsRepository amtCredentialsRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserManagerWrapper userManagerWrapper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and used only as the audit entry's ExecutionStartTimeUtc.
        /// </summary>
        private readonly DateTime _execStartTime;

        /// <summary>
        /// Constructs an instance of <see cref="AmtCredentialsController"/> class
        /// </summary>
        /// <param name="amtCredentialsRepository">The AMT credentials repository.</param>
        /// <param name="callerInfoHelper">The caller info helper.</param>
        /// <param name="userManagerWrapper">The user manager wrapper.</param>
        public AmtCredentialsController(IAmtCredentialsRepository amtCredentialsRepository, ICallerInfoHelper callerInfoHelper,
             IUserManagerWrapper userManagerWrapper, IEmaUtils emaUtils, IEmaAuditLogger emaAuditLogger)
        {
            this.amtCredentialsRepository = amtCredentialsRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userManagerWrapper = userManagerWrapper;
            _emaUtils = emaUtils;
            _emaAuditLogger = emaAuditLogger;
            _execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        ///  Gets the amt credentials by endpoint id.
        /// </summary>
        /// <remarks> Gets the amt credentials of the specified endpoint. </remarks>
        /// <param name="endpointId">The endpoint Id.</param>
        /// <param name="credentialType"> The type of credentials. </param>
        [Route("{endpointId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtCredentialsDTO))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.EndpointManager)]
        public async Task<IHttpActionResult> GetById(string endpointId = null, string credentialType = null)
        {
            // The hex decode below has its own catch for ids that pass this check but still fail
            // to decode.
            if(!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            // Only empty or null types are rejected here; a non-empty unknown type is rejected
            // later, in the final else branch, after the record lookup and the rights check have
            // run.
            if (string.IsNullOrEmpty(credentialType))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_AMT_CREDENTIAL_TYPE_400).ToString());
            }
            // The caller info supplies the logger user id, the rights lookup and the audit entry.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            byte[] nodeIdBytes = null;
            try
            {
                // The decoded bytes are the key for the record lookup, the rights lookup and the
                // MEBx lookup.
                nodeIdBytes = MeshUtils.HexToBytes(endpointId);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occured due to invalid endpoint Id");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            AmtSetup<SecureString> amtProvisioningRecord;
            try
            {
                // The record is fetched before rights are checked, so a missing record yields 404
                // even for a caller who would fail the rights check.
                amtProvisioningRecord = this.amtCredentialsRepository.GetAmtSetupRecord(nodeIdBytes);
                if (amtProvisioningRecord == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Amt provisioning record doesn't exist for endpointId " + endpointId + ".");
                    HttpResponseMessage message;
                    // A standalone request is built and given a fresh HttpConfiguration entry for
                    // CreateErrorResponse to use; it is disposed once the response message exists.
                    // The same pattern recurs for the 403 and 409 responses.
                    using (var httpRequestMessage = new HttpRequestMessage())
                    {
                        httpRequestMessage.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                        message = httpRequestMessage.CreateErrorResponse(HttpStatusCode.NotFound, ExtendedError.Create(ErrorCode.AMT_PROVISION_RECORD_NOT_FOUND).ToString());
                    }
                    return ResponseMessage(message);
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Amt provisioning record from AmtSetup table for endpoint " + endpointId + ".");
                return InternalServerError();
            }
            try
            {
                // The two flags set here are the rights template that HasAnyAccess compares with
                // the caller's rights for this node.
                var accessRight = new AccessRights(false) { HasEndpointManagementAccess = true, HasHwManageabilityAccess = true };

                if (!AccessRights.HasAnyAccess(accessRight, userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, nodeIdBytes)))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no rights to read AMT credential for endpoint " + endpointId + ".");
                    HttpResponseMessage message;
                    using (var httpRequestMessage = new HttpRequestMessage())
                    {
                        httpRequestMessage.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                        message = httpRequestMessage.CreateErrorResponse(HttpStatusCode.Forbidden, ExtendedError.Create(ErrorCode.AMT_PROVISION_RECORD_RETRIEVE_FORBIDDEN).ToString());
                    }
                    return ResponseMessage(message);
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting rights for user " + callerInfo.userId.ToString() + "  and endpoint " + endpointId + ".");
                return InternalServerError();
            }
            IHttpActionResult res;
            AmtCredentialsDTO mycredentials;
            try
            {
                // The comparison is case-sensitive, so "Admin" falls through to the else branch
                // and returns 400.
                if (credentialType == "admin")
                {
                    // The using block disposes the parsed record once the password has been copied
                    // into the DTO.
                    using (var parsedAmtProvisionRecord = amtCredentialsRepository.ParseAmtCredentials(amtProvisioningRecord))
                    {
                        if (parsedAmtProvisionRecord == null)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Unable to retrieve Amt credentials data for endpointId " + endpointId + ".");
                            HttpResponseMessage message;
                            using (var httpRequestMessage = new HttpRequestMessage())
                            {
                                httpRequestMessage.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                                message = httpRequestMessage.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.UNABLE_TO_RETRIEVE_AMT_PROVISION_RECORD).ToString());
                            }
                            return ResponseMessage(message);
                        }
                        // Wrapping the SecureString in a NetworkCredential and reading Password
                        // turns it into the plain string that the DTO carries.
                        mycredentials = new AmtCredentialsDTO() { userName = parsedAmtProvisionRecord.UserName, password = new System.Net.NetworkCredential(string.Empty, parsedAmtProvisionRecord.Password).Password };
                    }
                    // The audit entry is written only after a successful read. If the audit write
                    // throws, the catch below returns 500 even though the credentials were read.
                    await AddAuditLogEntryAsync(callerInfo, endpointId, credentialType);
                }
                else if (credentialType == "mebx")
                {
                    // The MEBx password is looked up by node id rather than taken from the setup
                    // record loaded above, although that record must still exist to reach this
                    // point.
                    System.Net.NetworkCredential mebxCredentials = amtCredentialsRepository.GetMebxPassword(nodeIdBytes);
                    if (mebxCredentials == null)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Debug("Unable to retrieve MEBx password for endpointId " + endpointId + ".");
                        HttpResponseMessage message;
                        using (var httpRequestMessage = new HttpRequestMessage())
                        {
                            httpRequestMessage.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                            message = httpRequestMessage.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.UNABLE_TO_RETRIEVE_MEBX_PASSWORD).ToString());
                        }
                        return ResponseMessage(message);
                    }
                    mycredentials = new AmtCredentialsDTO() { userName = mebxCredentials.UserName, password = mebxCredentials.Password };
                    await AddAuditLogEntryAsync(callerInfo, endpointId, credentialType);
                }
                else
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occured due to invalid credential type");
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_AMT_CREDENTIAL_TYPE_400).ToString());
                }
                // Task.FromResult wraps a result that is already built, so this await completes at
                // once.
                res = await Task.FromResult(this.Ok(mycredentials));

            }
            catch (Exception ex)
            {
                // This catch covers parsing, the MEBx lookup and the audit write, and answers all
                // of them with a bare 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting AMT Credentials for user " + callerInfo.userId.ToString() + " and endpoint " + endpointId + ".");
                res = InternalServerError();
            }
            return res;
        }

        /// <summary>
        /// Returns without logging if any input is missing; GetById only calls it with a non-empty
        /// credential type.
        /// </summary>
        private async Task AddAuditLogEntryAsync(CallerUserInfo callerInfo, string endpointId, string credentialType)
        {
            if (callerInfo == null || string.IsNullOrWhiteSpace(endpointId) || string.IsNullOrWhiteSpace(credentialType))
            {
                return;
            }
            // The URI, IP address and user agent come from the current Request.
            HttpCallerInfo callerContext = _emaAuditLogger.GetHttpCallerInfo(Request);
            var eventInfo = new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.GetAmtCredential,
                TenantId = callerInfo.tenantId,
                Uri = callerContext.Uri,
                ResourceId = endpointId,
                ResourceName = LogEventAction.GetAmtCredential.ToString(),
                ResourceType = LogResourceType.ENDPOINT,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerContext.CallerIPAddress,
                CallerUserAgent = callerContext.CallerUserAgent,
                Event = "Retrieved " + credentialType + " credential.",
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            };
            // ConfigureAwait(false) means the logger's continuation does not resume on the request
            // context; nothing after it in this method needs that context.
            await _emaAuditLogger.LogAuditAsync(eventInfo).ConfigureAwait(false);
        }
    }
}
