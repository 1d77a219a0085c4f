using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.V12.Models.Wrappers;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Server certificate listing and export. Every action needs TenantManager scope and the
    /// GlobalAdministrator role.
    /// </summary>
    [RouteMultiPrefix("api/v12/serverCertificates")]
    public class ServerCertificatesV12Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IServerCertificatesRepository _serverCertificatesRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Captured when the controller is constructed. The PFX audit entry uses it as its start
        /// time, so that time includes work done before the action runs.
        /// </summary>
        private readonly DateTime _execStartTime;
        private const string Attachment = "attachment";
        private const string ApplicationOctet = "application/octet-stream";
        /// <summary>
        /// Used only to map ~/App_Data to a physical path for the PFX export.
        /// </summary>
        private readonly IHttpContextWrapper _httpContext;

        public ServerCertificatesV12Controller(ICallerInfoHelper callerInfoHelper, IServerCertificatesRepository certificatesRepository, IEmaAuditLogger emaAuditLogger, IHttpContextWrapper httpContext)
        {
            _callerInfoHelper = callerInfoHelper;
            _serverCertificatesRepository = certificatesRepository;
            _emaAuditLogger = emaAuditLogger;
            _execStartTime = DateTime.UtcNow;
            _httpContext = httpContext;
        }

        /// <summary>
        /// Returns collection of server certificates accessible by user.
        /// </summary>
        /// <response code="200">Success. Returns certificates.</response>
        /// <response code="401">Unauthorized - No/invalid authorization header OR admin not authenticated by EMA.</response>
        /// <response code="403">Forbidden - user not allowed to execute given request because lack of access rights OR multi-level authentication process is not completed.</response>
        /// <response code="500">Internal Server Error - unexpected failure including intermittent database / EF issues.</response>
        [Obsolete]
        [RouteAttribute("")]
        [HttpGet]
        [ResponseType(typeof(List<ServerCertificate>))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        public async Task<IHttpActionResult> GetServerCertificateCollection()
        {
            var callerInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            List<ServerCertificate> certificates;

            try
            {
                // No input to check. Filtering by caller is left to the repository, which receives
                // the caller info.
                certificates = await _serverCertificatesRepository.GetServerCertificates(callerInfo);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure trying to get collection of server certificates accessible by user " + callerInfo.userName + " - Message: " + e.Message + " StackTrace: " + e.StackTrace);
                return InternalServerError();
            }

            return Ok(certificates);
        }

        /// <summary>
        /// Returns a server certificate matching a specified name.
        /// </summary>
        /// <param name="certificateName">Certificate name (case insensitive).</param>
        /// <response code="200">Success. Returns certificate.</response>
        /// <response code="400">Bad request - empty parameter.</response>
        /// <response code="401">Unauthorized - No/invalid authorization header OR admin not authenticated by EMA.</response>
        /// <response code="403">Forbidden - user not allowed to execute given request because lack of access rights OR multi-level authentication process is not completed.</response>
        /// <response code="404">server certificate matching name not found or user has no access right to see the special 'MeshRoot' certificate.</response>
        /// <response code="500">Internal Server Error - unexpected failure including intermittent database / EF issues.</response>
        [Obsolete]
        [RouteAttribute("{certificateName?}")]
        [HttpGet]
        [ResponseType(typeof(ServerCertificate))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        public async Task<IHttpActionResult> GetServerCertificateByName(string certificateName = null)
        {
            // Only null or empty is rejected. A name made only of spaces passes and is trimmed to
            // empty before the lookup.
            if (string.IsNullOrEmpty(certificateName))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            ServerCertificate certificate;

            try
            {
                // The name is trimmed before the lookup. An ArgumentException from the lookup and
                // a null result both end as 404.
                certificate = await _serverCertificatesRepository.GetServerCertificate(callerInfo, certificateName.Trim());
            }
            catch (ArgumentException)
            {
                return NotFound();
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure trying to the server certificate " + certificateName.Trim() + " accessible by user " + callerInfo.userName + " - Message: " + e.Message + " StackTrace: " + e.StackTrace);
                return InternalServerError();
            }

            if (certificate == null)
            {
                return NotFound();
            }

            return Ok(certificate);
        }

        /// <summary>
        /// Returns a server certificate not including the private key (CER) matching a specified name.
        /// </summary>
        /// <param name="certificateName">Certificate name (case insensitive).</param>
        /// <response code="200">Success.</response>
        /// <response code="400">Bad request - empty parameter (all other possible errors are generated from GetServerCertificateByName).</response>
        /// <response code="401">Unauthorized - No/invalid authorization header OR admin not authenticated by EMA.</response>
        /// <response code="403">Forbidden - user not allowed to execute given request because lack of access rights OR multi-level authentication process is not completed.</response>
        /// <response code="404">server certificate matching name not found or user has no access right to see the special 'MeshRoot' certificate.</response>
        /// <response code="500">Internal Server Error - unexpected failure including intermittent database / EF issues.</response>
        [Obsolete]
        [RouteAttribute("{certificateName?}/getFile")]
        [HttpGet]
        [ResponseType(typeof(void))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        public async Task<IHttpActionResult> GetServerCertificateFileByName(string certificateName = null)
        {
            if (string.IsNullOrEmpty(certificateName))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            ServerCertificate certificate;

            try
            {
                // Same lookup and error mapping as GetServerCertificateByName, so the two
                // endpoints answer alike for unknown names.
                certificate = await _serverCertificatesRepository.GetServerCertificate(callerInfo, certificateName.Trim());
            }
            catch (ArgumentException)
            {
                return NotFound();
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure trying to the server certificate " + certificateName.Trim() + " accessible by user " + callerInfo.userName + " - Message: " + e.Message + " StackTrace: " + e.StackTrace);
                return InternalServerError();
            }

            if (certificate == null)
            {
                return NotFound();
            }

            // Converts the stored PemWithKey value to CER bytes. An empty array is the failure
            // signal here, not an exception. This call is outside the try, so an exception from it
            // is not logged by this action.
            var content = _serverCertificatesRepository.ConvertToCer(callerInfo, certificate.PemWithKey);

            if (content.Length == 0)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure trying to convert from PEM to CER for server certificate " + certificateName.Trim() + " accessible by user " + callerInfo.userName + ".");
                return InternalServerError();
            }

            var result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(content)
            };

            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(Attachment);
            // The file name comes from the stored certificate name, not from the request.
            result.Content.Headers.ContentDisposition.FileName = certificate.Name.Trim() + ".cer";
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(ApplicationOctet);

            return ResponseMessage(result);
        }

        /// <summary>
        /// Returns a server certificate including the private key (PFX) matching a specified name.
        /// </summary>
        /// <remarks>
        /// Requires the passwrod used to encrypt the file on creation, if the two don't match ALL password attempts including retries are blocked for 2 mins.
        /// </remarks>
        /// <param name="certificateName">Certificate name (case insensitive).</param>
        /// <param name="pfxPassword">PFX password.</param>
        /// <response code="200">Success.</response>
        /// <response code="400">Bad request - certificate name empty, pfx password null (all other possible errors are generated from GetServerCertificatePfxAsync).</response>
        /// <response code="401">Unauthorized - No/invalid authorization header OR admin not authenticated by EMA.</response>
        /// <response code="403">Forbidden - user not allowed to execute given request because lack of access rights OR multi-level authentication process is not completed.</response>
        /// <response code="404">server certificate matching name not found or user has no access right to see the special 'MeshRoot' certificate.</response>
        /// <response code="500">Internal Server Error - unexpected failure including intermittent database / EF issues.</response>
        [Obsolete]
        [RouteAttribute("{certificateName?}/getPFX")]
        [HttpPost]
        [ResponseType(typeof(void))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        public async Task<IHttpActionResult> PostServerCertificatePfxFileByNameAsync(PfxPassword pfxPassword, string certificateName = null)
        {
            // Checks run in this order: name, missing body, model attributes, then the refused
            // name. All of them happen before any file system work or repository call.
            if (string.IsNullOrEmpty(certificateName))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
            }

            if (pfxPassword == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
            }

            // Compared after trimming and ignoring case, so " meshrootcert " is refused too. This
            // happens before the caller or the store is consulted.
            if (string.Equals(certificateName.Trim(), "MeshRootCert", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.EXPORTING_THIS_CERTIFICATE_NOT_SUPPORTED_400).ToString());
            }

            var callerInfo = _callerInfoHelper.GetCallerUserInfo(User.Identity);
            // This path is handed to the export call and must exist first, so it is created on
            // demand.
            var appDataPath = _httpContext.GetServerMapPath("~/App_Data");

            // Another request may create the folder between the check and the create. That is
            // harmless, because CreateDirectory does nothing when the directory already exists.
            if (!Directory.Exists(appDataPath))
            {
                try
                {
                    Directory.CreateDirectory(appDataPath);
                }
                catch (Exception e)
                {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while creating App_Data to host certificate. App_Data path: " + appDataPath);
                    return InternalServerError();
                }
            }

            byte[] content;

            try
            {
                content = await _serverCertificatesRepository.GetServerCertificatePfxAsync(callerInfo, certificateName.Trim(), pfxPassword.Password, appDataPath);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the export becomes 404, the same as in the lookups
                // above.
                return NotFound();
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Unexpected failure trying to export pfx for server certificate " + certificateName.Trim() + " accessible by user " + callerInfo.userName + ".");
                return InternalServerError();
            }

            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

            // Reached only after a successful export. The audit entry records the name exactly as
            // sent, untrimmed, while the file name below is trimmed.
            var auditLogEntry = new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = LogEventAction.GetServerSettingsCertificate,
                TenantId = callerInfo.tenantId,
                Uri = httpCallerInfo.Uri,

                ResourceType = LogResourceType.SERVER_SETTINGS_CERTIFICATE,
                ResourceName = certificateName,

                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = httpCallerInfo.CallerIPAddress,
                CallerUserAgent = httpCallerInfo.CallerUserAgent,
                Event = "PFX containing certificate '" + certificateName + "' downloaded ",

                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            };

            // Not caught here: if auditing throws, the PFX is not returned.
            await _emaAuditLogger.LogAuditAsync(auditLogEntry);

            var result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(content)
            };

            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(Attachment);
            // Uses the trimmed requested name, unlike the CER download, which uses the stored
            // name.
            result.Content.Headers.ContentDisposition.FileName = certificateName.Trim() + ".pfx";
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(ApplicationOctet);

            return ResponseMessage(result);
        }
    }
}
