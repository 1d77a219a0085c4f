/*
 * Serves HTTP endpoints that list, fetch, download as CER, delete and import AMT certificates for
 * the caller, and delegates storage, parsing and conversion to the injected repository. Each
 * id-based action first runs ValidateRequest, which resolves the caller, loads the certificate and
 * checks tenant ownership; it returns an Ok result that the actions detect by its type. The three
 * upload actions read a multipart form into temporary files under App_Data and require one name,
 * one password for the PFX variants, and one file. They pass the bytes to a repository import,
 * audit each imported certificate and delete the temporary files in a finally block.
 */
using System.Web.Http.Results;
namespace MeshWebCore.WebApi.Controllers;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using System.IO;

/// <summary>
/// Declares two route prefixes, one versioned and one under latest, for the action routes below.
/// </summary>
[RouteMultiPrefix("api/v14/amtProvisioningCertificates")]
[RouteMultiPrefix("api/latest/amtProvisioningCertificates")]
public class AmtProvisioningCertificatesController : ApiController
{
    /// <summary>
    /// Collaborators supplied through the constructor: caller identity lookup, certificate storage
    /// and parsing, and audit logging. They are read-only and are not reassigned after
    /// construction.
    /// </summary>
    private readonly ICallerInfoHelper callerInfoHelper;
    private readonly IAmtProvisioningCertificatesRepository amtCertificatesRepository;
    private readonly IEmaAuditLogger emaAuditLogger;
    /// <summary>
    /// UTC time captured in the constructor. Audit entries use it as the execution start and the
    /// moment of logging as the end, so an entry spans from controller creation to the audit call.
    /// </summary>
    private readonly DateTime execStartTime;

    /// <summary>
    /// the form field name of the certificate password
    /// </summary>
    public const string Password_Fieldname = "password";

    /// <summary>
    /// the form field name of the certificate name
    /// </summary>
    public const string Name_Fieldname = "name";

    /// <summary>
    /// Maximum character count accepted for the certificate name and password form values. For
    /// example, a 256-character name passes and a 257-character name is rejected with a 400 error.
    /// </summary>
    public const int SupportedLength = 256;

    /// <summary>
    /// performs dependency injection
    /// </summary>
	public AmtProvisioningCertificatesController(ICallerInfoHelper callerInfoHelper,
	                                             IAmtProvisioningCertificatesRepository certificatesRepository,
	                                             IEmaAuditLogger emaAuditLogger)
    {
        this.callerInfoHelper = callerInfoHelper;
        this.amtCertificatesRepository = certificatesRepository;
        this.emaAuditLogger = emaAuditLogger;
        // Start of execution for this controller instance, reused by every audit entry written
        // during the request.
        execStartTime = DateTime.UtcNow;
	}

