using static MeshServersCommon.MeshDatabase;
using System;

namespace MeshServersCommon.code.Logging
{
    /// <summary>
    /// The relevant information for a log entry that will be saved to the database
    /// </summary>
    public class EmaAuditLogEntry
    {
        /// <summary>
        /// Gets or sets the source.
        /// </summary>
        /// <value>The source.</value>
        public LogEventSource Source { get; set; }

        /// <summary>
        /// Gets or sets the entity.
        /// </summary>
        /// <value>The entity.</value>
        public Guid? Entity { get; set; }

        /// <summary>
        /// Gets or sets the action.
        /// </summary>
        /// <value>The action.</value>
        public LogEventAction Action { get; set; }

        /// <summary>
        /// Gets or sets the argument.
        /// </summary>
        /// <value>The argument.</value>
        public int Argument { get; set; }

        /// <summary>
        /// Gets or sets the argumentid.
        /// </summary>
        /// <value>The argumentid.</value>
        public byte[] ArgumentId { get; set; }

        /// <summary>
        /// Gets or sets the argument extra.
        /// </summary>
        /// <value>The argument extra.</value>
        public string ArgExtra { get; set; }

        /// <summary>
        /// Gets or sets the tenant identifier.
        /// </summary>
        /// <value>The tenant identifier.</value>
        public Guid? TenantId { get; set; }

        /// <summary>
        /// Gets or sets the uri.
        /// </summary>
        /// <value>The uri.</value>
        public string Uri { get; set; }

        /// <summary>
        /// An identifier for the entity involved in the event
        /// </summary>
        public string ResourceId { get; set; }

        /// <summary>
        /// Gets or sets the type of the resource.
        /// </summary>
        /// <value>The type of the resource.</value>
        public LogResourceType ResourceType { get; set; }

        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        /// <value>The name of the resource.</value>
        public string ResourceName { get; set; }

        /// <summary>
        /// Gets or sets the caller identifier.
        /// </summary>
        /// <value>The caller identifier.</value>
        public Guid? CallerId { get; set; }

        /// <summary>
        /// Gets or sets the name of the caller.
        /// </summary>
        /// <value>The name of the caller.</value>
        public string CallerName { get; set; }

        /// <summary>
        /// Gets or sets the caller ip address.
        /// </summary>
        /// <value>The caller ip address.</value>
        public string CallerIpAddress { get; set; }

        /// <summary>
        /// Gets or sets the caller user agent.
        /// </summary>
        /// <value>The caller user agent.</value>
        public string CallerUserAgent { get; set; }

        /// <summary>
        /// Gets or sets the event.
        /// </summary>
        /// <value>The event.</value>
        public string Event { get; set; }

        /// <summary>
        /// Gets or sets the execution start time UTC.
        /// </summary>
        /// <value>The execution start time UTC.</value>
        public DateTime? ExecutionStartTimeUtc { get; set; }

        /// <summary>
        /// Gets or sets the execution end time UTC.
        /// </summary>
        /// <value>The execution end time UTC.</value>
        public DateTime? ExecutionEndTimeUtc { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EmaAuditLogEntry" /> class.
        /// </summary>
        public EmaAuditLogEntry()
        {
            Entity = null;
            ArgumentId = null;
            TenantId = null;
            // Every non-nullable member keeps its type default, so only ResourceType gets an
            // explicit starting value.
            ResourceType = LogResourceType.DEFAULT;
            CallerId = null;
            ExecutionStartTimeUtc = null;
            ExecutionEndTimeUtc = null;
        }
    }
}
