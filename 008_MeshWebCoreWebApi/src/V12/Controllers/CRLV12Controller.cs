/*
 * Serves a certificate revocation list over HTTP: one GET route downloads the list's bytes as a
 * file, and two POST routes add a revocation entry or reset the list. Each action first resolves
 * the calling user through the caller-info helper and returns 403 when no user comes back. It then
 * hands the work to the CRL repository. The two POST actions write an audit entry only after the
 * repository call finishes without throwing, and any exception from the repository or the audit
 * logger is logged and becomes a 500.
 */
using MeshServersCommon;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.code.Logging;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// All action routes are relative to this prefix: a GET on the prefix itself returns the list,
    /// and a POST to the prefix plus "/ResetCRL" resets it.
    /// </summary>
    [RouteMultiPrefix("api/v12/crl")]
    public class CRLV12Controller : ApiController
    {
        private readonly ICRLRepository _crlRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        private IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once when the controller is built, so audit entries measure execution from
        /// construction time, not from the start of the action method.
        /// </summary>
        private readonly System.DateTime execTimeStartUtc;

        /// <summary>
        /// Stores the repository, caller helper and audit logger it is given, and stamps the start
        /// time that the audit entries use.
        /// </summary>
        public CRLV12Controller(ICRLRepository crlRepository, ICallerInfoHelper  callerInfoHelper, IEmaAuditLogger emaAuditLogger)
        {
            _crlRepository = crlRepository;
            _callerInfoHelper = callerInfoHelper;
            _emaAuditLogger = emaAuditLogger;
            execTimeStartUtc = System.DateTime.UtcNow;
        }
        [System.Obsolete]
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetCrl()
        {
            // A null user means the identity did not resolve to a usable account, so the action
            // stops before it touches the repository.
            var userInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            if (userInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new System.Exception(), "Error occured while getting the crl , the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            byte[] crlBytes;
            try
            {
                crlBytes = await _crlRepository.GetCrl();
                // A null result is treated as a server failure rather than a 404, so clients get a
                // 500 both for a missing list and for an exception.
                if (crlBytes == null)
                {
                    WebApiLogger.GetNLogger(userInfo.userId).Error(new System.Exception(),
                        "Error retrieving crl from database, crl not found");
                    return InternalServerError();
                }
            }
            catch (System.Exception ex)
            {
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex,
                    "Unexpected error trying to get crl - Message: " + ex.Message +
                    " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }

            
            
            // The bytes are sent unchanged, and the headers below make clients save them as a file
            // named emacrl.crl with a generic binary type instead of displaying them.
            var httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(crlBytes)
            };

            httpResponseMessage.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            httpResponseMessage.Content.Headers.ContentDisposition.FileName = "emacrl.crl";
            httpResponseMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            WebApiLogger.GetNLogger(userInfo.userId).Debug("CrlBytes returned to the user " + userInfo.userName +
                                      ".");


            // ResponseMessage passes the hand-built message through as it is, so content
            // negotiation does not replace the headers set above.
            return ResponseMessage(httpResponseMessage);
           
        }
        
        [System.Obsolete]
        [Route("AddCrlEntry")]
        [HttpPost, ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> RevokeCertificate(CRLEntry crlEntry, bool restartEmaComponent = false)
        {

            // Checked before ModelState because a missing or unparsable body yields a null model,
            // and the specific error code tells the client that the body itself was absent.
            if (crlEntry == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The caller's URI, IP address and user agent are captured before the repository call
            // so they are ready for the audit entry afterwards.
            HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            string serialNumber = crlEntry.SerialNumber;
            int reasonCode = crlEntry.ReasonCode;

            var userInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            if (userInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new System.Exception(), "Cannot add entry to the crl, the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // restartEmaComponent binds from the query string as a simple type and defaults to
                // false when the client leaves it out.
                await _crlRepository.RevokeCertificate(userInfo, serialNumber, reasonCode, restartEmaComponent);
                
                // AUDIT-LOG==========================
                LogEventAction actionType = LogEventAction.RevokeCertificate;
                // Awaited inside the try, so an audit-logging failure after a successful
                // revocation still returns 500 to the client.
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = actionType,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.CRL,
                    ResourceName = "AddCRLEntry",
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "New Entry added to CRL",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = System.DateTime.UtcNow
                });
                //=========================================
                
                WebApiLogger.GetNLogger(userInfo.userId).Debug("Added certificate with serial number " + serialNumber.ToString() + " to the CRL for user " + userInfo.userName +".");

                // A 204 with no body signals success, which matches the ResponseType(void)
                // declared for API descriptions.
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (System.Exception ex)
            {
                // The exception message and stack trace go only to the log, and the client
                // receives a bare 500 without details.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected error trying to revoke certificate with serial number " + serialNumber.ToString() + " - Message: " + ex.Message + " StackTrace: "+ ex.StackTrace);
                return InternalServerError();
            }

        }
        
        [System.Obsolete]
        [Route("ResetCRL")]
        [HttpPost, ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(MeshServersCommon.UserRoleSystem.Repositories.RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> ResetCRL(bool restartEmaComponent = false)
        {

            // Unlike the other actions, this one reads the caller info before the user check, but
            // it only uses that info after the repository call succeeds.
            var userInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            if (userInfo == null)
            {
                WebApiLogger.GetNLogger().Error(new System.Exception(), "unable to perform reset crl operation, the user is either locked or deleted");
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // The controller does not inspect what the reset did and reports 204 whenever no
                // exception is raised.
                await _crlRepository.ResetCRL(userInfo, restartEmaComponent);
                
                // AUDIT-LOG==========================
                LogEventAction actionType = LogEventAction.ResetCRL;
                await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = actionType,
                    Uri = httpCallerInfo.Uri,
                    ResourceType = LogResourceType.CRL,
                    ResourceName = "AddCRLEntry",
                    CallerId = userInfo.userId,
                    CallerName = userInfo.userName,
                    CallerIpAddress = httpCallerInfo.CallerIPAddress,
                    CallerUserAgent = httpCallerInfo.CallerUserAgent,
                    Event = "New Entry added to CRL",
                    ExecutionStartTimeUtc = execTimeStartUtc,
                    ExecutionEndTimeUtc = System.DateTime.UtcNow
                });
                //=========================================
                
                WebApiLogger.GetNLogger(userInfo.userId).Debug("Finished CRLReset for the user " + userInfo.userName + ".");

                return StatusCode(HttpStatusCode.NoContent);

            }
            catch (System.Exception ex)
            {
                // Any failure in the reset or in the audit write ends here with a logged error and
                // a bare 500.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "Unexpected error trying to reset CRL - Message: " + ex.Message  + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }
        }
    }
}
