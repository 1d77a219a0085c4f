using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshWebCore.Common;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Http.Results;
using System.Web;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Certificate endpoints for the v13 API. Reads are open to several roles, while delete and the
    /// three upload routes need TenantAdministrator with the TenantManager scope.
    /// </summary>
    [RouteMultiPrefix("api/v13/amtProvisioningCertificates")]
    public class AmtProvisioningCertificatesV13Controller : ApiController
    {
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IAmtProvisioningCertificatesRepository amtCertificatesRepository;
        private readonly IEmaAuditLogger emaAuditLogger;
        // This is captured once in the constructor and used as ExecutionStartTimeUtc in every
        // audit entry. It relies on the IoC container building a new controller for each request,
        // as the constructor comment says.
        private readonly DateTime execStartTime;

        /// <summary>
        /// The name of the parameter to verify the password in request
        /// </summary>
        public const string Password_Fieldname = "password";

        /// <summary>
        /// The name of the parameter to verify the name in request
        /// </summary>
        public const string Name_Fieldname = "name";

        /// <summary>
        /// The name and password length is 256
        /// </summary>
        public const int SupportedLength = 256;

        /// <summary>
        /// Constructor to create the controller object.
        /// The IoC container calls this every time it needs to create an instance of a this controller.
        /// Whatever parameters you define in this constructor, make sure that they are resolvable
        /// by the registered IoC container.
        /// </summary>
        /// <param name="callerInfoHelper">Object that helps with providing information about the current caller</param>
        /// <param name="certificatesRepository">Repository to help with retrieving and managing AMT certificates</param>
        /// <param name="emaAuditLogger">Object to help log actions performed by a caller</param>
        public AmtProvisioningCertificatesV13Controller(ICallerInfoHelper callerInfoHelper, IAmtProvisioningCertificatesRepository certificatesRepository, IEmaAuditLogger emaAuditLogger)
        {
            this.callerInfoHelper = callerInfoHelper;
            this.amtCertificatesRepository = certificatesRepository;
            this.emaAuditLogger = emaAuditLogger;
            // Taken as close to request start as the controller can get. Every audit entry from
            // this instance reuses it.
            this.execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets all of the collection of AMT certificates
        /// </summary>
        /// <returns>collections of AMT certificates</returns>
        [Route("")]
        [HttpGet]
        [ResponseType(typeof(List<AmtCertificate>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult GetCollection()
        {
            // Get the calling user's info
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            // Get all AMT certificates
            List<AmtCertificate> amtCertificates = null;
            try
            {
                // The repository decides which certificates this caller may see. The controller
                // applies no further filtering.
                amtCertificates = this.amtCertificatesRepository.GetAmtCertificates(callerInfo);
            }
            catch (Exception ex)
            {
                // Something bad happened
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure trying to get collection of AMT certificates accessbile by user " + callerInfo.userName);
                // Any repository failure is logged against the caller and reported as 500. No
                // partial list is ever returned.
                return this.InternalServerError();
            }

            // All good, return the collection of AMT certificates
            return Ok(amtCertificates);
        }

        /// <summary>
        /// Retrieve an AMT certificate in this tenant by its ID.
        /// </summary>
        /// <param name="amtCertificateId">the ID of the AMT certificate</param>
        /// <returns>The AmtCertificate object of the AMT certificate; null otherwise</returns>
        [Route("{amtCertificateId?}")]
        [HttpGet]
        [ResponseType(typeof(AmtCertificate))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult GetById(int amtCertificateId)
        {
            // Validate the AMT certificate retrieval request
            CallerUserInfo callerInfo;
            AmtCertificate amtCertificate;
            IHttpActionResult result = this.ValidateRequest(amtCertificateId, out callerInfo, out amtCertificate);
            // ValidateRequest signals success only by returning
            // OkNegotiatedContentResult<AmtCertificate>. Any other result is already a finished
            // error response (400, 403, 404 or 500) and goes back unchanged. If the success type
            // in ValidateRequest ever changes, this test must change with it, or valid requests
            // will be returned as if they had failed.
            if (result is not OkNegotiatedContentResult<AmtCertificate>)
            {
                return result;
            }

            // All good, return the AmtCertificate object
            return Ok(amtCertificate);
        }

        /// <summary>
        /// Deletes the AMT certificate by its ID.
        /// </summary>
        /// <param name="amtCertificateId">the ID of AMT certificate</param>
        /// <returns>HTTP status code: 204 (NoContent) if successful; otherwise, other status code on error or 400 (BadRequest) on a bad request</returns>
        [Route("{amtCertificateId?}")]
        [HttpDelete]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public IHttpActionResult DeleteById(int amtCertificateId)
        {
            // Validate the AMT certificate deletion request
            CallerUserInfo callerInfo;
            AmtCertificate amtCertificate;
            IHttpActionResult result = this.ValidateRequest(amtCertificateId, out callerInfo, out amtCertificate);
            // Same success test as in GetById. callerInfo and amtCertificate are only meaningful
            // once this test passes, because on the early paths they are empty placeholder
            // objects.
            if (result is not OkNegotiatedContentResult<AmtCertificate>)
            {
                return result;
            }

            // Make sure caller's tenant id is valid
            if (!callerInfo.tenantId.HasValue)
            {
                // Logged with the certificate ID so the failed delete can be traced.
                WebApiLogger.GetNLogger(callerInfo.userId)
                    .Error(string.Format("Cannot get caller's tenant ID when trying to delete AMT provisioning certificate with ID of {0}", amtCertificateId));
                return this.InternalServerError();
            }

            DeleteStatusEnum deleteStatus;
            try
            {
                // Deletion is keyed by the certificate name within the caller's tenant, not by the
                // ID. The audit event below describes it as removing the certificate together with
                // its chain.
                deleteStatus = this.amtCertificatesRepository.DeleteAmtCertificate(callerInfo.tenantId.Value, amtCertificate.Name);
            }
            catch (Exception ex)
            {
                // Something bad happened
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, string.Format("Unexpected failure trying to delete AMT provisioning certificate with ID of {0}", amtCertificateId));
                return this.InternalServerError();
            }

            // Only DeleteStatusEnum.Deleted writes an audit entry and returns 204. The two conflict
            // outcomes return 409 with distinct error codes so a client can tell them apart. Any
            // status not handled here becomes a 500.
            switch (deleteStatus)
            {
                case DeleteStatusEnum.Deleted:
                    // Log the action
                    HttpCallerInfo callerHttpInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);
                    this.emaAuditLogger.LogAudit(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.DeleteAmtProvisioningCertificate,
                        TenantId = callerInfo.tenantId,
                        Uri = callerHttpInfo.Uri,
                        ResourceId = amtCertificateId.ToString(),
                        ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                        ResourceName = amtCertificate.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerHttpInfo.CallerIPAddress,
                        CallerUserAgent = callerHttpInfo.CallerUserAgent,
                        Event = "Deleted AMT Provisioning Certificate '" + amtCertificate.Name + "' and its chain",
                        ExecutionStartTimeUtc = this.execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                    // All good
                    return this.StatusCode(HttpStatusCode.NoContent);
                // The certificate is still referenced as part of some other chain, so nothing is
                // deleted.
                case DeleteStatusEnum.NotDeletedChainMember:
                    return this.ResponseMessage(this.Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTCERTIFICATE_PART_OF_ANOTHER_CHAIN_409).ToString()));
                // Profiles still use this certificate, so nothing is deleted.
                case DeleteStatusEnum.NotDeletedProvisioned:
                    return this.ResponseMessage(this.Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTCERTIFICATE_IN_USE_BY_PROFILE_409).ToString()));
                // Reached only by a status value not handled above.
                default:
                    // Should never reach here
                    return this.InternalServerError();
            }
        }

        /// <summary>
        /// Gets the content of the specified certificate, which is base64 encoded.
        /// </summary>
        /// <param name="amtCertificateId">the ID of the certificate</param>
        /// <returns>HTTP status code: 200 if successful; otherwise, other status code on error</returns>
        [Route("{amtCertificateId?}/getFile")]
        [HttpGet]
        [ResponseType(typeof(void))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager, CC_ScopeEnum.EndpointManager)]
        public IHttpActionResult GetFile(int amtCertificateId = 0)
        {
            // Validate the AMT certificate exporting request
            CallerUserInfo callerInfo;
            AmtCertificate amtCertificate;
            IHttpActionResult result = this.ValidateRequest(amtCertificateId, out callerInfo, out amtCertificate);
            // Same success test as in GetById. Until it passes, amtCertificate.Pem and
            // amtCertificate.Name must not be read.
            if (result is not OkNegotiatedContentResult<AmtCertificate>)
            {
                return result;
            }

            // An empty array is how the conversion reports failure. Any non-empty result is sent
            // as the file body.
            byte[] data = this.amtCertificatesRepository.ConvertToCer(amtCertificate.Pem, true);
            // A failed conversion is treated as a server error, because the stored PEM has already
            // passed ValidateRequest.
            if (data.Length == 0)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure trying to convert from PEM to CER.");
                return this.InternalServerError();
            }

            // Return the file with HTTP status code 200
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // The converted bytes are sent as they are, with no extra encoding.
            response.Content = new ByteArrayContent(data);
            response.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            // The download name is the trimmed certificate name plus .cer. For example, " root ca
            // " becomes "root ca.cer".
            response.Content.Headers.ContentDisposition.FileName = amtCertificate.Name.Trim() + ".cer";
            // A generic binary type with an attachment disposition makes clients save the bytes
            // rather than display them.
            response.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            return ResponseMessage(response);
        }

        /// <summary>
        /// Import a PFX certificate and its child certificates, if any.
        /// If the PFX file is not a certificate, e.g. private/public key pair, it will be ignored.
        /// If one or more uploaded certificates already exist, they will be ignored.
        /// </summary>
        /// <returns>One or more AMT certificates in this tenant; null otherwise</returns>
        [Route("uploadPfx")]
        [HttpPost]
        [ResponseType(typeof(List<AmtCertificate>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async System.Threading.Tasks.Task<IHttpActionResult> UploadPfx()
        {
            // Get the calling user's info
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            //
            // Validate the request
            //
            if (!this.Request.Content.IsMimeMultipartContent())
            {
                // Only multipart/form-data is accepted, since the name, password and file all
                // arrive as form parts.
                return this.StatusCode(HttpStatusCode.UnsupportedMediaType); // HTTP 415
            }

            // Get the path where the files will be temporarily uploaded to
            string root = HttpContext.Current.Server.MapPath("~/App_Data");

            // Create the directory just in case it does not exist
            if (!System.IO.Directory.Exists(root))
            {
                try
                {
                    // The directory is created on first use. A failure here, typically from file
                    // system permissions, is a 500 because the upload cannot be stored.
                    System.IO.Directory.CreateDirectory(root);
                }
                catch (Exception ex)
                {
                    // Something bad happened, probably file system permission required to create directory
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while creating App_Data to host certificate. App_Data path: " + root);
                    return InternalServerError();
                }
            }

            // The provider writes each file part to its own file under root and collects the plain
            // form fields in FormData. Name, password and file checks below all read from what it
            // gathered.
            MultipartFormDataStreamProvider provider = new MultipartFormDataStreamProvider(root);

            // Every check that follows runs on the fully read request, so the uploaded file is
            // already on disk under App_Data by this point.
            await Request.Content.ReadAsMultipartAsync(provider);
            try
            {

            //
            // Name is required to be specified and must be 1 only
            //
            string[] nameValuesInRequest = provider.FormData.GetValues(Name_Fieldname);
            // GetValues returns null when the field is absent and more than one value when it is
            // repeated. Both cases are rejected, so exactly one name is accepted.
            if (nameValuesInRequest == null || nameValuesInRequest.Length != 1)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString()); // HTTP 400
            }

            // Name must not be null, empty or whitespace and must have a valid size
            string amtCertificateName = nameValuesInRequest[0];
            // Accepted names have 1 to 256 characters and are not whitespace only. For example,
            // 256 characters pass and 257 fail.
            if (string.IsNullOrWhiteSpace(amtCertificateName) || amtCertificateName.Length > SupportedLength)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString()); // HTTP 400
            }

            // Make sure no other such provisioning certificate exists with that same AMT certificate name
            // AMT Provisioning Certificate can only have unique name within the tenant
            if (this.amtCertificatesRepository.ExistAmtCertificateByName(amtCertificateName, callerInfo.tenantId.Value))
            {
                // Names are unique per tenant. A clash is answered with 409 before the password or
                // file are examined.
                return this.ResponseMessage(this.Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_ALREADY_EXISTS_409).ToString()));
            }

            //
            // Password is required to be specified and must be 1 only
            //
            string[] passwordValuesInRequest = provider.FormData.GetValues(Password_Fieldname);
            // Exactly one password field is required. Missing and repeated fields share the same
            // error code.
            if (passwordValuesInRequest == null || passwordValuesInRequest.Length != 1)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_ONLY_ONE_PER_REQUEST_400).ToString()); // HTTP 400
            }

            // Password must be valid with a valid size
            string amtCertificatePassword = passwordValuesInRequest[0];
            // Password rules match the name rules: 1 to 256 characters, and not whitespace only.
            if (string.IsNullOrWhiteSpace(amtCertificatePassword) || amtCertificatePassword.Length > SupportedLength)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PASSWORD_INVALID_400).ToString()); // HTTP 400
            }

            // Note: Sometimes the Request.Content.ReadAsMultipartAsync will report successful even though there are files
            // attached that are missing MIME source type to indicate what type of files they are. Anyway, regardless
            // of missing MIME source type or not, we will only process the first file we find which may or may not be
            // a valid file.
            if (provider.FileData.Count != 1)
            {
                // Exactly one file part is accepted. Zero or several files give 400, so
                // FileData[0] below always exists.
                return this.BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString()); // HTTP 400
            }

            // Get the temporary uploaded file
            byte[] buffer = null;
            try
            {
                // LocalFileName is the path of the temporary file the provider wrote under
                // App_Data.
                buffer = System.IO.File.ReadAllBytes(provider.FileData[0].LocalFileName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while reading bytes from uploaded certificate " + amtCertificateName);
                return InternalServerError();
            }

            // Make sure we got a non-empty buffer as the uploaded certificate
            if (buffer.Length == 0)
            {
                // A zero-length upload is a client error, not a server error.
                return this.BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString()); // HTTP 400
            }

            //
            // File size is allowed up to certificate file size, however,
            // most certificate .cer has maximum length of 2048, and .crt is 65536
            //
            if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, buffer.Length))
            {
                // The upper bound comes from FileUploading for the CertificateFile type. Only
                // files that pass both this check and the empty check reach the import.
                return this.BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString()); // HTTP 400
            }

            // Analyze and import PFX file
            List<AmtCertificate> importedAmtCertificates = null;
            try
            {
                // The audit writes share this try block with the import. An exception from
                // GetHttpCallerInfo or LogAuditAsync therefore ends in one of the catches below
                // and is reported as an import failure.
                importedAmtCertificates = this.amtCertificatesRepository.ImportAmtCertificate(buffer, amtCertificateName, amtCertificatePassword, callerInfo);
                // One audit entry is written per certificate returned, so a PFX that yields three
                // certificates writes three entries. All of them share the same
                // ExecutionStartTimeUtc taken when the controller was built.
                foreach (AmtCertificate importedAmtCertificate in importedAmtCertificates)
                {
                    // Log the action
                    HttpCallerInfo callerHttpInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);
                    await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.NewAmtProvisioningCertificate,
                        TenantId = callerInfo.tenantId,
                        Uri = callerHttpInfo.Uri,
                        ResourceId = importedAmtCertificate.AmtCertificateId.ToString(),
                        ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                        ResourceName = importedAmtCertificate.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerHttpInfo.CallerIPAddress,
                        CallerUserAgent = callerHttpInfo.CallerUserAgent,
                        Event = "Imported AMT Provisioning Certificate '" + importedAmtCertificate.Name + "'",
                        ExecutionStartTimeUtc = this.execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
            }
            catch (CertificateThumbprintAlreadyExistsException ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while importing certificate " + amtCertificateName);
                // The uploaded certificate's thumbprint already exists, so the import is refused
                // with 409.
                return this.ResponseMessage(this.Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
            }
            catch (NotAmtProvisioningCertificateException ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while importing certificate " + amtCertificateName);
                // The file parsed but is not an AMT provisioning certificate. The caller gets a
                // specific 400 code for this.
                return this.BadRequest(ExtendedError.Create(ErrorCode.UPLOADED_FILE_NOT_AMT_PROVISIONING_CERTIFICATE_400).ToString()); // HTTP 400
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while importing certificate " + amtCertificateName);
                // Any other import failure, including a wrong password or unreadable file, is
                // reported as 400 rather than 500.
                return this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString()); // HTTP 400
            }

            // Attempt to delete the uploaded file. We are catching any exception here as we wouldn't want it to be deleted
            // later by some other process which could be unfair to the current caller and impact his/her access negatively.
            try
            {
                // A failed delete is only logged, so the successful import is still returned to
                // the caller.
                System.IO.File.Delete(provider.FileData[0].LocalFileName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while trying to delete certificate file " + provider.FileData[0].LocalFileName);
            }

            // All good. Format importedAmtCertificates to list before sending back to the caller.
            return Ok(importedAmtCertificates); // HTTP 200
            }
            finally
            {
                TryDeleteFileFromStream(provider, callerInfo.userId);
            }
        }

        /// <summary>
        /// Import a general certificate
        /// If one or more uploaded certificates already exist, they will be ignored.
        /// </summary>
        /// <returns>One or more AMT certificates in this tenant; null otherwise</returns>
        [Route("upload")]
        [HttpPost]
        [ResponseType(typeof(List<AmtCertificate>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async System.Threading.Tasks.Task<IHttpActionResult> Upload()
        {
            // Get the calling user's info
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            //
            // Validate the request
            //
            if (!this.Request.Content.IsMimeMultipartContent())
            {
                // Only multipart/form-data is accepted.
                return this.StatusCode(HttpStatusCode.UnsupportedMediaType); // HTTP 415
            }

            // Get the path where the files will be temporarily uploaded to
            string root = HttpContext.Current.Server.MapPath("~/App_Data");

            // Create the directory just in case it does not exist
            if (!System.IO.Directory.Exists(root))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(root);
                }
                catch (Exception ex)
                {
                    // Something bad happened, probably file system permission required to create directory
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while creating App_Data to host certificate. App_Data path: " + root);
                    return InternalServerError();
                }
            }

            MultipartFormDataStreamProvider provider = new MultipartFormDataStreamProvider(root);

            await Request.Content.ReadAsMultipartAsync(provider);
            try
            {

            //
            // Name is required to be specified and must be 1 only
            //
            string[] nameValuesInRequest = provider.FormData.GetValues(Name_Fieldname);
            // Same single-name rule as UploadPfx. This route does not check whether the name
            // already exists.
            if (nameValuesInRequest == null || nameValuesInRequest.Length != 1)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString()); // HTTP 400
            }
            
            // Name must not be null, empty or whitespace and must have a valid size
            string certificateName = nameValuesInRequest[0];
            // The name must have 1 to 256 characters and not be whitespace only.
            if (string.IsNullOrWhiteSpace(certificateName) || certificateName.Length > SupportedLength)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString()); // HTTP 400
            }

            //
            // Password is required to be specified and must be 1 only
            //
            string[] passwordValuesInRequest = provider.FormData.GetValues(Password_Fieldname);
            if (passwordValuesInRequest == null || passwordValuesInRequest.Length != 1)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_ONLY_ONE_PER_REQUEST_400).ToString()); // HTTP 400
            }

            // Password must be valid with a valid size
            string certificatePassword = passwordValuesInRequest[0];
            // The password must have 1 to 256 characters and not be whitespace only.
            if (string.IsNullOrWhiteSpace(certificatePassword) || certificatePassword.Length > SupportedLength)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PASSWORD_INVALID_400).ToString()); // HTTP 400
            }

            // Note: Sometimes the Request.Content.ReadAsMultipartAsync will report successful even though there are files
            // attached that are missing MIME source type to indicate what type of files they are. Anyway, regardless
            // of missing MIME source type or not, we will only process the first file we find which may or may not be
            // a valid file.
            if (provider.FileData.Count != 1)
            {
                // Exactly one file is required, which makes FileData[0] below valid.
                return this.BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString()); // HTTP 400
            }

            // Get the temporary uploaded file
            byte[] buffer = null;
            try
            {
                buffer = System.IO.File.ReadAllBytes(provider.FileData[0].LocalFileName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while reading bytes from uploaded certificate " + certificateName);
                return InternalServerError();
            }

            // Make sure we got a non-empty buffer as the uploaded certificate
            if (buffer.Length == 0)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString()); // HTTP 400
            }

            //
            // File size is allowed up to certificate file size, however,
            // most certificate .cer has maximum length of 2048, and .crt is 65536
            //
            if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, buffer.Length))
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString()); // HTTP 400
            }

            // Analyze and import certificate file
            List<AmtCertificate> importedAmtCertificates = null;
            try
            {
                // This route imports through ImportPfxCertificate and audits with NewGeneralCertificate as a
                // general certificate. It has no separate not-AMT mapping, so such failures fall
                // to the generic 400.
                importedAmtCertificates = this.amtCertificatesRepository.ImportPfxCertificate(buffer, certificateName, certificatePassword, callerInfo);
                foreach (AmtCertificate importedAmtCertificate in importedAmtCertificates)
                {
                    // Log the action
                    HttpCallerInfo callerHttpInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);
                    // One entry per returned certificate, each with the shared controller start
                    // time.
                    await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.NewGeneralCertificate,
                        TenantId = callerInfo.tenantId,
                        Uri = callerHttpInfo.Uri,
                        ResourceId = importedAmtCertificate.AmtCertificateId.ToString(),
                        ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                        ResourceName = importedAmtCertificate.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerHttpInfo.CallerIPAddress,
                        CallerUserAgent = callerHttpInfo.CallerUserAgent,
                        Event = "Imported General Certificate '" + importedAmtCertificate.Name + "'",
                        ExecutionStartTimeUtc = this.execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
            }
            catch (CertificateThumbprintAlreadyExistsException ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while importing certificate " + certificateName);
                // The uploaded certificate's thumbprint already exists, so the import is refused
                // with 409.
                return this.ResponseMessage(this.Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while importing certificate " + certificateName);
                // All other failures, including audit write errors inside the try, become 400.
                return this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString()); // HTTP 400
            }

            // Attempt to delete the uploaded file. We are catching any exception here as we wouldn't want it to be deleted
            // later by some other process which could be unfair to the current caller and impact his/her access negatively.
            try
            {
                // A failed delete is only logged and does not change the 200 response.
                System.IO.File.Delete(provider.FileData[0].LocalFileName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while trying to delete certificate file " + provider.FileData[0].LocalFileName);
            }

            // All good. Format importedAmtCertificates to list before sending back to the caller.
            return Ok(importedAmtCertificates); // HTTP 200
            }
            finally
            {
                TryDeleteFileFromStream(provider, callerInfo.userId);
            }
        }

        /// <summary>
        /// Import a cer certificate, The user only need to pass the certificate but leave the password empty
        /// If one or more uploaded certificates already exist, they will be ignored.
        /// </summary>
        /// <returns>One or more AMT certificates in this tenant; null otherwise</returns>
        [Route("uploadCert")]
        [HttpPost]
        [ResponseType(typeof(List<AmtCertificate>))]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        public async System.Threading.Tasks.Task<IHttpActionResult> UploadCert()
        {
            // Get the calling user's info
            CallerUserInfo callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);
            //
            // Validate the request
            //
            if (!this.Request.Content.IsMimeMultipartContent())
            {
                // Only multipart/form-data is accepted.
                return this.StatusCode(HttpStatusCode.UnsupportedMediaType); // HTTP 415
            }

            // Get the path where the files will be temporarily uploaded to
            string root = HttpContext.Current.Server.MapPath("~/App_Data");

            // Create the directory just in case it does not exist
            if (!System.IO.Directory.Exists(root))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(root);
                }
                catch (Exception ex)
                {
                    // Something bad happened, probably file system permission required to create directory
                    WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while creating App_Data to host certificate. App_Data path: " + root);
                    return InternalServerError();
                }
            }

            MultipartFormDataStreamProvider provider = new MultipartFormDataStreamProvider(root);

            await this.Request.Content.ReadAsMultipartAsync(provider);
            try
            {

            // This route reads no password field. Only the name and the file are taken from the
            // form.
            string certificateName = GetCertNameFromStream(provider, out IHttpActionResult result);
            // GetCertNameFromStream returns an empty string only on failure. An accepted name can
            // never be empty or whitespace, so this test cannot reject a valid name, and result is
            // non-null exactly when this branch is taken.
            if (string.IsNullOrWhiteSpace(certificateName))
            {
                // The certificateName is an empty string if an error had occurred already, so we return that error result.
                return result;
            }

            // An empty buffer here always means failure, because a zero-length upload is itself
            // rejected inside GetBufferFromStream with FILE_INVALID_400. result therefore always
            // carries the response to send.
            byte[] buffer = GetBufferFromStream(provider, callerInfo.userId, certificateName, out result);
            if (buffer.Length == 0)
            {
                // This means there was an error, so we will just use the result instead.
                return result;
            }

            // default for this reference type is null, which is what reaches the caller if the
            // import returns nothing.
            AmtCertificate importedAmtCertificate = default;
            try
            {
                importedAmtCertificate = this.amtCertificatesRepository.ImportCerCertificate(buffer, certificateName, callerInfo);
                // ImportCerCertificate may return null. In that case no audit entry is written,
                // and Ok(null) below answers 200 with an empty body.
                if (importedAmtCertificate != null)
                {
                    // Log the action
                    HttpCallerInfo callerHttpInfo = this.emaAuditLogger.GetHttpCallerInfo(this.Request);
                    // A single audit entry is written, since this route imports at most one
                    // certificate.
                    await this.emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.NewGeneralCertificate,
                        TenantId = callerInfo.tenantId,
                        Uri = callerHttpInfo.Uri,
                        ResourceId = importedAmtCertificate.AmtCertificateId.ToString(),
                        ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                        ResourceName = importedAmtCertificate.Name,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = callerHttpInfo.CallerIPAddress,
                        CallerUserAgent = callerHttpInfo.CallerUserAgent,
                        Event = "Imported General Certificate '" + importedAmtCertificate.Name + "'",
                        ExecutionStartTimeUtc = this.execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
            }
            catch (CertificateThumbprintAlreadyExistsException ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while importing certificate " + certificateName);
                // The uploaded certificate's thumbprint already exists, so the import is refused
                // with 409.
                return this.ResponseMessage(this.Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while importing certificate " + certificateName);
                // Every other failure, including audit errors inside the try, is reported as 400.
                return this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString()); // HTTP 400
            }

            // Attempt to delete the uploaded file. We are catching any exception here as we wouldn't want it to be deleted
            // later by some other process which could be unfair to the current caller and impact his/her access negatively.
            TryDeleteFileFromStream(provider, callerInfo.userId);

            // All good. Return the imported certificate to the caller.
            return Ok(importedAmtCertificate); // HTTP 200
            }
            finally
            {
                TryDeleteFileFromStream(provider, callerInfo.userId);
            }
        }

        /// <summary>
        /// Get the name of the MultipartFormDataStreamProvider.
        /// </summary>
        /// <param name="streamProvider">The stream provider with all entities inside.</param>
        /// <param name="httpActionResult">If provided, then we will have to return httpActionResult to http context.</param>
        /// <returns>The certificate name; an empty string on error</returns>
        private string GetCertNameFromStream(MultipartFormDataStreamProvider streamProvider, out IHttpActionResult httpActionResult)
        {
            // Name is required to be specified and must be 1 only
            string[] nameValuesInRequest = streamProvider.FormData.GetValues(Name_Fieldname);
            if (nameValuesInRequest == null || nameValuesInRequest.Length != 1)
            {
                httpActionResult = this.BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString()); // HTTP 400
                // The empty string is the failure marker that UploadCert tests for, and
                // httpActionResult holds the response to send.
                return string.Empty;
            }

            // Name must not be null, empty or whitespace and must have a valid size
            string certificateName = nameValuesInRequest[0];
            // 1 to 256 characters, not whitespace only, matching the other upload routes.
            if (string.IsNullOrWhiteSpace(certificateName) || certificateName.Length > SupportedLength)
            {
                httpActionResult = this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString()); // HTTP 400
                return string.Empty;
            }

            // An out parameter must be assigned on every path. Null here marks success, and
            // callers rely on the empty-string return rather than on this value.
            httpActionResult = default;
            return certificateName;
        }

        /// <summary>
        /// Get the buffer from the MultipartFormDataStreamProvider.
        /// </summary>
        /// <param name="streamProvider">The stream provider with all entities inside.</param>
        /// <param name="httpActionResult">If provided, then we will have to return httpActionResult to http context.</param>
        /// <returns>The uploaded bytes; an empty array on error</returns>
        private byte[] GetBufferFromStream(MultipartFormDataStreamProvider streamProvider, Guid userId, string certificateName, out IHttpActionResult httpActionResult)
        {
            // Note: Sometimes the Request.Content.ReadAsMultipartAsync will report successful even though there are files
            // attached that are missing MIME source type to indicate what type of files they are. Anyway, regardless
            // of missing MIME source type or not, we will only process the first file we find which may or may not be
            // a valid file.
            if (streamProvider.FileData.Count != 1)
            {
                // Zero or several files are rejected, so FileData[0] below always exists.
                httpActionResult = this.BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString()); // HTTP 400
                // Array.Empty returns a shared zero-length array. Its length of 0 is the failure
                // marker callers test.
                return Array.Empty<byte>(); // Return empty array
            }

            // Get the temporary uploaded file
            byte[] buffer;
            try
            {
                buffer = System.IO.File.ReadAllBytes(streamProvider.FileData[0].LocalFileName);
            }
            catch (Exception ex)
            {
                WebApiLogger.GetNLogger(userId).Error(ex, "Error occurred while reading bytes from uploaded certificate " + certificateName);
                httpActionResult = InternalServerError();
                // A read failure is a server-side 500, unlike the client 400s around it.
                return Array.Empty<byte>(); // Return empty array
            }

            // Make sure we got a non-empty buffer as the uploaded certificate
            if (buffer.Length == 0)
            {
                // An empty upload is a client error.
                httpActionResult = this.BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString()); // HTTP 400
                return Array.Empty<byte>(); // Return empty array
            }

            //
            // File size is allowed up to certificate file size, however,
            // most certificate .cer has maximum length of 2048, and .crt is 65536
            //
            if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, buffer.Length))
            {
                // The size limit is shared with the other upload routes.
                httpActionResult = this.BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString()); // HTTP 400
                return Array.Empty<byte>(); // Return empty array
            }

            // Null marks success. The non-empty buffer is the signal callers actually check.
            httpActionResult = default;
            return buffer;
        }

        /// <summary>
        /// Try to delete the uploaded files from the stream provider. If one fails, the exception will be logged.
        /// </summary>
        /// <param name="streamProvider">The FormData file provider.</param>
        /// <param name="userId">The ID of the calling user</param>
        private void TryDeleteFileFromStream(MultipartFormDataStreamProvider streamProvider, Guid userId)
        {
            // Attempt to delete the uploaded file. We are catching any exception here as we wouldn't want it to be deleted
            // later by some other process which could be unfair to the current caller and impact his/her access negatively.
            // Every file part is deleted, also when a request carried more than one.
            foreach (MultipartFileData fileData in streamProvider.FileData)
            {
                try
                {
                    System.IO.File.Delete(fileData.LocalFileName);
                }
                catch (Exception ex)
                {
                    WebApiLogger.GetNLogger(userId).Error(ex, $"Error occurred while trying to delete certificate file {fileData.LocalFileName}");
                }
            }
        }

        /// <summary>
        /// Validate the request
        /// </summary>
        /// <param name="amtCertificateId">the ID of the AMT certificate</param>
        /// <param name="callerInfo">the caller's info</param>
        /// <param name="amtCertificate">the AMT certificate object (default if not exist)</param>
        /// <returns>OkNegotiatedContentResult{AmtCertificate} if the request is valid
        /// 403 Response Message (Forbidden) if caller does not have access to the requested resource
        /// 404 Response Message (Not Found) if no certificate found for the specified ID
        /// 400 Response Message (Bad Request) if the specified certificate ID is not valid
        /// 500 Response Message (Internal Server Error) if any error occurred while processing request</returns>
        private IHttpActionResult ValidateRequest(int amtCertificateId, out CallerUserInfo callerInfo, out AmtCertificate amtCertificate)
        {
            // Both out parameters must be assigned before the first return. The empty objects are
            // what callers receive on the invalid-ID path, since that path returns before the
            // caller lookup.
            callerInfo = new CallerUserInfo();
            amtCertificate = new AmtCertificate();

            // IDs must be strictly positive, so 0 and negative values get 400 before any lookup.
            // GetFile defaults its ID to 0, so a request without an ID lands here.
            if (amtCertificateId <= 0)
            {
                return this.BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_ID_INVALID_400).ToString());
            }

            // Get the calling user's info
            callerInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

            // Get the AMT certificate by its ID
            try
            {
                // Any repository exception becomes a logged 500, never a 404.
                amtCertificate = this.amtCertificatesRepository.GetAmtCertificate(callerInfo, amtCertificateId);
            }
            catch (Exception ex)
            {
                // Something bad happened
                WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, string.Format("Unexpected failure trying to get AMT provisioning certificate with ID of {0}", amtCertificateId));
                return this.InternalServerError();
            }

            // A missing certificate is tested before tenant ownership. A certificate found in
            // another tenant is answered with 403 rather than being returned.
            if (amtCertificate == null)
            {
                // The AMT certificate doesn't exist
                return this.NotFound();
            }
            else if (amtCertificate.TenantId != callerInfo.tenantId)
            {
                // The AMT certificate is not part of caller's tenant
                return this.StatusCode(HttpStatusCode.Forbidden);
            }

            // All good, return the AmtCertificate object
            return Ok(amtCertificate);
        }
    }
}
