/*
 * Serves a certificate revocation list as a downloadable file and lets a caller add one revocation
 * entry or clear the list, with storage left to ICRLRepository. Each action first resolves the
 * caller from the request principal and answers 403 when that lookup yields null. The two write
 * actions then call the repository, write an audit entry through IEmaAuditLogger and answer 204.
 * An exception from the repository or audit step inside the try blocks is logged against the
 * caller's id and turned into a 500.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.code.Globals;
using static MeshServersCommon.UserRoleSystem.Repositories.RolesRepository;


namespace MeshWebCore.WebApi.Controllers
{
    [RouteMultiPrefix("api/v14/crl")]
    [RouteMultiPrefix("api/latest/crl")]
    public class CRLController : ApiController
    {
        private readonly ICRLRepository _crlRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Captured once in the constructor and used as ExecutionStartTimeUtc in every audit entry,
        /// so an audited duration runs from controller creation until the entry is built, not just
        /// over the repository call.
        /// </summary>
        readonly DateTime execTimeStartUtc;
        /// <summary>
        /// The injected dependencies are stored as given; none is checked for null here.
        /// </summary>
        public CRLController(ICRLRepository crlRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger)
        {
            this._crlRepository = crlRepository;
            this._callerInfoHelper = callerInfoHelper;
            this._emaAuditLogger = emaAuditLogger;
            this.execTimeStartUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets CRL File
        /// </summary>
        /// <returns>CRL File</returns>
        /// <respone code="200">Return CRL File.</respone>
        /// <respone code="403">Forbidden. User not associated with the specified tenant, or does not have the required access rights.</respone>
        /// <respone code="500">Internal Server Error.</respone>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetCrl()
        {
            // Extract caller information from the request principal
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // A null lookup ends the request with 403 before the repository is touched. The logger
            // gets no user id because none is known, and the logged exception is a new,
            // never-thrown one, so it has no stack trace of its own.
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new Exception(), "Error occured while getting the crl , the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // Declared outside the try so the bytes stay in scope for building the response after
            // the try block ends.
            byte[] crlFileBytes = null;
            try
            {
                crlFileBytes = await _crlRepository.GetCrl();

                // A null result from the repository is answered with 500 rather than 404, which
                // matches the documented codes, none of which is 404.
                if (crlFileBytes == null)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(new Exception(), "Error retrieving crl from database, crl not found");
                    return InternalServerError();
                }
            }
            catch (Exception ex)
            {
                // The message repeats ex.Message and ex.StackTrace even though the exception
                // object is also passed to the logger.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error trying to get crl - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }

            // The response is built by hand rather than with Ok so the raw bytes are sent as the
            // body without going through a formatter.
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(crlFileBytes)
            };

            // An attachment disposition with a fixed file name tells a browser to save the body as
            // emacrl.crl. The octet-stream content type keeps the body from being treated as text.
            httpResponseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            httpResponseMessage.Content.Headers.ContentDisposition.FileName = "emacrl.crl";
            httpResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            WebApiLogger.GetNLogger(callerInfo.userId).Debug("CrlBytes returned to the user " + callerInfo.userName + ".");

            return ResponseMessage(httpResponseMessage);
        }

        /// <summary>
        /// Revoke a certificate
        /// </summary>
        /// <returns>No Content</returns>
        /// <respone code="204">Certificate successfully revoked.</respone>
        /// <respone code="403">Forbidden. User not associated with the specified tenant, or does not have the required access rights.</respone>
        /// <respone code="500">Internal Server Error.</respone>
        [Route("AddCrlEntry")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> RevokeCertificate(CRLEntry crlEntry, bool restartEmaComponent = false)
        {
            // A missing body binds to null and is rejected with a 400 carrying an error code.
            // Validation errors on a non-null entry are instead returned as the raw ModelState.
            if (crlEntry == null)
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The request details for the audit entry are read before the caller check and outside
            // the try, so a failure here does not become this method's 500.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            var serialNo = crlEntry.SerialNumber;
            var reasonCode = crlEntry.ReasonCode;

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // As in GetCrl, a null caller info yields 403 and the logger is created without a user
            // id.
            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new Exception(), "Cannot add entry to the crl, the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // The audit entry is written only after this call returns without throwing. If the
                // audit write then throws, the revocation has already happened but the client
                // still receives 500.
                await _crlRepository.RevokeCertificate(callerInfo, serialNo, reasonCode, restartEmaComponent);

                var auditAction = LogEventAction.RevokeCertificate;
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = auditAction,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.CRL,
                    ResourceName = "AddCRLEntry",
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "New Entry added to CRL",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = System.DateTime.UtcNow
                });

                // Written at Debug level only after the audit entry is stored, so its presence
                // means both steps succeeded.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Added certificate with serial number " + serialNo.ToString() + " to the CRL for user " + callerInfo.userName + ".");
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                // The serial number is part of the message, so a failed revocation can be traced
                // to the entry the caller sent.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error trying to revoke certificate with serial number " + serialNo.ToString() +
                    " - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Clear all entries in the CRL
        /// </summary>
        /// <returns>No Content</returns>
        /// <respone code="204">CRL successfully reset.</respone>
        /// <respone code="403">Forbidden. User not associated with the specified tenant, or does not have the required access rights.</respone>
        /// <respone code="500">Internal Server Error.</respone>
        [Route("ResetCRL")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> ResetCRL(bool restartEmaComponent = false)
        {
            //Extract caller information from the request principal
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            // Unlike RevokeCertificate, the request details are read before the caller check as
            // well as outside the try.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            if (callerInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new Exception(), "unable to perform reset crl operation, the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // The restartEmaComponent flag comes from the query string, defaults to false and
                // is passed through unchanged; what it triggers is decided inside the repository.
                await _crlRepository.ResetCRL(callerInfo, restartEmaComponent);

                var auditAction = LogEventAction.ResetCRL;
                // ResourceName and Event carry the same text as in RevokeCertificate. Only the
                // Action value tells a reset apart from a single revocation in the audit log.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = auditAction,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.CRL,
                    ResourceName = "AddCRLEntry",
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "New Entry added to CRL",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = System.DateTime.UtcNow
                });

                // Reached only when both the reset and the audit write complete without throwing.
                WebApiLogger.GetNLogger(callerInfo.userId).Debug("Finished CRLReset for the user " + callerInfo.userName + ".");
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected error trying to reset CRL - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }
        }
    }
}
