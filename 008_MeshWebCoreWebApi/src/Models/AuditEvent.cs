/*
 * Audit log entry, plus a DTO holding optional filter values: event source, action, resource type
 * and a start and end date. Nearly every field of the entry is nullable, so a partial event can
 * still be represented.
 */
using static MeshServersCommon.MeshDatabase;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class AuditEvent
    {
        public Guid Id { get; set; }
        public DateTime? Timestamp { get; set; }
        /// <summary>
        /// StringEnumConverter writes the enum member name instead of its number and reads names
        /// back on deserialization; the same applies to Action and ResourceType.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public LogEventSource? Source { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public LogEventAction? Action { get; set; }
        public string Uri { get; set; }
        public Guid? TenantId { get; set; }
        public string ResourceId { get; set; }
        public string ResourceName { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public LogResourceType? ResourceType { get; set; }
        public Guid? CallerId { get; set; }
        public string CallerName { get; set; }
        public string CallerIpAddress { get; set; }
        public string CallerUserAgent { get; set; }
        public string Event { get; set; }
        /// <summary>
        /// Execution time in milliseconds, null when not measured.
        /// </summary>
        public int? ExecutionDurationInMsec { get; set; }
    }

    public class AuditLogEnumValidationDto
    {
        public LogEventSource? EventSource { get; set; }
        public LogEventAction? EventAction { get; set; }
        public LogResourceType? ResourceType { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
