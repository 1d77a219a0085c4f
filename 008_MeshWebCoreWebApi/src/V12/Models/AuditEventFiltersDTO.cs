namespace MeshWebCore.WebApi.V12.Models
{
    using static MeshServersCommon.MeshDatabase;
    using System;
    /// <summary>
    ///     The filters that can be passed with the request
    /// </summary>
    public class AuditEventFiltersDTO
    {
        /// <summary>
        /// Resource Name for which the log has to be searched
        /// </summary>
        public string ResourceName { get; set; }

        /// <summary>
        /// Resource identifier for which the log has to be searched
        /// </summary>
        public string ResourceID { get; set; }

        /// <summary>
        /// Caller name of the
        /// </summary>
        public string CallerName { get; set; }

        /// <summary>
        /// Caller identifier
        /// </summary>
        public Nullable<Guid> CallerID { get; set; }

        /// <summary>
        /// Log event souce
        /// </summary>
        public Nullable<LogEventSource> LogEventSource { get; set; }

        /// <summary>
        /// Log event actions
        /// </summary>
        public Nullable<LogEventAction> LogEventAction { get; set; }

        /// <summary>
        /// Log resource type
        /// </summary>
        public Nullable<LogResourceType> LogResourceType { get; set; }

        /// <summary>
        /// Start date for the range
        /// </summary>
        public Nullable<DateTime> StartDate { get; set; }

        /// <summary>
        /// End date for the range
        /// </summary>
        public Nullable<DateTime> EndDate { get; set; }

        /// <summary>
        /// Tenant identifier for the logs
        /// </summary>
        public Nullable<Guid> TenantID { get; set; }

        /// <summary>
        /// Source identifier for the log
        /// </summary>
        public int SourceId { get; set; }
    }
}
