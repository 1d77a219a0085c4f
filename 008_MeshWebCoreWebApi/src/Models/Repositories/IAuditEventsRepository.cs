/*
 * Declares audit event retrieval. A filter DTO and the caller yield the event list asynchronously,
 * and raw string source, action, resource type and date range values are checked and returned as a
 * validation DTO.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Helpers;
using AuditEventFiltersDTO = MeshWebCore.WebApi.V12.Models.AuditEventFiltersDTO;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAuditEventsRepository
    {

        Task<List<AuditEvent>> GetAuditEventLogList(AuditEventFiltersDTO auditEventInput, CallerUserInfo callerUserInfo);
        AuditLogEnumValidationDto ValidateEnumAndDateTimeValue(string source, string action, string resourceType, string startDate, string endDate);
    }
}
