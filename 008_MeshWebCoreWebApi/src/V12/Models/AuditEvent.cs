namespace MeshWebCore.WebApi.V12.Models
{
    using static MeshServersCommon.MeshDatabase;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System;
    /// <summary>
    /// Audit event class
    /// </summary>
    public class AuditEvent
    {
        /// <summary>
        /// Audit event identifier
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Time stamp for event - last change to record
        /// </summary>
        public Nullable<DateTime> Timestamp { get; set; }

        /// <summary>
        /// Source of the audit info
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Nullable<LogEventSource> Source { get; set; }

        /// <summary>
        /// The requested action
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Nullable<LogEventAction> Action { get; set; }

        /// <summary>
        /// Request URI
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// Tenant owning the resource 
        /// </summary>
        public Nullable<Guid> TenantId { get; set; }

        /// <summary>
        /// Id of the resource from the event source
        /// </summary>
        public string ResourceId { get; set; }

        /// <summary>
        /// Name of the resource from the event source
        /// </summary>
        public string ResourceName { get; set; }

        /// <summary>
        /// Type of the resource from the event source
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Nullable<LogResourceType> ResourceType { get; set; }

        /// <summary>
        /// The Id of the caller, could be as endpoint or any account
        /// </summary>
        public Nullable<Guid> CallerId { get; set; }

        /// <summary>
        /// The name of the caller, could be as endpoint or any account
        /// </summary>
        public string CallerName { get; set; }

        /// <summary>
        /// The IP address of the caller, could be as endpoint or any account
        /// </summary>
        public string CallerIpAddress { get; set; }

        /// <summary>
        /// User agent of the caller, could be as endpoint or any account
        /// </summary>
        public string CallerUserAgent { get; set; }

        /// <summary>
        /// A serialized string of the request body to the event
        /// </summary>
        public string Event { get; set; }

        /// <summary>
        /// Time of the operation execution in msec
        /// </summary>
        public Nullable<int> ExecutionDurationInMsec { get; set; }
    }
}
