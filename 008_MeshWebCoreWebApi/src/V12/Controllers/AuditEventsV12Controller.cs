using static MeshServersCommon.code.Globals;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// API Controller class for audit events
    /// </summary>
    [RouteMultiPrefix("api/v12/auditEvents")]
    public class AuditEventsV12Controller : ApiController
    {
        /// <summary>
        /// Reads and filters audit entries. Only the Administrator and Auditor roles with admin
        /// scope reach this controller.
        /// </summary>
        private readonly IAuditEventsRepository _auditEventsRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;
        public AuditEventsV12Controller(IAuditEventsRepository auditEventsRepository, ICallerInfoHelper callerInfoHelper)
        {
            _auditEventsRepository = auditEventsRepository;
            _callerInfoHelper = callerInfoHelper;
        }

        /// <summary>
        /// Gets a list of audit events
        /// </summary>
        /// <param name="resourceName">NAme of the resource for filtering</param>
        /// <param name="resourceId">Id of the resource for filtering</param>
        /// <param name="callerName">Name of the caller for filtering</param>
        /// <param name="callerId">Id of the caller for filtering</param>
        /// <param name="source">Source of the log, one of EndpointSetting, EndpointWiFi, WindowsKms, Alarm Clock, EndpointControls, EndpointPowerPolicy</param>
        /// <param name="action">Action of the log, one of Create, Change, Lock, Unlock, Remove, Set, Unset, Cancel</param>
        /// <param name="resourceType">TYpe of the log, one of LogResourceType, Endpoint, EndpointGroup, EndpointGroupLinkage, EnterpriseAssistantDeployment, EnterpriseAssistantDeviceInstall</param>
        /// <param name="startDateTime">Start DateTime for filtering</param>
        /// <param name="endDateTime">End DateTime for filtering</param>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(IEnumerable<AuditEvent>))]
        [Obsolete]
        public async Task<IHttpActionResult> GetAuditEvents(string resourceName = null, string resourceId = null, string callerName = null, Guid? callerId = null,
       string source = null, string action = null, string resourceType = null, string startDateTime = null, string endDateTime = null)
        {
            // Any exception from validation is treated as bad input. Whichever parameter failed,
            // the client gets SEARCHTYPE_PARAMETER_INVALID.
            AuditLogEnumValidationDto validatedAuditLog;
            try
            {
                validatedAuditLog = _auditEventsRepository.ValidateEnumAndDateTimeValue(source, action, resourceType, startDateTime, endDateTime);
            }
            catch (Exception)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.SEARCHTYPE_PARAMETER_INVALID_400).ToString());
            }

            // Only checked when both dates are given. Equal dates pass, and a single bound is left
            // open-ended.
            if (validatedAuditLog.StartDate != null && validatedAuditLog.EndDate != null && validatedAuditLog.StartDate > validatedAuditLog.EndDate)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDDATE_PARAMETER_INVALID_400).ToString());
            }

            // Resolved after input validation, so malformed queries are rejected without a caller
            // lookup.
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // Auditor callers pass no tenant id. Every other role filters by its own tenant
                // id.
                var tenantIdForFilters = userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator
                  ? null
                  : (Guid?)userInfo.tenantId;

                // Text filters are trimmed, so " pc1 " matches "pc1". Omitted filters stay null.
                var auditEventFilterDto = new AuditEventFiltersDTO
                {
                    ResourceName = resourceName?.Trim(),
                    ResourceID = resourceId?.Trim(),
                    CallerName = callerName?.Trim(),
                    CallerID = callerId,
                    LogEventAction = validatedAuditLog.EventAction,
                    LogEventSource = validatedAuditLog.EventSource,
                    LogResourceType = validatedAuditLog.ResourceType,
                    StartDate = validatedAuditLog.StartDate,
                    EndDate = validatedAuditLog.EndDate,
                    TenantID = tenantIdForFilters
                };

                var result = await _auditEventsRepository.GetAuditEventLogList(auditEventFilterDto, userInfo);
                WebApiLogger.GetNLogger(userInfo.userId).Debug($"Returning Audit Log to user {userInfo.userName}.");

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Unlike the consent controller, this logs the whole exception, including the
                // stack trace.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, $"The user {userInfo.userName} had an Unexpected failure getting Audit Events log.");
                return InternalServerError();
            }
        }
    }
}
