/*
 * Returns the audit events that match optional query filters. The repository first parses the
 * source, action and resource type names and the two date strings, and a start later than the end
 * is rejected. The parsed values, trimmed text filters and a tenant id are then put into a filter
 * DTO, which goes to the repository together with the caller's info. Only a GlobalAdministrator's
 * own tenant id is placed in the filter; other callers send null.
 */
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Repositories;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using AuditEventFiltersDTO = MeshWebCore.WebApi.V12.Models.AuditEventFiltersDTO;


namespace MeshWebCore.WebApi.Controllers
{
    /// <summary>
    /// Audit Events controller.
    /// </summary>
    [RouteMultiPrefix("api/v14/auditEvents")]
    [RouteMultiPrefix("api/latest/auditEvents")]
    public class AuditEventsController : ApiController
    {
        private readonly IAuditEventsRepository _auditEventsRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;

        /// <summary>
        /// Constructs an instance of <see cref="AuditEventsController"/> class
        /// </summary>
        /// <param name="auditEventsRepository">The auditEvents repository.</param>
        /// <param name="callerInfoHelper">The caller info helper.</param>
        public AuditEventsController(IAuditEventsRepository auditEventsRepository, ICallerInfoHelper callerInfoHelper)
        {
            _auditEventsRepository = auditEventsRepository;
            _callerInfoHelper = callerInfoHelper;
        }

        /// <summary>
        /// Gets all audit events available.
        /// </summary>
        /// <param name="resourceName">User resource name</param>
        /// <param name="resourceId">User resource id</param>
        /// <param name="callerName">Caller Name, ex: Admin</param>
        /// <param name="callerId">Caller Id, ex: 06665292-74c1-4294-85f4-c49bf029a80c</param>
        /// <param name="source">Log Event Source, ex:Devops, Intervention</param>
        /// <param name="resourceType">Log Resource Type, ex:Device, User</param>
        /// <param name="action">Log Event Action, ex:Add_User, Login</param>
        /// <param name="startDateTime">Start Date</param>
        /// <param name="endDateTime">End Date</param>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(IEnumerable<AuditEvent>))]
        public async Task<IHttpActionResult> GetAuditEvents(string resourceName = null, string resourceId = null, string callerName = null, Guid? callerId = null,
            string source = null, string action = null, string resourceType = null, string startDateTime = null, string endDateTime = null)
        {

            // Any exception from parsing, whether from an enum name or a date, yields the same
            // SEARCHTYPE 400 error.
            AuditLogEnumValidationDto auditLogEnums;
            try
            {
                auditLogEnums = _auditEventsRepository.ValidateEnumAndDateTimeValue(source, action, resourceType, startDateTime, endDateTime);
            }
            catch (Exception)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.SEARCHTYPE_PARAMETER_INVALID_400).ToString());
            }
            // The order check runs only when both dates are given; equal start and end dates pass.
            if (auditLogEnums.StartDate != null && auditLogEnums.EndDate != null && auditLogEnums.StartDate > auditLogEnums.EndDate)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.ENDDATE_PARAMETER_INVALID_400).ToString());
            }
            // The caller is looked up only after validation succeeds, so malformed requests fail
            // before the identity is read.
            CallerUserInfo userInfo = this._callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // A GlobalAdministrator gets its own tenant id in the filter, while every other
                // role gets null; the caller info passed alongside lets the repository apply its
                // own scoping.
                Guid? tenantId = userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator
                    ? userInfo.tenantId : null;

                // Trim leaves null filters as null and turns whitespace-only ones into empty
                // strings.
                var auditEventfilter = new AuditEventFiltersDTO
                {
                    ResourceName = resourceName?.Trim(),
                    ResourceID = resourceId?.Trim(),
                    CallerName = callerName?.Trim(),
                    CallerID = callerId,
                    LogEventAction = auditLogEnums.EventAction,
                    LogEventSource = auditLogEnums.EventSource,
                    LogResourceType = auditLogEnums.ResourceType,
                    StartDate = auditLogEnums.StartDate,
                    EndDate = auditLogEnums.EndDate,
                    TenantID = tenantId
                };
                // The caller info goes with the filter, so the results may depend on the caller as
                // well as on the filter values.
                List<AuditEvent> resList = await _auditEventsRepository.GetAuditEventLogList (auditEventfilter, userInfo);
                WebApiLogger.GetNLogger(userInfo.userId).Debug("Returning Audit Log to user " + userInfo.userName + ".");
                return Ok(resList);
            }
            catch (Exception ex)
            {
                // Any repository or logging failure is logged with the user name and returned as a
                // 500 with no details.
                WebApiLogger.GetNLogger(userInfo.userId).Error(ex, "The user " + userInfo.userName + " had an Unexpected failure getting Audit Events log.");
                return InternalServerError();
            }
        }
    }
}
