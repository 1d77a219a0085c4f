/*
 * Lets a global administrator in tenant-manager scope list server certificates, read one by name,
 * download it as a `.cer` file, or export it as a password-protected `.pfx`. Every action reads
 * the caller from the request principal and queries `IServerCertificatesRepository`. An
 * `ArgumentException` from a lookup becomes 404, and any other exception is logged with the
 * caller's user id and returned as 500. The file actions return raw bytes as an octet-stream
 * attachment. The PFX export first makes sure the mapped `App_Data` folder exists and passes it to
 * the repository. After a successful export it writes an audit entry whose start time is the
 * controller's construction time.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Repositories;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.WebApi.V13.Models.Wrappers;
using System.IO;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Every endpoint here requires the built-in global administrator role and the tenant manager scope, unlike
    /// the per-endpoint roles used elsewhere.
    /// </summary>
    [RouteMultiPrefix("api/v13/serverCertificates")]
    public class ServerCertificatesV13Controller : ApiController
    {
        private readonly ICallerInfoHelper _callerInfoHelper;
        private readonly IServerCertificatesRepository _serverCertificatesRepository;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor and used only as the PFX audit entry's start time, so that
        /// span covers everything since the controller was created.
        /// </summary>
        private readonly DateTime _execStartTime;

        /// <summary>
        /// Shared by the `.cer` and `.pfx` responses as the Content-Disposition type and the media
        /// type.
        /// </summary>
        private const string Attachment = "attachment";
        private const string ApplicationOctet = "application/octet-stream";

        /// <summary>
        /// Used only to map `~/App_Data` to a physical path for the PFX export.
        /// </summary>
        private readonly IHttpContextWrapper _httpContext;

        public ServerCertificatesV13Controller(ICallerInfoHelper callerInfoHelper, IServerCertificatesRepository certificatesRepository, IEmaAuditLogger emaAuditLogger, IHttpContextWrapper httpContext)
        {
            _callerInfoHelper = callerInfoHelper;
            _serverCertificatesRepository = certificatesRepository;
            _emaAuditLogger = emaAuditLogger;
            _execStartTime = DateTime.UtcNow;
            _httpContext = httpContext;
        }

        // GET api/v13/serverCertificates
        [ResponseType(typeof(System.Collections.Generic.List<ServerCertificate>))]
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetServerCertificateCollection()
        {
            IIdentity identity = RequestContext.Principal.Identity;

            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
            System.Collections.Generic.List<ServerCertificate> serverCertificates;
            try
            {
                // Whatever list the repository returns, including an empty one, is sent back with
                // 200.
                serverCertificates = await _serverCertificatesRepository.GetServerCertificates(callerInfo);
            }
            catch (Exception ex)
            {
                // The log line repeats the message and stack trace in its text, and the exception
                // object is attached as well.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure trying to get collection of server certificates accessible by user " + callerInfo.userName + " - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }

            return Ok(serverCertificates);
        }

        // GET api/v13/serverCertificates/{certificateName}
        [ResponseType(typeof(ServerCertificate))]
        [Route("{certificateName?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetServerCertificateByName(string certificateName = null)
        {
            // Only null or empty is rejected here. A whitespace-only name passes and is trimmed to
            // "" before the lookup; for example, "  " becomes "".
            if (String.IsNullOrEmpty(certificateName))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
            }

            IIdentity identity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            ServerCertificate serverCertificate;
            try
            {
                // The name is trimmed before lookup, so " web " and "web" find the same
                // certificate.
                serverCertificate = await _serverCertificatesRepository.GetServerCertificate(callerInfo, certificateName.Trim());

            }
            catch (ArgumentException)
            {
                // An `ArgumentException` from the lookup yields 404, the same as a null result
                // below.
                return NotFound();
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure trying to the server certificate " + certificateName.Trim() + " accessible by user " + callerInfo.userName + " - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }

            if (serverCertificate == null)
            {
                return NotFound();
            }

            return Ok(serverCertificate);
        }

        // GET api/v13/serverCertificates/{certificateName}/getFile
        [ResponseType(typeof(void))]
        [Route("{certificateName?}/getFile")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> GetServerCertificateFileByName(string certificateName = null)
        {
            // Validation and lookup match `GetServerCertificateByName`; only the response differs.
            if (String.IsNullOrEmpty(certificateName))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
            }

            IIdentity identity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            ServerCertificate serverCertificate;
            try
            {
                serverCertificate = await _serverCertificatesRepository.GetServerCertificate(callerInfo, certificateName.Trim());

            }
            catch (ArgumentException)
            {
                return NotFound();
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure trying to the server certificate " + certificateName.Trim() + " accessible by user " + callerInfo.userName + " - Message: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return InternalServerError();
            }

            if (serverCertificate == null)
            {
                return NotFound();
            }

            // `ConvertToCer` receives the stored `PemWithKey`. An empty array is treated as a
            // failed conversion and returns 500.
            byte[] fileBytes = this._serverCertificatesRepository.ConvertToCer(callerInfo, serverCertificate.PemWithKey);
            if (fileBytes.Length == 0)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure trying to convert from PEM to CER for server certificate " + certificateName.Trim() + " accessible by user " + callerInfo.userName + ".");
                return InternalServerError();
            }
            // The bytes are sent as a downloadable attachment. The file name comes from the stored
            // `Name`, trimmed, plus ".cer"; for example, a `Name` of "web " becomes "web.cer".
            HttpResponseMessage httpResponse = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(fileBytes) };
            httpResponse.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(Attachment);
            httpResponse.Content.Headers.ContentDisposition.FileName = serverCertificate.Name.Trim() + ".cer";
            httpResponse.Content.Headers.ContentType = new MediaTypeHeaderValue(ApplicationOctet);
            return ResponseMessage(httpResponse);
        }

        // POST api/v13/serverCertificates/{certificateName}/getPFX
        [ResponseType(typeof(void))]
        [Route("{certificateName?}/getPFX")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public async Task<IHttpActionResult> PostServerCertificatePfxFileByNameAsync(PfxPassword pfxPassword, string certificateName = null)
        {
            // The checks run in order: name, null body, then model state. All of them happen
            // before the caller is resolved.
            if (String.IsNullOrEmpty(certificateName))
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

            // Compared after trimming and ignoring case, so " meshrootcert " is refused with 400
            // before any folder work or lookup.
            if (string.Equals(certificateName.Trim(), "MeshRootCert", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.EXPORTING_THIS_CERTIFICATE_NOT_SUPPORTED_400).ToString());
            }

            IIdentity identity = RequestContext.Principal.Identity;
            CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

            // The folder is created if it is missing, then passed to the repository as the
            // location for the export.
            string temporaryFolderRootPath = _httpContext.GetServerMapPath("~/App_Data");
            if (!Directory.Exists(temporaryFolderRootPath))
            {
                try
                {
                    Directory.CreateDirectory(temporaryFolderRootPath);
                }
                catch (Exception ex)
                {
                    // If the folder cannot be created, the request ends with 500 and the
                    // repository is never called.
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while creating App_Data to host certificate. App_Data path: " + temporaryFolderRootPath);
                    return InternalServerError();
                }
            }

            byte[] fileBytes;
            try
            {
                // The trimmed name and the client's password are passed to the repository together
                // with the folder path.
                fileBytes = await _serverCertificatesRepository
                    .GetServerCertificatePfxAsync(callerInfo, certificateName.Trim(), pfxPassword.Password, temporaryFolderRootPath);
            }
            catch (ArgumentException)
            {
                // As with the other lookups, an `ArgumentException` gives 404.
                return NotFound();
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure trying to export pfx for server certificate " + certificateName.Trim() + " accessible by user " + callerInfo.userName + ".");
                return InternalServerError();
            }

            // Reached only after a successful export, so refused or failed exports are not
            // audited. An exception from auditing is not caught in this method.
            var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);
            // `ResourceName` and `Event` use the name exactly as received, untrimmed, while the
            // download file name below uses the trimmed form.
            await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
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
            });

            // Unlike the `.cer` download, the file name comes from the requested name rather than
            // the stored one; for example, " web " becomes "web.pfx".
            HttpResponseMessage httpResponse = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(fileBytes) };
            httpResponse.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(Attachment);
            httpResponse.Content.Headers.ContentDisposition.FileName = certificateName.Trim() + ".pfx";
            httpResponse.Content.Headers.ContentType = new MediaTypeHeaderValue(ApplicationOctet);
            return ResponseMessage(httpResponse);
        }

    }
}
