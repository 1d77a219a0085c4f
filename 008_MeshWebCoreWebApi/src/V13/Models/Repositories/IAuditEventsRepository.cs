/*
 * Declares an asynchronous audit log read filtered for a caller, plus a check that takes the raw
 * string filters and dates and returns a validation DTO.
 */
using MeshServersCommon.code;
using MeshWebCore.WebApi.Helpers;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAuditEventsRepository
    {
        Task<List<AuditEvent>> GetAuditEventLogList(AuditEventFiltersDTO auditEventInput, CallerUserInfo callerUserInfo);
        AuditLogEnumValidationDto ValidateEnumAndDateTimeValue(string source, string action, string resourceType, string startDate, string endDate);
    }
}