    /// <summary>
    /// Get the collection of amt certificates
    /// </summary>
    [Route("")]
    [HttpGet]
    [ResponseType(typeof(List<AmtCertificate>))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
                                    RolesRepository.RoleEnum.AccountManager,
                                    RolesRepository.RoleEnum.EndpointGroupsCreator,
                                    RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager,
                              CC_ScopeEnum.EndpointManager)]
	public IHttpActionResult GetCollection()
    {
        // Resolves the caller from the authenticated principal. The result scopes the repository
        // query and keys the error logger.
        var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

        List<AmtCertificate> amtCertificates = null;
        try
        {
            // The repository decides from the caller info which certificates are returned; the
            // controller applies no further filtering.
            amtCertificates = amtCertificatesRepository.GetAmtCertificates(callerInfo);
        }
        catch (Exception ex)
        {
            // Any failure is logged against the caller's user id and returned as a bare 500, so
            // exception details are not sent to the client.
            WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure trying to get collection of AMT certificates accessbile by user " + callerInfo.userName);
            return InternalServerError();
        }

        // Returns whatever list the repository produced as a 200 response.
        return Ok(amtCertificates);
    }

    /// <summary>
    /// Get the amt certificate data for the requested certificate id
    /// </summary>
    [Route("{amtCertificateId?}")]
    [HttpGet]
    [ResponseType(typeof(AmtCertificate))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
                                    RolesRepository.RoleEnum.AccountManager,
                                    RolesRepository.RoleEnum.EndpointGroupsCreator,
                                    RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager,
                              CC_ScopeEnum.EndpointManager)]
    public IHttpActionResult GetById(int amtCertificateId)
    {
        // ValidateRequest covers the id range, the lookup, existence and tenant ownership. Its
        // result is an Ok result only on success, so any other result is an error response that is
        // passed straight through.
        IHttpActionResult httpStatusCode = ValidateRequest(amtCertificateId, out _, out AmtCertificate amtCertificate);
        if (httpStatusCode is not OkNegotiatedContentResult<AmtCertificate>)
        {
            return httpStatusCode;// return specified status code
        }

        // Return amt certificate data
        return Ok(amtCertificate);
    }

    /// <summary>
    /// delete an existing AMT certificate
    /// </summary>
    [Route("{amtCertificateId?}")]
    [HttpDelete]
    [ResponseType(typeof(void))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
	[ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
	public IHttpActionResult DeleteById(int amtCertificateId)
    {
        // The delete path needs both outputs: the caller info for the tenant id and audit fields,
        // and the loaded certificate for its name.
        IHttpActionResult httpStatusCode = ValidateRequest(amtCertificateId, out CallerUserInfo callerInfo, out AmtCertificate amtCertificate);
        if (httpStatusCode is not OkNegotiatedContentResult<AmtCertificate>)
        {
            return httpStatusCode;// return specified status code
        }

        // The repository delete takes a non-null tenant id. A caller without one is reported as a
        // server error rather than a client error.
        if (!callerInfo.tenantId.HasValue)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error($"Cannot get caller's tenant ID when trying to delete AMT provisioning certificate with ID of {amtCertificateId}");
            return InternalServerError();
        }

        // delete certificate
        DeleteStatusEnum deletionStatus;
        try
        {
            // Deletion is keyed by tenant and certificate name, not by the numeric id. The
            // returned status separates a completed delete from the cases where the certificate is
            // still referenced.
            deletionStatus = amtCertificatesRepository.DeleteAmtCertificate(callerInfo.tenantId.Value, amtCertificate.Name);
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure trying to delete AMT provisioning certificate with ID of {amtCertificateId}");
            return InternalServerError();
        }

        // handle deletion status
        switch (deletionStatus)
        {
            // Only a completed delete is audited. The entry records the id and name of the
            // certificate as loaded by ValidateRequest before deletion.
            case DeleteStatusEnum.Deleted:
                // record the deletion event
                var callerInfoInLogger = emaAuditLogger.GetHttpCallerInfo(Request);
                emaAuditLogger.LogAudit(new EmaAuditLogEntry
                {
                    Source = LogEventSource.WebApi,
                    Action = LogEventAction.DeleteAmtProvisioningCertificate,
                    TenantId = callerInfo.tenantId,
                    Uri = callerInfoInLogger.Uri,
                    ResourceId = amtCertificateId.ToString(),
                    ResourceType = LogResourceType.AMT_PROVISIONING_CERTIFICATE,
                    ResourceName = amtCertificate.Name,
                    CallerId = callerInfo.userId,
                    CallerName = callerInfo.userName,
                    CallerIpAddress = callerInfoInLogger.CallerIPAddress,
                    CallerUserAgent = callerInfoInLogger.CallerUserAgent,
                    Event = "Deleted AMT Provisioning Certificate '" + amtCertificate.Name + "' and its chain",
                    ExecutionStartTimeUtc = execStartTime,
                    ExecutionEndTimeUtc = DateTime.UtcNow
                });
                // A 204 with no body signals a successful delete.
                return StatusCode(HttpStatusCode.NoContent);

            // The certificate belongs to another chain, so the request is refused with 409.
            case DeleteStatusEnum.NotDeletedChainMember:
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTCERTIFICATE_PART_OF_ANOTHER_CHAIN_409).ToString()));

            // The certificate is still used by a profile. This is also a 409 but with a distinct
            // error code, so clients can tell the two conflicts apart.
            case DeleteStatusEnum.NotDeletedProvisioned:
                return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.AMTCERTIFICATE_IN_USE_BY_PROFILE_409).ToString()));

            // Any other status value from the repository is treated as an unexpected server error.
            default:
                return InternalServerError();
        }
	}

    /// <summary>
    /// Get an amt certificate file
    /// </summary>
    [Route("{amtCertificateId?}/getFile")]
    [HttpGet]
    [ResponseType(typeof(void))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator,
                                    RolesRepository.RoleEnum.AccountManager,
                                    RolesRepository.RoleEnum.EndpointGroupsCreator,
                                    RolesRepository.RoleEnum.EndpointGroupsUser)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager,
                              CC_ScopeEnum.EndpointManager)]
    public IHttpActionResult GetFile(int amtCertificateId = 0)
    {
        // The id defaults to 0 when the optional route value is absent, and ValidateRequest turns
        // that into a 400. Tenant ownership is enforced before any certificate bytes are produced.
        IHttpActionResult httpStatusCode = ValidateRequest(amtCertificateId, out CallerUserInfo callerInfo, out AmtCertificate amtCertificate);
        if (httpStatusCode is not OkNegotiatedContentResult<AmtCertificate>)
        {
            return httpStatusCode;// return specified status code
        }

        // Converts the stored PEM text to CER bytes. This action treats an empty array as a failed
        // conversion.
        var certificate = amtCertificatesRepository.ConvertToCer(amtCertificate.Pem, true);
        if (certificate.Length == 0)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure trying to convert from PEM to CER.");
            return InternalServerError();
        }

        // Return the file
        var result = new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(certificate)
        };
        // The attachment disposition makes browsers download the bytes as a file instead of
        // displaying them.
        result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
        // The file name is the certificate name with surrounding whitespace removed plus .cer. For
        // example, a name of ' Root CA ' yields 'Root CA.cer'.
        result.Content.Headers.ContentDisposition.FileName = amtCertificate.Name.Trim() + ".cer";
        // Generic binary content type; the .cer extension in the file name carries the format.
        result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        return ResponseMessage(result);
    }

    /// <summary>
    /// Imports a single certificate file, PFX
    /// </summary>
    [Route("uploadPfx")]
    [HttpPost]
    [ResponseType(typeof(List<AmtCertificate>))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public async Task<IHttpActionResult> UploadPfx()
    {
        // Caller info is needed for the tenant-scoped name check, the import and the audit
        // entries.
        var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

        // Verify that this is an HTML Form file upload request
        if (!Request.Content.IsMimeMultipartContent())
            return StatusCode(HttpStatusCode.UnsupportedMediaType);

        // Create an upload directory in the project root.
        var root = HttpContext.Current.Server.MapPath("~/App_Data");
        // MultipartFormDataStreamProvider writes file parts to disk, so the App_Data directory
        // must exist before the multipart read. A failure to create it ends the request with 500.
        if (!Directory.Exists(root))
        {
            try
            {
                Directory.CreateDirectory(root);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while creating App_Data to host certificate. App_Data path: " + root);
                return InternalServerError();
            }
        }

        // Create stream provider to read the form file data.
        var streamProvider = new MultipartFormDataStreamProvider(root);

        // Read the MIME multipart asynchronously 
        await Request.Content.ReadAsMultipartAsync(streamProvider);
        // Everything after the multipart read runs inside try/finally. This removes the temporary
        // files written to App_Data on every return path, including validation failures and import
        // errors.
        try
        {

        // Read the form data.
        var amtCertificateNames = streamProvider.FormData.GetValues(Name_Fieldname);
        // Exactly one name value is required. A missing field and a repeated field both yield the
        // same 400 error.
        if (amtCertificateNames == null || amtCertificateNames.Length != 1)
            return BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString());
        string amtCertificateName = amtCertificateNames[0];
        // Rejects whitespace-only names such as '   ' and names longer than SupportedLength, such
        // as a 300-character string.
        if (string.IsNullOrWhiteSpace(amtCertificateName) || amtCertificateName.Length > SupportedLength)
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
        // A name already used in the caller's tenant returns 409, and this check runs before the
        // password and file are examined. It reads tenantId.Value, so it requires the caller to
        // have a tenant id.
        if (amtCertificatesRepository.ExistAmtCertificateByName(amtCertificateName, callerInfo.tenantId.Value))
            return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_ALREADY_EXISTS_409).ToString()));
        var cerPasswords = streamProvider.FormData.GetValues(Password_Fieldname);
        // The password follows the same one-value rule as the name.
        if (cerPasswords == null || cerPasswords.Length != 1)
            return BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_ONLY_ONE_PER_REQUEST_400).ToString());
        string cerPassword = cerPasswords[0];
        // The password has the same non-blank and 256-character limits as the name. The value
        // itself is passed unchanged to the import.
        if (string.IsNullOrWhiteSpace(cerPassword) || cerPassword.Length > SupportedLength)
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PASSWORD_INVALID_400).ToString());

        // check whether the client provided upload file.
        if (streamProvider.FileData.Count != 1)
            return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());

        // read the file bytes
        var fileBytes = new byte[] { };
        try
        {
            // FileData holds the temporary path the provider wrote the uploaded part to, and the
            // whole file is read into memory.
            fileBytes = System.IO.File.ReadAllBytes(streamProvider.FileData[0].LocalFileName);
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while reading bytes from uploaded certificate " + amtCertificateName);
            return InternalServerError();
        }
        // An empty upload is a client error (400), unlike a failed read, which is a 500.
        if (fileBytes.Length == 0)
            return BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString());
        // FileUploading decides the size limit for the certificate-file category.
        if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, fileBytes.Length))
            return BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString());
        // extract certificate data and import it
        List<AmtCertificate> importedAmtCertificates;
        try
        {
            // The import may return more than one certificate, and one audit entry is written for
            // each. The audit calls share this try, so an exception thrown while logging is
            // handled by the catch clauses below.
            importedAmtCertificates = amtCertificatesRepository.ImportAmtCertificate(fileBytes, amtCertificateName, cerPassword, callerInfo);

            // audit the import events
            foreach (AmtCertificate amtCert in importedAmtCertificates)
            {
                // Logged as a new AMT provisioning certificate, unlike the general-certificate
                // action used by the other two uploads.
                await FillCertAuditLogger(amtCert, this.Request, callerInfo, execStartTime, LogEventAction.NewAmtProvisioningCertificate, LogResourceType.AMT_PROVISIONING_CERTIFICATE, "Imported AMT Provisioning Certificate '" + amtCert.Name + "'");
            }
        }
        catch (CertificateThumbprintAlreadyExistsException e)
        {
            // Catch clauses are checked in order and the first matching type wins. The specific
            // repository exceptions therefore precede CryptographicException and the catch-all
            // Exception, and each maps to its own error code.
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + amtCertificateName);
            // A certificate whose thumbprint is already stored yields 409, like a duplicate name.
            return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
        }
        catch (NotAmtProvisioningCertificateException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + amtCertificateName);
            // Of the three uploads, only this action maps the not-an-AMT-provisioning-certificate
            // exception to its own 400 code.
            return BadRequest(ExtendedError.Create(ErrorCode.UPLOADED_FILE_NOT_AMT_PROVISIONING_CERTIFICATE_400).ToString());
        }
        catch (CertificateCannotBeInsertedInDatabaseException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + amtCertificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CANOT_INSERT_CERTIFICATE_IN_DATABASE_400).ToString());
        }
        catch (CertificatePrivateKeyCannotBeObtainedErrorException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + amtCertificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PRIVATEKEY_CANNOT_BE_OBTAINED_400).ToString());
        }
        catch (CertificateCannotBeObtainedException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + amtCertificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_CANNOT_BE_OBTAINED_400).ToString());
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // Cryptographic exceptions that escape the repository are reported as a failure to
            // read the certificate file.
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + amtCertificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.FAILED_TO_READ_CERTIFICATE_FILE_400).ToString());
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + amtCertificateName);
            // Any other import failure is reported as a generic 400, not a 500.
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString());
        }

        // still here means imported successfully

        // delete tempted file
        try
        {
            // Removes the temporary file on success. The finally block then tries every file part
            // again, and File.Delete raises no error for a path that no longer exists.
            System.IO.File.Delete(streamProvider.FileData[0].LocalFileName);
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while trying to delete certificate file " + streamProvider.FileData[0].LocalFileName);
        }

        // Returns the list of certificates created by the import.
        return Ok(importedAmtCertificates);
        }
        finally
        {
            // Runs after every return inside the try and deletes all temporary file parts.
            // Failures are only logged, so cleanup never changes the response.
            TryDeleteFileFromStream(streamProvider, callerInfo.userId);
        }
    }

    // Imports a single certificate file, PFX
    [Route("upload")]
    [HttpPost]
    [ResponseType(typeof(List<AmtCertificate>))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public async Task<IHttpActionResult> Upload()
    {
        // Follows the same flow as UploadPfx, with three differences: it calls
        // ImportPfxCertificate, it has no duplicate-name check, and it audits imports as general
        // certificates.
        var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

        // Verify that this is an HTML Form file upload request
        if (!Request.Content.IsMimeMultipartContent())
            return StatusCode(HttpStatusCode.UnsupportedMediaType);

        // Create an upload directory in the project root.
        var root = HttpContext.Current.Server.MapPath("~/App_Data");
        // The directory check and multipart read match UploadPfx, and the provider's temporary
        // files land in App_Data.
        if (!Directory.Exists(root))
        {
            try
            {
                Directory.CreateDirectory(root);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while creating App_Data to host certificate. App_Data path: " + root);
                return InternalServerError();
            }
        }

        // Create stream provider to read the form file data.
        var streamProvider = new MultipartFormDataStreamProvider(root);

        // Read the MIME multipart asynchronously 
        await Request.Content.ReadAsMultipartAsync(streamProvider);
        // The finally block below deletes the temporary upload on every exit, as in UploadPfx.
        try
        {

        // Read the form data.
        var amtCertificateNames = streamProvider.FormData.GetValues(Name_Fieldname);
        // One name and one password field are required, each non-blank and at most SupportedLength
        // characters.
        if (amtCertificateNames == null || amtCertificateNames.Length != 1)
            return BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString());
        string certificateName = amtCertificateNames[0];
        if (string.IsNullOrWhiteSpace(certificateName) || certificateName.Length > SupportedLength)
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
        var cerPasswords = streamProvider.FormData.GetValues(Password_Fieldname);
        if (cerPasswords == null || cerPasswords.Length != 1)
            return BadRequest(ExtendedError.Create(ErrorCode.PASSWORD_ONLY_ONE_PER_REQUEST_400).ToString());
        string cerPassword = cerPasswords[0];
        if (string.IsNullOrWhiteSpace(cerPassword) || cerPassword.Length > SupportedLength)
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PASSWORD_INVALID_400).ToString());

        // check whether the client provided upload file.
        if (streamProvider.FileData.Count != 1)
            return BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());

        // read the file bytes
        var fileBytes = new byte[] { };
        try
        {
            // Reads the single uploaded part from its temporary path; read errors become 500.
            fileBytes = System.IO.File.ReadAllBytes(streamProvider.FileData[0].LocalFileName);
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while reading bytes from uploaded certificate " + certificateName);
            return InternalServerError();
        }
        if (fileBytes.Length == 0)
            return BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString());
        // Empty and oversized files are rejected before the repository sees them.
        if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, fileBytes.Length))
            return BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString());
        // extract certificate data and import it
        List<AmtCertificate> importedAmtCertificates;
        try
        {
            // Imports the PFX content under the given name. The repository may return several
            // certificates, and each is audited separately.
            importedAmtCertificates = amtCertificatesRepository.ImportPfxCertificate(fileBytes, certificateName, cerPassword, callerInfo);
            // logger for each certificate imported to database
            foreach (var amtCert in importedAmtCertificates)
            {
                // Audited with the general-certificate action, while the resource type stays AMT
                // provisioning certificate.
                await FillCertAuditLogger(amtCert, this.Request, callerInfo, execStartTime, LogEventAction.NewGeneralCertificate, LogResourceType.AMT_PROVISIONING_CERTIFICATE, "Imported General Certificate '" + amtCert.Name + "'");
            }
        }
        catch (CertificateThumbprintAlreadyExistsException e)
        {
            // This list has no NotAmtProvisioningCertificateException clause, so that exception,
            // if thrown, falls to the catch-all and yields the generic import-failed code.
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
        }
        catch (CertificateCannotBeInsertedInDatabaseException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CANOT_INSERT_CERTIFICATE_IN_DATABASE_400).ToString());
        }
        catch (CertificatePrivateKeyCannotBeObtainedErrorException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PRIVATEKEY_CANNOT_BE_OBTAINED_400).ToString());
        }
        catch (CertificateCannotBeObtainedException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_CANNOT_BE_OBTAINED_400).ToString());
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.FAILED_TO_READ_CERTIFICATE_FILE_400).ToString());
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString());
        }

        // still here means imported successfully

        // delete tempted file
        try
        {
            // Deletes the temporary file on success; the finally block repeats the attempt for all
            // parts.
            System.IO.File.Delete(streamProvider.FileData[0].LocalFileName);
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while trying to delete certificate file " + streamProvider.FileData[0].LocalFileName);
        }

        return Ok(importedAmtCertificates);
        }
        finally
        {
            // Removes every temporary part regardless of outcome, logging rather than rethrowing
            // failures.
            TryDeleteFileFromStream(streamProvider, callerInfo.userId);
        }
    }

    // Imports a single certificate file, CER
    [Route("uploadCert")]
    [HttpPost]
    [ResponseType(typeof(List<AmtCertificate>))]
    [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator)]
    [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
    public async Task<IHttpActionResult> UploadCert()
    {
        // Imports a single CER file with no password field. The two helpers below validate the
        // name and the file; on failure each returns an empty value plus the response to send.
        var callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

        // Verify that this is an HTML Form file upload request
        if (!Request.Content.IsMimeMultipartContent())
            return StatusCode(HttpStatusCode.UnsupportedMediaType);

        // Create an upload directory in the project root.
        var root = HttpContext.Current.Server.MapPath("~/App_Data");
        if (!Directory.Exists(root))
        {
            try
            {
                Directory.CreateDirectory(root);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while creating App_Data to host certificate. App_Data path: " + root);
                return InternalServerError();
            }
        }

        // Create stream provider to read the form file data.
        var streamProvider = new MultipartFormDataStreamProvider(root);

        // Read the MIME multipart asynchronously 
        await Request.Content.ReadAsMultipartAsync(streamProvider);
        // As in the other uploads, temporary files are removed in the finally block on every path.
        try
        {

        // Read the form data.
        var certificateName = GetCertNameFromStream(streamProvider, out IHttpActionResult httpActionResult);

        // The helper rejects blank names itself, so an empty name here only comes from a failed
        // check. In that case the out result is the error response.
        if(string.IsNullOrWhiteSpace(certificateName))
            return httpActionResult;// something went wrong. return the http status
        
        // check whether the client provided upload file.
        var certBuffer = GetBufferFromStream(streamProvider, callerInfo.userId, certificateName, out httpActionResult);
        // An empty buffer means one of the helper's checks failed, and the helper has already set
        // the matching 400 or 500 result.
        if(certBuffer.Length == 0)
            return httpActionResult;// something went wrong. return the http status

        // extract certificate data and import it
        AmtCertificate importedAmtCertificate;
        try
        {
            // Returns one certificate rather than a list. A null result is tolerated, and no audit
            // entry is written for it.
            importedAmtCertificate = amtCertificatesRepository.ImportCerCertificate(certBuffer, certificateName, callerInfo);
            if (importedAmtCertificate != null)
            {
                await FillCertAuditLogger(importedAmtCertificate, this.Request, callerInfo, execStartTime, LogEventAction.NewGeneralCertificate, LogResourceType.AMT_PROVISIONING_CERTIFICATE, "Imported General Certificate '" + importedAmtCertificate.Name + "'");
            }
        }
        catch (CertificateThumbprintAlreadyExistsException e)
        {
            // Uses the same exception-to-error-code mapping as Upload, checked from the most
            // specific type down to the catch-all.
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409).ToString()));
        }
        catch (CertificateCannotBeInsertedInDatabaseException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CANOT_INSERT_CERTIFICATE_IN_DATABASE_400).ToString());
        }
        catch (CertificatePrivateKeyCannotBeObtainedErrorException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_PRIVATEKEY_CANNOT_BE_OBTAINED_400).ToString());
        }
        catch (CertificateCannotBeObtainedException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_CANNOT_BE_OBTAINED_400).ToString());
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.FAILED_TO_READ_CERTIFICATE_FILE_400).ToString());
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, "Error occurred while importing certificate " + certificateName);
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_IMPORT_FAILED_400).ToString());
        }

        // still here means imported successfully

        return Ok(importedAmtCertificate);
        }
        finally
        {
            // Unlike the other two uploads, there is no separate success-path delete, so this is
            // the only removal of the temporary file.
            TryDeleteFileFromStream(streamProvider, callerInfo.userId);
        }
    }

    // fills an audit entry with the caller's info and logs it
    private async Task FillCertAuditLogger(AmtCertificate amtCert, HttpRequestMessage request, CallerUserInfo callerInfo, DateTime execStartTime, LogEventAction action, LogResourceType type, string stringEvent)
    {
        // A null certificate is skipped, so callers can pass repository results without checking
        // them first.
        if (amtCert != null)
        {
            // The URI, IP address and user agent come from the HTTP request; the user and tenant
            // come from the resolved caller info.
            var callerInfoInLogger = emaAuditLogger.GetHttpCallerInfo(request);
            // ResourceId is the numeric id of the stored certificate, and the end time is taken at
            // the moment of logging. The execStartTime parameter shadows the field of the same
            // name, and every caller passes that field.
            await emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
            {
                Source = LogEventSource.WebApi,
                Action = action,
                TenantId = callerInfo.tenantId,
                Uri = callerInfoInLogger.Uri,
                ResourceId = amtCert.AmtCertificateId.ToString(),
                ResourceType = type,
                ResourceName = amtCert.Name,
                CallerId = callerInfo.userId,
                CallerName = callerInfo.userName,
                CallerIpAddress = callerInfoInLogger.CallerIPAddress,
                CallerUserAgent = callerInfoInLogger.CallerUserAgent,
                Event = stringEvent,
                ExecutionStartTimeUtc = execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });
        }
    }

    // gets the certificate name from the stream provider
    // otherwise: return empty string and the http status
    private string GetCertNameFromStream(MultipartFormDataStreamProvider streamProvider, out IHttpActionResult httpActionResult)
    {
        // Reads every value posted under the name field. GetValues returns null when the field is
        // absent.
        var amtCertificateNames = streamProvider.FormData.GetValues(Name_Fieldname);

        // Exactly one value is required, so a form with the name field twice gets the same error
        // as a form without it.
        if (amtCertificateNames == null || amtCertificateNames.Length != 1)
        {
            {
                httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400).ToString());
                return string.Empty;
            }
        }
        string certificateName = amtCertificateNames[0];
        // Applies the same limits as the inline checks in the other uploads: non-blank and at most
        // SupportedLength characters.
        if (string.IsNullOrWhiteSpace(certificateName) || certificateName.Length > SupportedLength)
        {
            httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
            return string.Empty;
        }
        // On success the out result is null and the name is returned unchanged, without trimming.
        httpActionResult = null;
        return certificateName;
    }

    // read the buffer of the certificate from the stream,
    // and return it with http status. Otherwise, return empty array and the http status
    private byte[] GetBufferFromStream(MultipartFormDataStreamProvider streamProvider, Guid userId, string certificateName, out IHttpActionResult httpActionResult)
    {
        // Zero file parts or several are rejected, so the single part at index 0 is the only one
        // read.
        if (streamProvider.FileData.Count != 1)
        {
            httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400).ToString());
            // Array.Empty returns a shared zero-length array, which the caller tests through
            // Length as the failure sentinel.
            return Array.Empty<byte>();
        }

        // read the file bytes
        byte[] fileBytes;
        try
        {
            fileBytes = System.IO.File.ReadAllBytes(streamProvider.FileData[0].LocalFileName);
        }
        catch (Exception e)
        {
            // Read failures are logged with the certificate name and reported as 500.
            WebApiLogger.GetNLogger(userId).Error(e, "Error occurred while reading bytes from uploaded certificate " + certificateName);
            httpActionResult = InternalServerError();
            return Array.Empty<byte>();
        }
        // A zero-byte upload also yields the empty array but is told apart by its 400 result.
        if (fileBytes.Length == 0)
        {
            httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.FILE_INVALID_400).ToString());
            return Array.Empty<byte>();
        }
        // Size is checked after the whole file has been read into memory.
        if (!FileUploading.IsFileSizeValidForUpload(FileUploading.UploadFileType.CertificateFile, fileBytes.Length))
        {
            httpActionResult = BadRequest(ExtendedError.Create(ErrorCode.MAX_FILE_SIZE_EXCEEDED_400).ToString());
            return Array.Empty<byte>();
        }
        // A null result with a non-empty array signals success to the caller.
        httpActionResult = null;
        return fileBytes;
    }

    // try to delete every file part of the given stream
    private void TryDeleteFileFromStream(MultipartFormDataStreamProvider streamProvider, Guid userId)
    {
        // Iterates over every file part the provider saved, not just the first, so extra parts
        // from a rejected request are removed too.
        foreach (MultipartFileData fileData in streamProvider.FileData)
        {
            // Each deletion has its own try, so a failure on one file does not stop the others.
            // Errors are logged and not rethrown.
            try
            {
                System.IO.File.Delete(fileData.LocalFileName);
            }
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(userId).Error(e, "Error occurred while trying to delete certificate file " + fileData.LocalFileName);
            }
        }
    }

    /// <summary>
    /// Shared check for the id-based actions. It returns 400 for a non-positive id, 500 when the
    /// lookup throws, 404 when nothing is found and 403 for another tenant's certificate; otherwise
    /// it returns Ok wrapping the certificate.
    /// </summary>
    private IHttpActionResult ValidateRequest(int amtCertificateId, out CallerUserInfo callerInfo, out AmtCertificate amtCertificate)
    {
        // Out parameters must be assigned on every path, so both start as empty instances. On the
        // early 400 return, the caller info is this empty instance rather than the real caller.
        callerInfo = new CallerUserInfo();
        amtCertificate = new AmtCertificate();

        // Zero covers a missing optional route value. For example, GetFile without an id uses its
        // default of 0 and gets 400.
        if (amtCertificateId <= 0)
        {
            return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_ID_INVALID_400).ToString());
        }

        // fetch the data
        callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
        try
        {
            // The repository receives the caller info as well as the id, and a null result is
            // treated as not found.
            amtCertificate = amtCertificatesRepository.GetAmtCertificate(callerInfo, amtCertificateId);
        }
        catch (Exception e)
        {
            WebApiLogger.GetNLogger(callerInfo.userId).Error(e, $"Unexpected failure trying to get AMT provisioning certificate with ID of {amtCertificateId}");
            return InternalServerError();
        }

        if (amtCertificate == null)
        {
            return NotFound();
        }

        // Ownership is compared after the lookup, so a certificate belonging to another tenant
        // yields 403 instead of 404.
        if (amtCertificate.TenantId != callerInfo.tenantId)
        {

            return StatusCode(HttpStatusCode.Forbidden);
        }

        // The Ok result doubles as the success marker checked by the actions; the certificate is
        // also returned through the out parameter.
        return Ok(amtCertificate);
    }
}
