using MeshServersCommon.code;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// CRL Controller - For managing (getting and modifying) the CRL.
    /// 
    /// REMARKS:
    /// When the CRL is updated the EMA RestAPI is also restarted to reload the CRL. In case the restart is run the HTTP can temporarily be unavailable.
    /// 
    /// HISTORY:
    /// INITIAL - Initial CRL restfull service available. (API VER_4)
    /// 
    /// VER_8: v8.0.2309.0 / V3
    ///     Apr 8, 2024 - Removed access for the "Auditor" role.
    /// </summary>
    [RouteMultiPrefix("api/v13/crl")]
    public class CRLV13Controller : ApiController
    {
        readonly ICRLRepository _crlRepository;
        readonly ICallerInfoHelper _callerInfoHelper;
        private IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set in the constructor. Web API creates one controller per request, so this holds the
        /// request's start time and bounds the audit entry's execution window.
        /// </summary>
        private readonly DateTime execTimeStartUtc;
        #region constructor
        public CRLV13Controller(ICRLRepository crlRepository, ICallerInfoHelper callerInfoHelper, IEmaAuditLogger emaAuditLogger)
        {
            _crlRepository = crlRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            execTimeStartUtc = DateTime.UtcNow;
        }
        #endregion

        #region GetCRL
        /// <summary>
        /// Get the CRL
        /// 
        /// HTTP STATUSCODES
        /// ---------------
        /// - Success: 200
        /// - Failure: 400, 401, 403, 404, 500
        /// 
        /// REMARKS:
        /// When updating the CRL using other methods the EMA RestAPI is restarted, this also takes place when adding entries using this RestAPI. In case the restart is run the HTTP can temporarily be unavailable.
        /// 
        /// REQUIRED ROLES
        /// -------------------------------
        /// One of the following roles is required:
        ///      "Administrator"
        ///      
        /// REQUIRED CLAIMS
        /// -------------------------------
        ///     This method requires all of the following claims: 
        ///          "read:EMA";
        /// 
        /// </summary>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetCrl()
        {
            // A caller whose info can't be resolved gets 403 before the repository is touched. The
            // new Exception only gives NLog an error object to attach.
            CallerUserInfo userInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            if (userInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new Exception(), "Error occured while getting the crl , the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }
            byte[] crlBytes;
            try
            {
                crlBytes = await _crlRepository.GetCrl();
                // A missing CRL is treated as a server-side fault and answered with 500 rather
                // than 404.
                if (crlBytes == null)
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new Exception(), "Error retrieving crl from database, crl not found");
                    return InternalServerError();
                }
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected error trying to get crl - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(crlBytes)
            };
            // Sent as a download named emacrl.crl with a generic binary type, so clients save the
            // raw bytes instead of trying to render them.
            httpResponseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            httpResponseMessage.Content.Headers.ContentDisposition.FileName = "emacrl.crl";
            httpResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            WebApiLogger.GetNLogger(userInfo.userId).Debug("CrlBytes returned to the user " + userInfo.userName + ".");
            return ResponseMessage(httpResponseMessage);
        }
        #endregion

        #region AddCrlEntry
        /// <summary>
        /// Add an entry to the CRL.
        /// 
        /// HTTP STATUSCODES
        /// ---------------
        /// - Success: 204
        /// - Failure: 400, 401, 403, 404, 500
        /// 
        /// REMARKS:
        /// When updating the CRL using this method the EMA RestAPI is also restarted. In case the restart is run the HTTP can temporarily be unavailable.
        /// 
        /// REQUIRED ROLES
        /// -------------------------------
        /// One of the following roles is required:
        ///      "Administrator"
        ///      
        /// REQUIRED CLAIMS
        /// -------------------------------
        ///     This method requires all of the following claims: 
        ///          "read:EMA";
        /// 
        /// VER_NOTES
        /// -------------------------------
        /// VER_8: v8.0.2309, API v3.
        /// - Added @restartEmaComponent
        /// </summary>
        [Route("AddCrlEntry")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> RevokeCertificate(CRLEntry crlEntry, bool restartEmaComponent = false)
        {
            // Body and model checks run before the caller lookup, so a malformed request gets 400
            // even from a caller who would otherwise get 403. A null body gets its own error code
            // instead of going through ModelState.
            if (crlEntry == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            
            // Caller details are read from the request up front so the audit entry can be built
            // once the change is done.
            var emaAuditCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            var certificateSerialNumber = crlEntry.SerialNumber;
            var crlReasonCode = crlEntry.ReasonCode;
            CallerUserInfo userInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            if (userInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new Exception(), "Cannot add entry to the crl, the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }
            try
            {
                // A restart is passed on only when restartEmaComponent is true; it defaults to
                // false when the query omits it.
                await _crlRepository.RevokeCertificate(userInfo, certificateSerialNumber, crlReasonCode, restartEmaComponent);
                // The audit entry is built only after the repository call returns, so a failed
                // revoke goes straight to the catch and leaves no audit record.
                var auditLog = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.RevokeCertificate,
                    Uri = emaAuditCallerInfo.Uri,
                    ResourceType = LogResourceType.CRL,
                    ResourceName = "AddCRLEntry",
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = emaAuditCallerInfo.CallerIPAddress,
                    CallerUserAgent = emaAuditCallerInfo.CallerUserAgent,
                    Event = "New Entry added to CRL",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                };
                // A failure while writing the audit record also lands in the catch and yields 500,
                // even though the revoke above has already completed.
                await _emaAuditLogger.LogAuditAsync(auditLog);
                WebApiLogger.GetNLogger(userInfo.userId).Debug($"Added certificate with serial number {certificateSerialNumber} to the CRL for user {userInfo.userName}.");
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Unexpected error trying to revoke certificate with serial number {certificateSerialNumber} - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }
        }
        #endregion

        #region ResetCRL
        /// <summary>
        /// Reset the CRL file.
        /// 
        /// HTTP STATUSCODES
        /// ---------------
        /// - Success: 204
        /// - Failure: 400, 401, 403, 404, 500
        /// 
        /// REMARKS:
        /// When updating the CRL using this method the EMA RestAPI is also restarted. In case the restart is run the HTTP can temporarily be unavailable.
        /// 
        /// REQUIRED ROLES
        /// -------------------------------
        /// One of the following roles is required:
        ///      "Administrator"
        ///      
        /// REQUIRED CLAIMS
        /// -------------------------------
        ///     This method requires all of the following claims: 
        ///          "read:EMA";
        /// 
        /// VER_NOTES
        /// -------------------------------
        /// VER_8: v8.0.2309, API v3.
        /// - Added @restartEmaComponent
        /// 
        /// 2021-05-10 VER_07_00, Api V3 - New method added
        /// </summary>
        /// 
        [Route("ResetCRL")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(void))]
        public async Task<IHttpActionResult> ResetCRL(bool restartEmaComponent = false)
        {
            // There is no body to validate here, so the caller lookup is the only check inside the
            // method before the reset.
            CallerUserInfo userInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            if (userInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new Exception(), "unable to perform reset crl operation, the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }
            try
            {
                // As in RevokeCertificate, a restart is passed on only when restartEmaComponent is
                // true, and the audit entry follows only a reset that returned without throwing.
                await _crlRepository.ResetCRL(userInfo, restartEmaComponent);
                var auditLog = new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.ResetCRL,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.CRL,
                    ResourceName = "AddCRLEntry",
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "New Entry added to CRL",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                };
                // As with the revoke, an exception from the audit write returns 500 after the
                // reset has already been applied.
                await _emaAuditLogger.LogAuditAsync(auditLog);
                WebApiLogger.GetNLogger(userInfo.userId).Debug($"Finished CRLReset for the user {userInfo.userName}.");
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"Unexpected error trying to reset CRL - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }
        }
        #endregion
    }
}
