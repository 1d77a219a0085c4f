/*
 * Serves server certificates to global administrators in four ways: as a list, as one certificate
 * in JSON, as a .cer download or as a password-protected .pfx export. Every lookup goes through
 * the injected certificate repository, with the caller resolved from the request principal. An
 * ArgumentException from the repository is treated as a missing certificate and becomes 404; other
 * exceptions are logged and become 500. The two download actions build an HttpResponseMessage by
 * hand with an attachment disposition and an octet-stream type. The PFX export uses a working
 * folder under App_Data, creates it if it is missing, and writes an audit entry after a successful
 * export.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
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
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.Models.Wrappers;
using System.IO;

namespace MeshWebCore.WebApi.Controllers
{
	/// <summary>
	/// The same routes are registered under a versioned prefix and a "latest" prefix.
	/// </summary>
	[RouteMultiPrefix("api/v14/serverCertificates")]
	[RouteMultiPrefix("api/latest/serverCertificates")]
	public class ServerCertificatesController : ApiController
	{
		private readonly ICallerInfoHelper _callerInfoHelper;
		private readonly IServerCertificatesRepository _serverCertificatesRepository;
		private readonly IEmaAuditLogger _emaAuditLogger;
		/// <summary>
		/// Set in the constructor, so it records when this controller instance was built; the PFX
		/// audit entry uses it as the execution start time.
		/// </summary>
		private readonly DateTime _execStartTime;
		/// <summary>
		/// Content-Disposition type used for both file downloads.
		/// </summary>
		private const string Attachment = "attachment";
		/// <summary>
		/// Generic binary media type sent with the .cer and .pfx payloads.
		/// </summary>
		private const string ApplicationOctet = "application/octet-stream";
		/// <summary>
		/// Gives the PFX export a way to resolve the physical path of App_Data.
		/// </summary>
		private readonly IHttpContextWrapper _httpContext;

		public ServerCertificatesController(ICallerInfoHelper callerInfoHelper, IServerCertificatesRepository certificatesRepository, IEmaAuditLogger emaAuditLogger, IHttpContextWrapper httpContext)
		{
			_callerInfoHelper = callerInfoHelper;
			_serverCertificatesRepository = certificatesRepository;
			_emaAuditLogger = emaAuditLogger;
			_execStartTime = DateTime.UtcNow;
			_httpContext = httpContext;
		}

		/// <summary>
		/// Gets a certificate collection.
		/// Required scope: Root.
		/// Required authorisation policy: Root.
		/// </summary>
		[Route("")]
		[HttpGet]
		[ResponseType(typeof(List<ServerCertificate>))]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
		public async Task<IHttpActionResult> GetServerCertificateCollection()
		{
			// There is no input to validate; the repository's list is returned unchanged, so an
			// empty list produces 200 with an empty JSON array.
			CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
			try
			{
				List<ServerCertificate> certificateCollection = await _serverCertificatesRepository.GetServerCertificates(callerInfo);

				return Ok(certificateCollection);
			}
			catch (Exception ex)
			{
				WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
					$"Unexpected failure trying to get collection of server certificates accessible by user {callerInfo.userName} - Message: {ex.Message} StackTrace: {ex.StackTrace}");
				return InternalServerError();
			}
		}

		/// <summary>
		/// Gets a certificate by its name.
		/// Required scope: Root.
		/// Required authorisation policy: Root.
		/// </summary>
		[Route("{certificateName?}")]
		[HttpGet]
		[ResponseType(typeof(ServerCertificate))]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
		public async Task<IHttpActionResult> GetServerCertificateByName(string certificateName = null)
		{
			// A whitespace-only name passes this check and reaches the repository as an empty
			// string after Trim.
			if (string.IsNullOrEmpty(certificateName))
			{
				return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
			}

			CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
			try
			{
				// The name is trimmed before lookup, so " web " and "web" resolve to the same
				// certificate.
				ServerCertificate certificate = await _serverCertificatesRepository.GetServerCertificate(callerInfo, certificateName.Trim());
				if (certificate == null)
				{
					return NotFound();
				}

				return Ok(certificate);
			}
			catch (ArgumentException)
			{
				// An ArgumentException is answered the same way as a null result, with 404.
				return NotFound();
			}
			catch (Exception ex)
			{
				WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
					$"Unexpected failure trying to the server certificate {certificateName.Trim()} accessible by user {callerInfo.userName} - Message: {ex.Message} StackTrace: {ex.StackTrace}");
				return InternalServerError();
			}
		}

		/// <summary>
		/// Returns a CER file of the certificate.
		/// Required scope: Root.
		/// Required authorisation policy: Root.
		/// </summary>
		[Route("{certificateName?}/getFile")]
		[HttpGet]
		[ResponseType(typeof(void))]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
		public async Task<IHttpActionResult> GetServerCertificateFileByName(string certificateName = null)
		{
			if (string.IsNullOrEmpty(certificateName))
			{
				return BadRequest(ExtendedError.Create(ErrorCode.CERTIFICATE_NAME_INVALID_400).ToString());
			}

			CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
			// Declared outside the try so it is still in scope for the conversion step after the
			// lookup.
			ServerCertificate certificate;
			try
			{
				certificate = await _serverCertificatesRepository.GetServerCertificate(callerInfo, certificateName.Trim());
				if (certificate == null)
				{
					return NotFound();
				}
			}
			catch (ArgumentException)
			{
				return NotFound();
			}
			catch (Exception ex)
			{
				WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
					$"Unexpected failure trying to the server certificate {certificateName.Trim()} accessible by user {callerInfo.userName} - Message: {ex.Message} StackTrace: {ex.StackTrace}");
				return InternalServerError();
			}

			// The PEM-with-key text is converted to CER bytes outside the try block, so an
			// exception thrown by the conversion is not caught by this action's handlers.
			byte[] certBuffer = _serverCertificatesRepository.ConvertToCer(callerInfo, certificate.PemWithKey);

			// An empty buffer is how a failed conversion shows up here. It is logged and returned
			// as 500 rather than sent as an empty file.
			if (certBuffer.Length == 0)
			{
				WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure trying to convert from PEM to CER for server certificate " + certificateName.Trim() +
																 " accessible by user " + callerInfo.userName + ".");
				return InternalServerError();
			}

			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new ByteArrayContent(certBuffer),
			};
			response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(Attachment);
			// The download name comes from the certificate's stored Name, trimmed, not from the
			// request; a stored name "web " downloads as "web.cer".
			response.Content.Headers.ContentDisposition.FileName = $"{certificate.Name.Trim()}.cer";
			response.Content.Headers.ContentType =
				new MediaTypeHeaderValue(ApplicationOctet);

			return ResponseMessage(response);
		}


		/// <summary>
		/// Returns a password-protected PFX file of the certificate.
		/// Required scope: Root.
		/// Required authorisation policy: Root.
		/// </summary>
		[Route("{certificateName?}/getPFX")]
		[HttpPost]
		[ResponseType(typeof(void))]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
		public async Task<IHttpActionResult> PostServerCertificatePfxFileByNameAsync(PfxPassword pfxPassword, string certificateName = null)
		{
			// Assigned only after input checks pass, once the App_Data path is resolved.
			string tempDirPath;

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
			// The comparison is case-insensitive on the trimmed name, so "meshrootcert " is
			// refused too. This happens before the caller is resolved and before any disk access.
			if (string.Equals(certificateName.Trim(), "MeshRootCert", StringComparison.OrdinalIgnoreCase))
			{
				return BadRequest(ExtendedError.Create(ErrorCode.EXPORTING_THIS_CERTIFICATE_NOT_SUPPORTED_400).ToString());
			}

			CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

			// The resolved App_Data folder is handed to the repository as the working directory
			// for building the PFX.
			tempDirPath = _httpContext.GetServerMapPath("~/App_Data");
			// The folder is created only when missing. A creation failure is logged with the path
			// and returned as 500, so the repository is never called without it.
			if (!Directory.Exists(tempDirPath))
			{
				try
				{
					Directory.CreateDirectory(tempDirPath);
				}
				catch (Exception ex)
				{
					WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Error occurred while creating App_Data to host certificate. App_Data path: " + tempDirPath);
					return InternalServerError();
				}
			}

			byte[] pfxBuffer;
			try
			{
				// The result is used as returned, with no null check, unlike the lookup actions
				// above.
				pfxBuffer = await _serverCertificatesRepository.GetServerCertificatePfxAsync(callerInfo, certificateName.Trim(), pfxPassword.Password, tempDirPath);
			}
			catch (ArgumentException)
			{
				return NotFound();
			}
			catch (Exception ex)
			{
				WebApiLogger.GetNLogger(callerInfo.userId).Error(ex,
					$"Unexpected failure trying to export pfx for server certificate {certificateName.Trim()} accessible by user {callerInfo.userName}.");
				return InternalServerError();
			}


			// Reached only after a successful export, so only completed PFX downloads are audited.
			HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

			// Log event of certificate conversion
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
				Event = $"{"PFX containing certificate '"}{certificateName}{"' downloaded "}",
				ExecutionStartTimeUtc = _execStartTime,
				ExecutionEndTimeUtc = DateTime.UtcNow,
			});

			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = new ByteArrayContent(pfxBuffer),
			};
			response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(Attachment);
			// Here the file name comes from the requested certificate name, trimmed; a request for
			// "web" downloads "web.pfx". The .cer download instead uses the stored name.
			response.Content.Headers.ContentDisposition.FileName = $"{certificateName.Trim()}.pfx";
			response.Content.Headers.ContentType =
				new MediaTypeHeaderValue(ApplicationOctet);

			return ResponseMessage(response);
		}
	}
}
