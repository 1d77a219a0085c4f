/*
 * Serves HTTP endpoints that list, fetch, delete, download and upload AMT certificates for the
 * caller's tenant, and hands storage, lookup and certificate parsing to the injected repository.
 * Get-by-id, delete and download all go through ValidateRequest first. It resolves the caller,
 * loads the certificate and checks tenant ownership, and it signals success by returning an Ok
 * result that wraps the certificate. The three upload endpoints write the multipart body to
 * temporary files under App_Data, validate the form fields and the single file part, and call one
 * of three repository import methods. They write an audit entry for each imported certificate and
 * delete the temporary files in a finally block. Audit entries use the start time captured when
 * the controller is built.
 */
using MeshWebCore.WebApi.Filters;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshWebCore.WebApi.Loggers;
using Net = System.Net.Http;
using System;
using System.IO;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.Common;
using static MeshServersCommon.code.Globals;
using System.Web.Http.Description;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;

// Models
using Models = MeshWebCore.WebApi.V12.Models;
using Serialize = System.Runtime.Serialization;
using System.Security.Principal;
using System.Web.Http.Results;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Certificate endpoints under one route prefix. Reads are open to four roles with either
    /// scope. Delete and all three uploads require Administrator and the TenantManager scope.
    /// </summary>
    [RouteMultiPrefix("api/v12/amtProvisioningCertificates")]
    public class AmtProvisioningCertificatesV12Controller : ApiController
    {
        /// <summary>
        /// Turns the request principal's identity into CallerUserInfo (userId, userName, tenantId).
        /// That value scopes repository calls and fills log and audit entries.
        /// </summary>
        private readonly ICallerInfoHelper callerInfoHelper;
        /// <summary>
        /// Does all persistence and conversion: listing, lookup by id, name-existence checks,
        /// delete by tenant and name, PEM-to-CER conversion and the three import variants.
        /// </summary>
        private readonly IAmtProvisioningCertificatesRepository amtCertificatesRepository;
        private readonly IEmaAuditLogger emaAuditLogger;
        /// <summary>
        /// Taken in the constructor and used as ExecutionStartTimeUtc in every audit entry this
        /// instance writes. The end time is read when the entry is built, so the logged span runs
        /// from construction to the audit write.
        /// </summary>
        private readonly DateTime execStartTime;

        /// <summary>
        /// Keys read from the multipart FormData collection; the upload endpoints require exactly
        /// one value for each.
        /// </summary>
        public const string Password_Fieldname = "password";
        public const string Name_Fieldname = "name";

        /// <summary>
        /// Upper bound in characters for both the certificate name and the password. A
        /// 256-character name passes, while 257 characters returns 400 CERTIFICATE_NAME_INVALID.
        /// </summary>
        public const int SupportedLength = 256;

        public AmtProvisioningCertificatesV12Controller(ICallerInfoHelper callerInfoHelper,
                                               IAmtProvisioningCertificatesRepository certificatesRepository, IEmaAuditLogger emaAuditLogger)
        {
            this.callerInfoHelper = callerInfoHelper;
            amtCertificatesRepository = certificatesRepository;
            this.emaAuditLogger = emaAuditLogger;
            execStartTime = System.DateTime.UtcNow;
        }

        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ResponseType(typeof(List<AmtCertificate>))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public IHttpActionResult GetCollection()
        {
            // This endpoint does no tenant check of its own; the repository receives the whole
            // caller info and decides which certificates the caller can see.
            MeshWebCore.WebApi.Helpers.CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            List<AmtCertificate> amtCertificates = null;
            try
            {
                amtCertificates = amtCertificatesRepository.GetAmtCertificates(callerInfo);
            }
            catch (Exception e)
            {
                // The exception goes only to the log; the client gets a bare 500 with no detail.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure trying to get collection of AMT certificates accessbile by user {callerInfo.userName}");
                return InternalServerError();
            }
            return Ok(amtCertificates);
        }

        [Route("{amtCertificateId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ResponseType(typeof(AmtCertificate))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public IHttpActionResult GetById(int amtCertificateId)
        {
            // ValidateRequest returns OkNegotiatedContentResult<AmtCertificate> only on success.
            // Any other result (400, 404, 403 or 500) is a finished error response and is returned
            // as it is. The caller info is discarded here because GetById doesn't need it.
            IHttpActionResult httpActionResult = ValidateRequest(amtCertificateId, out _, out AmtCertificate amtCertificate);
            if (httpActionResult is not OkNegotiatedContentResult<AmtCertificate>)
            {
                return httpActionResult;
            }

            // Returns the certificate that ValidateRequest already loaded, so no second repository
            // lookup happens.
            IHttpActionResult response = Ok(amtCertificate);
            return response;
        }

        [Route("{amtCertificateId?}")]
        [HttpDelete]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ResponseType(typeof(void))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Obsolete]
        public IHttpActionResult DeleteById(int amtCertificateId)
        {
            // The caller info returned by the validation is needed here for the tenant-keyed
            // delete and for the audit entry.
            IHttpActionResult httpActionResult = ValidateRequest(amtCertificateId, out CallerUserInfo callerUserInfo, out AmtCertificate amtCertificate);
            if (httpActionResult is not OkNegotiatedContentResult<AmtCertificate>)
            {
                return httpActionResult;
            }

            // The repository delete is keyed by tenant ID and certificate name, not by the numeric
            // ID. A caller with no tenant ID therefore can't be served and gets a 500 before any
            // delete is tried.
            if (!callerUserInfo.tenantId.HasValue)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error($"Cannot get caller's tenant ID when trying to delete AMT provisioning certificate with ID of {amtCertificateId}");
                return InternalServerError();
            }

            DeleteStatusEnum deleteStatus;
            try
            {
                // The name comes from the record ValidateRequest loaded, so the delete targets the
                // certificate that passed the ownership check. The outcome comes back as a status
                // rather than an exception.
                deleteStatus = amtCertificatesRepository.DeleteAmtCertificate(callerUserInfo.tenantId.Value, amtCertificate.Name);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error(e, $"Unexpected failure trying to delete AMT provisioning certificate with ID of {amtCertificateId}");
                return InternalServerError();
            }

            // Deleted writes an audit entry and returns 204. NotDeletedProvisioned returns 409
            // because a profile still uses the certificate, and NotDeletedChainMember returns 409
            // because it belongs to another chain. Any other status leaves the switch and ends in
            // a 500.
            switch (deleteStatus)
            {
                case DeleteStatusEnum.Deleted:
                    // The request URI, client IP and user agent are read from the current request
                    // only after a successful delete, so refused deletes leave no audit record.
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                    emaAuditLogger.LogAudit(
                        new EmaAuditLogEntry
                        {
                            Source = LogEventSource.WebApi,
                            Action = LogEventAction.DeleteAmtProvisioningCertificate,
                            TenantId = callerUserInfo.tenantId,
                            Uri = httpCallerInfo.Uri,
                            ResourceId = amtCertificateId.ToString(),
                            ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                            ResourceName = amtCertificate.Name,
                            CallerId = callerUserInfo.userId,
                            CallerName = callerUserInfo.userName,
                            CallerIpAddress = httpCallerInfo.CallerIPAddress,
                            CallerUserAgent = httpCallerInfo.CallerUserAgent,
                            Event = $"Deleted AMT Provisioning Certificate '{amtCertificate.Name}' and its chain",
                            ExecutionStartTimeUtc = execStartTime,
                            ExecutionEndTimeUtc = System.DateTime.UtcNow
                        }
                    );
                    // 204 carries no body; the client gets nothing back about the deleted
                    // certificate.
                    return StatusCode(HttpStatusCode.NoContent);
                case DeleteStatusEnum.NotDeletedProvisioned:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTCERTIFICATE_IN_USE_BY_PROFILE_409).ToString()));
                case DeleteStatusEnum.NotDeletedChainMember:
                    return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTCERTIFICATE_PART_OF_ANOTHER_CHAIN_409).ToString()));
                default:
                    break;
            }

            return InternalServerError();
        }

        [Route("{amtCertificateId?}/getFile")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ResponseType(typeof(void))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        [Obsolete]
        public IHttpActionResult GetFile(int amtCertificateId = 0)
        {
            IHttpActionResult httpActionResult = ValidateRequest(amtCertificateId, out CallerUserInfo callerUserInfo, out AmtCertificate amtCertificate);
            if (httpActionResult is not OkNegotiatedContentResult<AmtCertificate>)
            {
                return httpActionResult;
            }

            // The stored PEM text is converted to CER bytes by the repository. An empty buffer is
            // the failure signal here and becomes a logged 500.
            byte[] cerBuffer = amtCertificatesRepository.ConvertToCer(amtCertificate.Pem, true);
            if (cerBuffer.Length == 0)
            {
                WebApiLogger.GetNLogger(callerUserInfo.userId).Error("Unexpected failure trying to convert from PEM to CER.");
                return InternalServerError();
            }

            // A raw HttpResponseMessage is built so the Content-Disposition header can be set and
            // the browser treats the body as a download.
            Net.HttpResponseMessage response = new (HttpStatusCode.OK);
            response.Content = new ByteArrayContent(cerBuffer);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            // The download name is the stored name, trimmed, plus ".cer"; for example " Root CA "
            // becomes "Root CA.cer".
            response.Content.Headers.ContentDisposition.FileName = amtCertificate.Name.Trim() + ".cer";
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

            return ResponseMessage(response);
        }

        [Route("uploadPfx")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ResponseType(typeof(List<AmtCertificate>))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Obsolete]
        public async Task<IHttpActionResult> UploadPfx() {
            // Caller info is resolved first because every later log line and the tenant-scoped
            // name check use its userId and tenantId.
            CallerUserInfo callerInfo =
                callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            // A body that isn't multipart gets 415 before anything touches disk.
            if (!Net.HttpContentMultipartExtensions.IsMimeMultipartContent(Request.Content)) {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            // Temporary upload files go under the application's App_Data folder. The folder is
            // created on demand, and if that fails the request ends with a logged 500.
            string rootLocation = HttpContext.Current.Server.MapPath("~/App_Data");
            if (!Directory.Exists(rootLocation)) {
                try {
                    Directory.CreateDirectory(rootLocation);
                } catch (Exception e) {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                        "Error occurred while creating App_Data to host certificate. App_Data path: " + rootLocation);
                    return InternalServerError();
                }
            }

            // The provider saves each file part to its own temporary file in App_Data and collects
            // the plain form fields into FormData. Reading finishes before the try block, so the
            // finally cleanup covers whatever file parts were written.
            var streamProvider = new Net.MultipartFormDataStreamProvider(rootLocation);
            await Net.HttpContentMultipartExtensions.ReadAsMultipartAsync(Request.Content, streamProvider);
            try {

            // GetValues returns null when the field is absent. Requiring exactly one value rejects
            // both a missing field and a repeated one; two "name" parts, for example, give 400
            // NAME_ONLY_ONE_PER_REQUEST.
            string[] nameVal = streamProvider.FormData.GetValues(Name_Fieldname);

            if (nameVal == null || nameVal.Length != 1) {
                return BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            var amtCertificateName = nameVal[0];

            // Null, empty or whitespace-only names are rejected, and so are names longer than
            // SupportedLength.
            if (string.IsNullOrWhiteSpace(amtCertificateName) || amtCertificateName.Length > SupportedLength) {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
            }

            //check if certificate name is already used
            if (amtCertificatesRepository.ExistAmtCertificateByName(amtCertificateName, (Guid)callerInfo.tenantId)) {
                // A name already used in the caller's tenant gives 409 before the password or file
                // are examined. The explicit (Guid) cast on the tenant ID throws
                // InvalidOperationException when it is null, and that exception propagates after
                // the finally cleanup.
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_ALREADY_EXISTS_409).ToString()));
            }

            // The password follows the same exactly-one-value rule as the name.
            string[] passwordVal = streamProvider.FormData.GetValues(Password_Fieldname);

            if (passwordVal == null || passwordVal.Length != 1) {
                return BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            string password = passwordVal[0];

            // Whitespace-only passwords and passwords over SupportedLength give 400
            // CERTIFICATE_PASSWORD_INVALID.
            if (string.IsNullOrWhiteSpace(password) || password.Length > SupportedLength) {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PASSWORD_INVALID_400).ToString());
            }

            // Exactly one file part is accepted; zero or several give 400
            // FILE_ONLY_ONE_PER_REQUEST.
            if (streamProvider.FileData.Count != 1) {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            byte[] pfx = null;
            try {
                // Loads the whole temporary file into memory. A read failure is the server's
                // problem, so it returns 500 rather than 400.
                pfx = File.ReadAllBytes(streamProvider.FileData[0].LocalFileName);
            } catch (Exception e) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Error occurred while reading bytes from uploaded certificate " + amtCertificateName);
                return InternalServerError();
            }

            // A zero-length file part is a client error (FILE_INVALID).
            if (pfx.Length == 0) {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString());
            }

            // The size limit for certificate files is checked only after the full file has been
            // read, and an oversized upload gives 400 MAX_FILE_SIZE_EXCEEDED.
            if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, pfx.Length)) {
                return BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString());
            }

            List<AmtCertificate> importedAmtCertificates;
            try {
                // The import returns a list, and the loop below writes one audit entry for each
                // certificate in it.
                importedAmtCertificates = amtCertificatesRepository.ImportAmtCertificate(pfx,
                    amtCertificateName, password, callerInfo);

                foreach(AmtCertificate amtCertificate in importedAmtCertificates)
                {
                    // Request details are read again on each pass. An exception thrown by the
                    // audit logger inside this try is caught by the handlers below like an import
                    // failure.
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                    await emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.NewAmtProvisioningCertificate,
                        TenantId = callerInfo.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = amtCertificate.AmtCertificateId.ToString(),
                        ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                        ResourceName = amtCertificate.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Imported AMT Provisioning Certificate '{amtCertificate.Name}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = System.DateTime.UtcNow
                    }
                    );
                }
            }
            catch (CertificateThumbprintAlreadyExistsException e) {
                // The catch order matters: the specific exceptions must come before the general
                // one. A duplicate thumbprint gives 409, a certificate that isn't an AMT
                // provisioning certificate gives its own 400 code, and any other failure gives 400
                // CERTIFICATE_IMPORT_FAILED, not 500.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Error occurred while importing certificate " + amtCertificateName);

                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
            } 
            catch (NotAmtProvisioningCertificateException e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Error occurred while importing certificate " + amtCertificateName);

                return BadRequest(ExtendedError.Create(ErrorCode.UPLOADED_FILE_NOT_AMT_PROVISIONING_CERTIFICATE_400).ToString());
            }
            catch (Exception e) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + amtCertificateName);

                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString());
            }

            // completed, remove disk storage bits.
            try {
                // Deletes the single temporary file early; the finally block then walks every file
                // part again. File.Delete doesn't throw for a path that no longer exists, so the
                // second attempt only repeats work.
                File.Delete(streamProvider.FileData[0].LocalFileName);
            } catch (Exception e) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while trying to delete certificate file " + streamProvider.FileData[0].LocalFileName);
            }

            // On success the body is the list of imported certificates.
            return Ok(importedAmtCertificates);
            } finally {
                // Runs on every return after the body has been read, including each validation 400
                // and the import failures, so no path leaves temporary files in App_Data.
                TryDeleteFileFromStream(streamProvider, callerInfo.userId);
            }
        }

        [Route("upload")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ResponseType(typeof(List<AmtCertificate>))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Obsolete]
        public async Task<IHttpActionResult> Upload()
        {
            // Same pipeline as UploadPfx, with four differences. It calls ImportPfxCertificate,
            // does no name-existence check before importing, audits with the general-certificate
            // action, and has no separate catch for NotAmtProvisioningCertificateException.
            CallerUserInfo callerInfo =
                callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (!Net.HttpContentMultipartExtensions.IsMimeMultipartContent(Request.Content))
            {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            // Temporary files land in App_Data, which is created if missing; a creation failure
            // returns a logged 500.
            string rootLocation = HttpContext.Current.Server.MapPath("~/App_Data");
            if (!Directory.Exists(rootLocation)) {
                try {
                    Directory.CreateDirectory(rootLocation);
                } catch (Exception e) {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while creating App_Data to host certificate. App_Data path: " + rootLocation);
                    return InternalServerError();
                }
            }

            // Reading the multipart body writes the file parts to disk before any field
            // validation, so the finally block below removes them.
            var streamProvider = new Net.MultipartFormDataStreamProvider(rootLocation);
            await Net.HttpContentMultipartExtensions.ReadAsMultipartAsync(Request.Content, streamProvider);
            try {

            // Exactly one name value is required; a missing or repeated field gives 400.
            string[] nameVal = streamProvider.FormData.GetValues(Name_Fieldname);

            if (nameVal == null || nameVal.Length != 1) {
                return BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            var certificateName = nameVal[0];

            // The name must be non-blank and at most SupportedLength characters.
            if (string.IsNullOrWhiteSpace(certificateName) || certificateName.Length > SupportedLength) {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
            }

            string[] passwordVal = streamProvider.FormData.GetValues(Password_Fieldname);

            if (passwordVal == null || passwordVal.Length != 1) {
                return BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            string password = passwordVal[0];

            // The password must be non-blank and at most SupportedLength characters.
            if (string.IsNullOrWhiteSpace(password) || password.Length > SupportedLength) {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PASSWORD_INVALID_400).ToString());
            }

            // Exactly one file part is accepted.
            if (streamProvider.FileData.Count != 1) {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            }

            byte[] pfx = null;
            try {
                // A failure to read the temporary file is a logged 500.
                pfx = File.ReadAllBytes(streamProvider.FileData[0].LocalFileName);
            }
            catch (Exception e) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Error occurred while reading bytes from uploaded certificate " + certificateName);
                return InternalServerError();
            }

            if (pfx.Length == 0) {
                return BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString());
            }

            // Empty files and files over the certificate size limit are rejected only after the
            // whole file is in memory.
            if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, pfx.Length)) {
                return BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString());
            }

            List<AmtCertificate> importedAmtCertificates;
            try {
                // A duplicate name isn't checked here beforehand, so whatever the repository does
                // with one decides the outcome.
                importedAmtCertificates = amtCertificatesRepository.ImportPfxCertificate(pfx,
                    certificateName, password, callerInfo);

                foreach (AmtCertificate amtCertificate in importedAmtCertificates)
                {
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                    // Each imported certificate gets its own audit entry, recorded as a general
                    // certificate but under the AMT provisioning certificate resource type.
                    await emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.NewGeneralCertificate,
                        TenantId = callerInfo.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = amtCertificate.AmtCertificateId.ToString(),
                        ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                        ResourceName = amtCertificate.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Imported General Certificate '{amtCertificate.Name}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = System.DateTime.UtcNow
                    }
                    );
                }
            }
            catch (CertificateThumbprintAlreadyExistsException e) {
                // A duplicate thumbprint gives 409. Every other exception, including audit-logging
                // failures inside the try, falls to the general catch and gives 400
                // CERTIFICATE_IMPORT_FAILED.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Error occurred while importing certificate " + certificateName);

                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
            } catch (Exception e) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);

                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString());
            }

            // completed, remove disk storage bits.
            try {
                // The finally block repeats this cleanup for every file part, and a file that is
                // already gone doesn't make File.Delete throw.
                File.Delete(streamProvider.FileData[0].LocalFileName);
            } catch (Exception e) {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while trying to delete certificate file " + streamProvider.FileData[0].LocalFileName);
            }

            return Ok(importedAmtCertificates);
            } finally {
                // Runs on every return path after the body has been read, so early validation
                // failures don't leave temporary files behind.
                TryDeleteFileFromStream(streamProvider, callerInfo.userId);
            }
        }

        [Route("uploadCert")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ResponseType(typeof(List<AmtCertificate>))]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Obsolete]
        public async Task<IHttpActionResult> UploadCert() {
            // This variant reads no password field. Name and file validation are delegated to the
            // two helpers, which report failure by an empty return plus an out result.
            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (!Net.HttpContentMultipartExtensions.IsMimeMultipartContent(Request.Content)) {
                return StatusCode(HttpStatusCode.UnsupportedMediaType);
            }

            string rootLocation = HttpContext.Current.Server.MapPath("~/App_Data");
            if (!Directory.Exists(rootLocation)) {
                try {
                    Directory.CreateDirectory(rootLocation);
                } catch (Exception e) {
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while creating App_Data to host certificate. App_Data path: " + rootLocation);
                    return InternalServerError();
                }
            }

            var streamProvider = new Net.MultipartFormDataStreamProvider(rootLocation);
            await Net.HttpContentMultipartExtensions.ReadAsMultipartAsync(Request.Content, streamProvider);
            try {

            IHttpActionResult httpActionResult;

            // An empty string means the name check failed, and httpActionResult already holds the
            // matching 400.
            string certificateName = GetCertNameFromStream(streamProvider, out httpActionResult);
            if (string.IsNullOrWhiteSpace(certificateName))
            {
                return httpActionResult;
            }

            // The name is passed only for the log message. An empty array means failure, with the
            // 400 or 500 response left in httpActionResult.
            byte[] pfx = GetBufferFromStream(streamProvider, callerInfo.userId, certificateName, out httpActionResult);

            if (pfx.Length == 0)
            {
                return httpActionResult;
            }

            AmtCertificate importedAmtCertificate;
            try
            {
                // Returns a single certificate rather than a list. A null result skips the audit
                // entry but still reaches the Ok return below.
                importedAmtCertificate = amtCertificatesRepository.ImportCerCertificate(pfx,
                    certificateName, callerInfo);

                if (importedAmtCertificate != null)
                {
                    HttpCallerInfo httpCallerInfo = emaAuditLogger.GetHttpCallerInfo(this.Request);
                    await emaAuditLogger.LogAuditAsync(
                    new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.NewGeneralCertificate,
                        TenantId = callerInfo.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = importedAmtCertificate.AmtCertificateId.ToString(),
                        ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                        ResourceName = importedAmtCertificate.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = $"Imported General Certificate '{importedAmtCertificate.Name}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = System.DateTime.UtcNow
                    }
                    );
                }
            }
            catch (CertificateThumbprintAlreadyExistsException e)
            {
                // A duplicate thumbprint gives 409; any other exception, including an
                // audit-logging failure, gives 400 CERTIFICATE_IMPORT_FAILED.
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e,
                    "Error occurred while importing certificate " + certificateName);

                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict,
                    ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);

                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString());
            }

            // Cleanup runs here and again in the finally block; the second pass finds the files
            // gone, and File.Delete doesn't throw for a missing path.
            TryDeleteFileFromStream(streamProvider, callerInfo.userId);

            return Ok(importedAmtCertificate);
            } finally {
                TryDeleteFileFromStream(streamProvider, callerInfo.userId);
            }
        }

        /// <summary>
        /// Applies the same exactly-one-value and length rules as the inline checks in the other
        /// uploads. It returns string.Empty on failure and sets the 400 response in
        /// httpActionResult.
        /// </summary>
        private string GetCertNameFromStream(MultipartFormDataStreamProvider streamProvider, out IHttpActionResult httpActionResult)
        {
            string[] nameVal = streamProvider.FormData.GetValues(Name_Fieldname);

            if (nameVal == null || nameVal.Length != 1)
            {
                httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString());
                return string.Empty;
            }

            string certificateName = nameVal[0];

            if (string.IsNullOrWhiteSpace(certificateName) || certificateName.Length > SupportedLength)
            {
                httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
                return string.Empty;
            }

            // On success the out result is null, so callers must test the returned name, not the
            // out value.
            httpActionResult = null;
            return certificateName;
        }

        /// <summary>
        /// Returns the bytes of the single uploaded file part. Every failure returns an empty array
        /// and puts the response in httpActionResult: 400 for a wrong part count, an empty file or
        /// an oversized file, and 500 for a read error.
        /// </summary>
        private byte[] GetBufferFromStream(MultipartFormDataStreamProvider streamProvider, Guid userId, string certificateName, out IHttpActionResult httpActionResult)
        {
            if (streamProvider.FileData.Count != 1)
            {
                httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
                return Array.Empty<byte>();
            }

            byte[] pfx;
            try
            {
                // The file part is read whole from the temporary path the stream provider chose.
                pfx = File.ReadAllBytes(streamProvider.FileData[0].LocalFileName);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userId).Error(e,
                    "Error occurred while reading bytes from uploaded certificate " + certificateName);
                httpActionResult = InternalServerError();
                return Array.Empty<byte>();
            }

            // An empty file and every other failure share the empty-array return, so callers tell
            // the cases apart only through httpActionResult.
            if (pfx.Length == 0)
            {
                httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString());
                return Array.Empty<byte>();
            }

            // The size limit is the one configured for the certificate upload type.
            if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, pfx.Length))
            {
                httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString());
                return Array.Empty<byte>();
            }

            // On success the out result is null and the caller goes on with the returned bytes.
            httpActionResult = null;
            return pfx;
        }

        /// <summary>
        /// Deletes the temp files of every file part and only logs any failure.
        /// </summary>
        private void TryDeleteFileFromStream(MultipartFormDataStreamProvider streamProvider, Guid userId)
        {
            // completed, remove disk storage bits.
            foreach (MultipartFileData fileData in streamProvider.FileData)
            {
                try
                {
                    // File.Delete doesn't throw when the file is already gone, so calling this
                    // after an earlier explicit delete raises no error for that file.
                    File.Delete(fileData.LocalFileName);
                }
                catch (Exception e)
                {
                    // Failures are only logged, so a cleanup problem never replaces the response
                    // the endpoint already chose.
                    WebApiLogger.GetNLogger(userId).Error(e, "Error occurred while trying to delete certificate file " + fileData.LocalFileName);
                }
            }
        }

        /// <summary>
        /// Shared guard for the single-certificate endpoints. It checks the id, resolves the
        /// caller, loads the certificate and compares tenants, and returns Ok(certificate) only
        /// when every check passes.
        /// </summary>
        private IHttpActionResult ValidateRequest(int amtCertificateId, out CallerUserInfo callerInfo, out AmtCertificate amtCertificate)
        {
            // Out parameters must be assigned on every path, so both get default instances first.
            // With any error result they are these placeholders and must not be used.
            callerInfo = new CallerUserInfo();
            amtCertificate = new AmtCertificate();
            // Ids of zero or less give 400 before the caller is resolved. For example, GetFile's
            // default id of 0, used when the route omits the id, gives CERTIFICATE_ID_INVALID.
            if (amtCertificateId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_ID_INVALID_400).ToString());
            }

            callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            try
            {
                // The lookup receives the caller info, and any repository exception becomes a
                // logged 500.
                amtCertificate = amtCertificatesRepository.GetAmtCertificate(callerInfo, amtCertificateId);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure trying to get AMT provisioning certificate with ID of {amtCertificateId}");
                return InternalServerError();
            }

            // A missing certificate gives 404.
            if (amtCertificate == null)
            {
                return NotFound();
            }

            // A certificate owned by another tenant gives 403. So an id that exists elsewhere
            // answers differently from one that doesn't exist, which answers 404.
            if (amtCertificate.TenantId != callerInfo.tenantId)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // This Ok result serves both as GetById's response and as the success marker the other
            // endpoints test for.
            return Ok(amtCertificate);
        }
    }
}
