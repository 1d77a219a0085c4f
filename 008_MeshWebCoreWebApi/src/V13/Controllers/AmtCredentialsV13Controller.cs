/*
 * Serves one GET endpoint that returns either the AMT admin credential or the MEBx password of a
 * single endpoint as a user name and plain-text password. The action validates its inputs,
 * converts the hex endpoint id to bytes, loads the endpoint's AmtSetup record and checks the
 * caller's rights for that endpoint. It then branches on the credential type and writes an audit
 * entry. Failures along the way become 400, 403, 404, 409 or 500 responses. The time captured in
 * the constructor is shared with the audit helper as the execution start time.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshServersCommon;
using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Hosting;
using TaldaVel;

namespace MeshWebCore.WebApi.V13.Controllers
{
    [RouteMultiPrefix("api/v13/amtCredentials")]
    public class AmtCredentialsV13Controller : ApiController
    {
        private readonly IAmtCredentialsRepository amtCredentialsRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IUserManagerWrapper userManagerWrapper;
        private readonly IEmaUtils _emaUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and later written as ExecutionStartTimeUtc. The audited span
        /// therefore runs from controller construction to the moment the audit entry is built.
        /// </summary>
        private readonly DateTime _execStartTime;
        public AmtCredentialsV13Controller(IAmtCredentialsRepository amtCredentialsRepository, ICallerInfoHelper callerInfoHelper, IUserManagerWrapper userManagerWrapper, IEmaUtils emaUtils,
            IEmaAuditLogger emaAuditLogger)
        {
            this.amtCredentialsRepository = amtCredentialsRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.userManagerWrapper = userManagerWrapper;
            this._emaUtils = emaUtils;
            this._emaAuditLogger = emaAuditLogger;
            this._execStartTime = DateTime.UtcNow;
        }

        #region RESTtful APIs
        /// <summary>
        /// The scope and built-in role filters run before the action body. The endpoint id may be
        /// omitted from the route, in which case it arrives as null. credentialType is not part of
        /// the route template.
        /// </summary>
        [HttpGet]
        [Route("{endpointId?}")]
        [ResponseType(typeof(AmtCredentialsDTO))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        public async Task<IHttpActionResult> GetById(string endpointId=null, string credentialType = null)
        {
            // Whatever IsValidEndpointId decides for null or malformed ids, a false result ends
            // the request here with 400.
            if (!_emaUtils.IsValidEndpointId(endpointId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }
            // A null or empty type gets the same 400 error code as an unrecognised type gets
            // further down. Only the exact, case-sensitive strings "admin" and "mebx" get past the
            // branch below.
            if (string.IsNullOrEmpty(credentialType))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.INVALID_AMT_CREDENTIAL_TYPE_400).ToString());
            }

            // Caller info is resolved before any further work so that every later log line can be
            // tagged with the caller's user id.
            var callerInfo = callerInfoHelper.GetCallerUserInfo(User.Identity);
            byte[] endpointIdByte;
            try
            {
                // Any exception from the hex conversion is reported as an invalid endpoint id
                // (400), not as a server error.
                endpointIdByte = TaldaVel.MeshAgent.MeshUtils.HexToBytes(endpointId);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occured due to invalid endpoint Id");
                return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
            }

            // Get AmtSetup record from AMTSETUP table using endpointId.
            AmtSetup<SecureString> amtSetupRecord;
            // The record is fetched before rights are checked. For a caller without rights, a
            // missing record therefore yields 404 rather than 403.
            try
            {
                amtSetupRecord = amtCredentialsRepository.GetAmtSetupRecord(endpointIdByte);
                if (amtSetupRecord == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("Amt provisioning record doesn't exist for endpointId " + endpointId + ".");
                    HttpResponseMessage notFoundResponse;
                    // CreateErrorResponse needs an HttpConfiguration in the request properties. A
                    // throwaway request carrying a default configuration is built just to produce
                    // the response, and that request is disposed once the response exists.
                    using (var request = new HttpRequestMessage())
                    {
                        request.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                        notFoundResponse = request.CreateErrorResponse(HttpStatusCode.NotFound,
                            ExtendedError.Create(ErrorCode.AMT_PROVISION_RECORD_NOT_FOUND).ToString());
                    }
                    return ResponseMessage(notFoundResponse);
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting Amt provisioning record from AmtSetup table for endpoint " + endpointId + ".");
                return InternalServerError();
            }

            // Verify whether this user has permission to read credential.
            try
            {
                // The rights lookup and the comparison share one try block. An exception from
                // either is logged and returned as 500, not 403.
                var rights = userManagerWrapper.GetRightsByUserIdNodeId(callerInfo.userId, endpointIdByte);
                // Starts from AccessRights(false) and sets only the two management flags. These
                // form the requirement passed to HasAnyAccess along with the user's rights for
                // this endpoint.
                var requiredRights = new AccessRights(false) { HasEndpointManagementAccess = true, HasHwManageabilityAccess = true };

                if (!AccessRights.HasAnyAccess(requiredRights, rights))
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Debug("User " + callerInfo.userName + " has no rights to read AMT credential for endpoint " + endpointId + ".");
                    HttpResponseMessage forbiddenResponse;
                    using (var request = new HttpRequestMessage())
                    {
                        request.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                        forbiddenResponse = request.CreateErrorResponse(HttpStatusCode.Forbidden,
                            ExtendedError.Create(ErrorCode.AMT_PROVISION_RECORD_RETRIEVE_FORBIDDEN).ToString());
                    }
                    return ResponseMessage(forbiddenResponse);
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting rights for user " + callerInfo.userId + "  and endpoint " + endpointId + ".");
                return InternalServerError();
            }

            AmtCredentialsDTO mycredentials;
            try
            {
                // The admin branch takes its credentials from the AmtSetup record loaded above.
                // The MEBx branch instead queries the repository again by endpoint bytes.
                if (credentialType == "admin")
                {
                    // The parsed credentials object is disposed when the block ends. The password
                    // is copied out as a plain string inside the block.
                    using (var adminCredentials = amtCredentialsRepository.ParseAmtCredentials(amtSetupRecord))
                    {
                        // A record that exists but yields no credentials is reported as 409
                        // Conflict, not 404.
                        if (adminCredentials == null)
                        {
                            WebApiLogger.GetNLogger(callerInfo.userId).Debug("Unable to retrieve Amt credentials data for endpointId " + endpointId + ".");
                            HttpResponseMessage conflictResponse;
                            using (var request = new HttpRequestMessage())
                            {
                                request.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                                conflictResponse = request.CreateErrorResponse(HttpStatusCode.Conflict,
                                    ExtendedError.Create(ErrorCode.UNABLE_TO_RETRIEVE_AMT_PROVISION_RECORD).ToString());
                            }
                            return ResponseMessage(conflictResponse);
                        }

                        // NetworkCredential is used here to turn the SecureString password into an
                        // ordinary string that can be serialised in the DTO.
                        mycredentials = new AmtCredentialsDTO
                        {
                            userName = adminCredentials.UserName,
                            password = new NetworkCredential(string.Empty, adminCredentials.Password).Password
                        };
                    }

                    // The audit entry is written only after the DTO is built. Because the call
                    // sits inside the try block, an audit failure turns the whole request into a
                    // 500 and the credential is not returned.
                    await AddAuditLogEntryAsync(callerInfo, endpointId, credentialType);
                }
                else if (credentialType == "mebx")
                {
                    // Here the password comes back already usable as-is and is copied into the DTO
                    // without any conversion.
                    var mebxCredentials = amtCredentialsRepository.GetMebxPassword(endpointIdByte);
                    if (mebxCredentials== null)
                    {
                        WebApiLogger.GetNLogger(callerInfo.userId).Debug("Unable to retrieve MEBx password for endpointId " + endpointId + ".");
                        HttpResponseMessage conflictResponse;
                        using (var request = new HttpRequestMessage())
                        {
                            request.Properties.Add(HttpPropertyKeys.HttpConfigurationKey, new HttpConfiguration());
                            conflictResponse = request.CreateErrorResponse(HttpStatusCode.Conflict,
                                ExtendedError.Create(ErrorCode.UNABLE_TO_RETRIEVE_MEBX_PASSWORD).ToString());
                        }
                        return ResponseMessage(conflictResponse);
                    }
                    mycredentials = new AmtCredentialsDTO
                    {
                        userName = mebxCredentials.UserName,
                        password = mebxCredentials.Password
                    };

                    await AddAuditLogEntryAsync(callerInfo, endpointId, credentialType);
                }
                else
                {
                    // This branch is reached only by a non-empty type other than "admin" or
                    // "mebx", for example "Admin".
                    WebApiLogger.GetNLogger(callerInfo.userId).Error("Error occured due to invalid credential type");
                    return BadRequest(ExtendedError.Create(ErrorCode.INVALID_AMT_CREDENTIAL_TYPE_400).ToString());
                }
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure getting AMT Credentials for user " + callerInfo.userId + " and endpoint " + endpointId + ".");
                return InternalServerError();
            }

            // Ok is wrapped in an already completed task, so this await finishes immediately.
            return await Task.FromResult(Ok(mycredentials));
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Add entry to audit log.
        /// </summary>
        /// <param name="callerInfo"></param>
        /// <param name="endpointId">Endpoint whose credential is target of operation.</param>
        /// <param name="credentialType">mebx or admin.</param>
        /// <returns></returns>
        private async Task AddAuditLogEntryAsync(CallerUserInfo callerInfo, string endpointId, string credentialType)
        {
            // The guard exits without logging anything and without raising an error. When called
            // from GetById, credentialType is always "admin" or "mebx". callerInfo has also
            // already been dereferenced by the rights check, so that case does not reach this
            // point as null.
            if (callerInfo == null ||
                string.IsNullOrWhiteSpace(endpointId) ||
                string.IsNullOrWhiteSpace(credentialType))
            {
                return;
            }

            // The request's URI, caller IP address and user agent come from the audit logger
            // rather than from callerInfo.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            // ExecutionEndTimeUtc is taken while the entry is being built, so the time spent
            // writing the entry is not counted. Because of ConfigureAwait(false), the remainder of
            // this method does not resume on the request context.
            await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.GetAmtCredential,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,
                ResourceId = endpointId,
                ResourceName = LogEventAction.GetAmtCredential.ToString(),
                ResourceType = LogResourceType.ENDPOINT,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = "Retrieved " + credentialType + " credential.",
                ExecutionStartTimeUtc = this._execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            }).ConfigureAwait(false);
        }
        #endregion
    }
}
