/*
 * Declares asynchronous filtered audit-event listing for a caller, plus validation of raw string
 * filter values, dates included, into a DTO.
 */
using MeshWebCore.WebApi.Helpers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAuditEventsRepository
    {
        Task<List<AuditEvent>> GetAuditEventLogList(AuditEventFiltersDTO auditEventInput, CallerUserInfo callerUserInfo);
        AuditLogEnumValidationDto ValidateEnumAndDateTimeValue(string source, string action, string resourceType, string startDate, string endDate);
    }
}
