/*
 * Exposes three HTTP actions that read, start and clear the secure-erase boot setting of one
 * managed endpoint, and hands the device work to the injected remote-erase repository. Each action
 * first validates the endpoint id, then resolves the caller from the request principal and calls
 * the repository. A non-Ok RemoteEraseStatus is turned into an HTTP result by
 * MapStatusCodeToHttpActionResult. The start and clear actions also write an audit entry with the
 * caller's tenant, user and HTTP origin, timed from a stamp taken before the repository call.
 * Exceptions raised inside the try blocks are logged against the caller's user id and returned as
 * 500.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

using MeshServersCommon.code;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Repositories;

using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon.code.AccessRight.Model;

namespace MeshWebCore.WebApi.Controllers
{
	/// <summary>
	/// Both attributes register the same routes, one under a versioned prefix and one under a
	/// "latest" prefix, so each action answers at two URLs.
	/// </summary>
	[RouteMultiPrefix("api/v14/endpointOOBOperations/Single/SecureErase")]
	[RouteMultiPrefix("api/latest/endpointOOBOperations/Single/SecureErase")]
	public class SecureEraseController : ApiController
	{
		private readonly IRemoteEraseRepository _remoteEraseRepository;
		private readonly ICallerInfoHelper _callerInfoHelper;
		private readonly IEmaUtils _emaUtils;
		private readonly IEmaAuditLogger _emaAuditLogger;

		/// <summary>
		/// Built once per controller instance with only the secure-erase flag set, and passed to
		/// the status lookup as the right being checked.
		/// </summary>
		private readonly AccessRights _accessRightsWithSecureEraseAccess = new AccessRights { HasSecureEraseAccess = true };

		/// <summary>
		/// Reminder: if you add any parameter to this constructor, you should! update Microsoft.Practices.Unity.Configuration unity.*.config in Servers.Web
		/// </summary>
		public SecureEraseController(IRemoteEraseRepository remoteEraseRepository, ICallerInfoHelper callerInfoHelper, IEmaUtils emaUtils, IEmaAuditLogger emaAuditLogger)
		{
			// Dependencies are stored as given, with no null checks.
			_remoteEraseRepository = remoteEraseRepository;
			_callerInfoHelper = callerInfoHelper;
			_emaUtils = emaUtils;
			_emaAuditLogger = emaAuditLogger;
		}

		/// <summary>
		/// Get boot related info of EMA-managed endpoint.
		/// </summary>
		[Route("{endpointId?}/status")]
		[HttpGet]
		[ResponseType(typeof(BiosBootStatus))]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
		public async Task<IHttpActionResult> GetSecureEraseStatus(string endpointId = null)
		{
			// Validity is decided by IsValidEndpointId; a failure returns 400 before the caller is
			// resolved or the repository is touched.
			if (!_emaUtils.IsValidEndpointId(endpointId))
			{
				return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
			}

			IIdentity identity = RequestContext.Principal.Identity;
			CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);

			try
			{
				// The repository returns a status and the settings together; the status is checked
				// first, so bootSettings is used only when the status is Ok.
				var (retStatusCode, bootSettings) = await _remoteEraseRepository.GetBootStatus(callerInfo, endpointId, _accessRightsWithSecureEraseAccess).ConfigureAwait(false);
				if (retStatusCode != RemoteEraseStatus.Ok)
				{
					return MapStatusCodeToHttpActionResult(retStatusCode);
				}

				// An Ok status with no settings is answered as 409 FW_NOT_READY, the same response
				// the mapper gives for RemoteEraseStatus.FwNotReady.
				if (bootSettings == null)
				{
					return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));
				}
				return Ok(bootSettings);
			}
			catch (Exception ex)
			{
				// callerInfo is resolved before the try, so it can be used here for logging; an
				// exception from GetCallerUserInfo itself is not caught by this handler.
				WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Secure Erase status of an endpoint " + endpointId);
				return InternalServerError();
			}
		}

		/// <summary>
		/// Modify Boot settings of an endpoint -> start Secure Erase
		/// </summary>
		[Route("{endpointId?}/start")]
		[HttpPost]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
		[ResponseType(typeof(void))]
		public async Task<IHttpActionResult> StartSecureErase(DriveMasterPassword driveMasterPassword, string endpointId = null)
		{
			// Checks run in a fixed order: endpoint id, then a null body, then model validation. A
			// request with both a bad id and no body therefore gets the endpoint-id error.
			if (!_emaUtils.IsValidEndpointId(endpointId))
			{
				return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
			}

			// Web API binds a missing request body as null, so that case is rejected explicitly
			// before ModelState is consulted.
			if (driveMasterPassword == null)
			{
				return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
			}

			if (!ModelState.IsValid)
			{
				return BadRequest(WebTools.GetInvalidModelStateErrorMessage(ModelState));
			}

			// Captured before the repository call so the audit entry spans the whole start
			// operation.
			DateTime execTimeStartUtc = DateTime.UtcNow;
			IIdentity identity = RequestContext.Principal.Identity;
			CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
			HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

			try
			{
				// Only the password string is forwarded; the DriveMasterPassword wrapper stays in
				// the controller.
				RemoteEraseStatus status = await _remoteEraseRepository.StartSecureErase(callerInfo, endpointId, driveMasterPassword.Password);
				// The audit entry is written whatever status came back, so unsuccessful start
				// attempts are recorded too. The HTTP result is chosen only after logging
				// completes.
				await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
				{
					Source = LogEventSource.WebApi,
					Action = LogEventAction.StartSecureErase,
					TenantId = callerInfo.tenantId,
					Uri = httpCallerInfo.Uri,
					ResourceId = endpointId,
					ResourceName = LogEventAction.StartSecureErase.ToString(),
					ResourceType = LogResourceType.ENDPOINT,
					CallerId = callerInfo.userId,
					CallerName = callerInfo.userName,
					CallerIpAddress = httpCallerInfo.CallerIPAddress,
					CallerUserAgent = httpCallerInfo.CallerUserAgent,
					Event = $"{"Start Secure Erase"}",
					ExecutionStartTimeUtc = execTimeStartUtc,
					ExecutionEndTimeUtc = DateTime.UtcNow,
				});
				// Success is 204 with no body; every other status goes through the shared mapper.
				return status == RemoteEraseStatus.Ok ? StatusCode(HttpStatusCode.NoContent) : MapStatusCodeToHttpActionResult(status);
			}
			catch (Exception ex)
			{
				WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure starting secure erase " + endpointId);
				return InternalServerError();
			}
		}


		/// <summary>
		/// Modify Boot settings of an endpoint -> clear Secure Erase
		/// </summary>
		[Route("{endpointId?}/clear")]
		[HttpPost]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.EndpointGroupsCreator, RolesRepository.RoleEnum.EndpointGroupsUser)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.EndpointManager)]
		[ResponseType(typeof(RemoteEraseStatus))]
		public async Task<IHttpActionResult> ClearSecureErase(string endpointId = null)
		{
			// Here the start stamp is taken before validation, so the audited duration includes
			// the id check.
			DateTime execTimeStartUtc = DateTime.UtcNow;
			if (!_emaUtils.IsValidEndpointId(endpointId))
			{
				return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());
			}

			IIdentity identity = RequestContext.Principal.Identity;
			CallerUserInfo callerInfo = _callerInfoHelper.GetCallerUserInfo(identity);
			HttpCallerInfo httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

			try
			{
				RemoteEraseStatus status = await _remoteEraseRepository.ClearErase(callerInfo, endpointId);
				// A failed clear returns before the audit call, so only successful clears leave an
				// audit entry.
				if (status != RemoteEraseStatus.Ok)
				{
					return MapStatusCodeToHttpActionResult(status);
				}

				await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
				{
					Source = LogEventSource.WebApi,
					Action = LogEventAction.ResetBootSettings,
					TenantId = callerInfo.tenantId,
					Uri = httpCallerInfo.Uri,
					ResourceId = endpointId,
					ResourceName = LogEventAction.ResetBootSettings.ToString(),
					ResourceType = LogResourceType.ENDPOINT,
					CallerId = callerInfo.userId,
					CallerName = callerInfo.userName,
					CallerIpAddress = httpCallerInfo.CallerIPAddress,
					CallerUserAgent = httpCallerInfo.CallerUserAgent,
					Event = $"{"Clear BootSettings"}",
					ExecutionStartTimeUtc = execTimeStartUtc,
					ExecutionEndTimeUtc = DateTime.UtcNow,
				});
				return StatusCode(HttpStatusCode.NoContent);
			}
			catch (Exception ex)
			{
				WebApiLogger.GetNLogger(callerInfo.userId).Error(ex, "Unexpected failure getting Secure Erase status of an endpoint " + endpointId);
				return InternalServerError();
			}
		}

		/// <summary>
		/// Converts a repository status into an HTTP result. Device and state problems become 400
		/// with a specific error code, missing access becomes 403 and an unknown endpoint becomes
		/// 404. Firmware-not-ready and user-consent conflicts become 409. Any value not listed,
		/// including Ok if it were passed in, falls to 500. For example, FwNotReady yields 409
		/// carrying FW_NOT_READY_409.
		/// </summary>
		protected IHttpActionResult MapStatusCodeToHttpActionResult(RemoteEraseStatus statusCode)
		{
			switch (statusCode)
			{
				case RemoteEraseStatus.InvalidEndpointId:
					return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINTID_PARAMETER_INVALID_400).ToString());

				case RemoteEraseStatus.UserWithoutAccess:
					return StatusCode(HttpStatusCode.Forbidden);

				case RemoteEraseStatus.AmtNotPresent:
					return BadRequest(ExtendedError.Create(ErrorCode.AMT_NOT_SUPPORTED_400).ToString());

				case RemoteEraseStatus.NotFound:
					return NotFound();

				case RemoteEraseStatus.FwNotReady:
					// CreateErrorResponse is built from the current Request, so this mapper is
					// meant to run only inside an action that has a live request.
					return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.FW_NOT_READY_409).ToString()));

				case RemoteEraseStatus.BadProvisioningState:
					return BadRequest(ExtendedError.Create(ErrorCode.BAD_PROVISIONING_STATE_400).ToString());

				case RemoteEraseStatus.NotRoutable:
					return BadRequest(ExtendedError.Create(ErrorCode.ENDPOINT_NOT_ROUTABLE_400).ToString());

				case RemoteEraseStatus.RseFailed:
					return BadRequest(ExtendedError.Create(ErrorCode.START_OPERATION_FAILED_400).ToString());

				case RemoteEraseStatus.UserConsentConflict:
					return ResponseMessage(Request.CreateErrorResponse(HttpStatusCode.Conflict, ExtendedError.Create(ErrorCode.USER_CONSENT_CONFLICT_409).ToString()));

				case RemoteEraseStatus.FeatureNotSupported:
					return BadRequest(ExtendedError.Create(ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400).ToString());

				case RemoteEraseStatus.ServiceNotAllowed:
					// ServiceNotAllowed is reported with the power-operation error code.
					return BadRequest(ExtendedError.Create(ErrorCode.POWER_OP_NOT_SUPPORTED_400).ToString());

				default:
					return InternalServerError();
			}
		}
	}
}
