/*
 * Carries the audit log enum and date filters as nullable values. The empty constructor leaves
 * every property null, so a filter that is not supplied stays null.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    using static MeshServersCommon.MeshDatabase;
    using System;
    /// <summary>
    ///     Validation object for Audit log enum filters 
    /// </summary>
    public class AuditLogEnumValidationDto
    {
        public Nullable<LogEventSource> EventSource { get; set; }
        public Nullable<LogEventAction> EventAction { get; set; }
        public Nullable<LogResourceType> ResourceType { get; set; }
        public Nullable<DateTime> StartDate { get; set; }
        public Nullable<DateTime> EndDate { get; set; }

        public AuditLogEnumValidationDto()
        {
        }
    }
}
