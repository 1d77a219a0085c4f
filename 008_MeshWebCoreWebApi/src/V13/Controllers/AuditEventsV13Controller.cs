/*
 * Serves a filtered query of audit events over HTTP GET for callers that pass the role and scope
 * filters. The source, action, resource type and date strings first go to the repository's
 * validation call, which turns them into typed values; any exception there becomes a 400. A start
 * date later than the end date also gets a 400. The typed values, the trimmed text filters and the
 * caller's info then go to the repository's list query, whose result is returned as 200. Any
 * failure in that query is logged under the caller's id and returned as 500.
 */
namespace MeshWebCore.WebApi.V13.Controllers
{
    using static MeshServersCommon.code.Globals;
    using MeshServersCommon.UserRoleSystem.Repositories;
    using MeshWebCore.WebApi.Filters;
    using MeshWebCore.WebApi.Helpers;
    using MeshWebCore.WebApi.Loggers;
    using MeshWebCore.WebApi.V13.Models;
    using MeshWebCore.WebApi.V13.Models.Repositories;
    using System;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Description;

    [RouteMultiPrefix("api/v13/auditEvents")]
    public class AuditEventsV13Controller : ApiController
    {
        #region Constructor

        /// <summary>
        /// The same repository both validates the raw strings and runs the query, so the query only
        /// ever receives values that validation has already converted.
        /// </summary>
        private readonly IAuditEventsRepository _auditEventsRepository;
        private readonly ICallerInfoHelper _callerInfoHelper;

        public AuditEventsV13Controller(
            IAuditEventsRepository auditEventsRepository,
            ICallerInfoHelper callerInfoHelper)
        {
            _auditEventsRepository = auditEventsRepository;
            _callerInfoHelper = callerInfoHelper;
        }

        #endregion
        #region Service Methods

        /// <summary>
        /// An empty route template binds this action to the prefix itself, and every filter is an
        /// optional query-string value.
        /// </summary>
        [Route("")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(
            RolesRepository.RoleEnum.TenantAdministrator,
            RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(System.Collections.Generic.IEnumerable<AuditEvent>))]
        public async Task<IHttpActionResult> GetAuditEvents(
            string resourceName = null,
            string resourceId = null,
            string callerName = null,
            Guid? callerId = null,
            string source = null,
            string action = null,
            string resourceType = null,
            string startDateTime = null,
            string endDateTime = null)
        {
            AuditLogEnumValidationDto auditEnumValidationDto;
            try
            {
                // Every exception from this call maps to the same SEARCHTYPE error code, even when
                // only a date string is malformed.
                auditEnumValidationDto = _auditEventsRepository.ValidateEnumAndDateTimeValue(
                    source, action, resourceType, startDateTime, endDateTime);
            }
            catch (Exception)
            {
                return BadRequest(ExtendedError
                                        .Create(ErrorCode.SEARCHTYPE_PARAMETER_INVALID_400)
                                        .ToString());
            }

            // The range is checked only when both dates are present, so a one-sided range passes.
            // Equal dates also pass, because only a strictly later start is rejected.
            if (auditEnumValidationDto.StartDate != null &&
                auditEnumValidationDto.EndDate != null &&
                auditEnumValidationDto.StartDate > auditEnumValidationDto.EndDate)
            {
                return BadRequest(ExtendedError
                                        .Create(ErrorCode.ENDDATE_PARAMETER_INVALID_400)
                                        .ToString());
            }

            // This lookup is outside the try block, so an exception here is not turned into the
            // 500 below.
            var userInfo = _callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);
            try
            {
                // A GlobalAdministrator is limited to their own tenant id. Other roles pass a null
                // TenantID, and the caller info also goes to the repository. A value that is only
                // whitespace trims to an empty string, not null.
                AuditEventFiltersDTO auditLogCriteria = new AuditEventFiltersDTO()
                {
                    ResourceName = resourceName?.Trim(),
                    ResourceID = resourceId?.Trim(),
                    CallerName = callerName?.Trim(),
                    CallerID = callerId,
                    LogEventAction = auditEnumValidationDto.EventAction,
                    LogEventSource = auditEnumValidationDto.EventSource,
                    LogResourceType = auditEnumValidationDto.ResourceType,
                    StartDate = auditEnumValidationDto.StartDate,
                    EndDate = auditEnumValidationDto.EndDate,
                    TenantID = userInfo.role == RolesRepository.RoleEnum.GlobalAdministrator ? userInfo.tenantId : null
                };

                // Caller info is passed along with the filters, so the repository can also narrow
                // the results by caller.
                var result = await _auditEventsRepository.GetAuditEventLogList(
                    auditLogCriteria,
                    userInfo);

                WebApiLogger.GetNLogger(userInfo.userId)
                    .Debug("Returning Audit Log to user " + userInfo.userName + ".");

                return Ok(result);
            }
            catch (Exception ex)
            {
                // The full exception is logged with the user name, but the response body carries
                // no details.
                WebApiLogger.GetNLogger(userInfo.userId)
                    .Error(ex, "The user " + userInfo.userName + " had an Unexpected failure getting Audit Events log.");
                return InternalServerError();
            }
        }

        #endregion Service Methods
    }
}
