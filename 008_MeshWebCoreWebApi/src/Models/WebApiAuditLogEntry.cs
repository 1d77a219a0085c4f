using System;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Audit record of one Web API call. [Required] rejects a null TenantId even though the type
    /// allows null, and rejects empty strings in the required text fields.
    /// </summary>
    public class WebApiAuditLogEntry
    {
        /// <summary>
        /// [Key] makes Id the entity key. Guid.Empty passes validation, so each entry needs a
        /// distinct Id assigned.
        /// </summary>
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// Timestamp of the event
        /// </summary>
        [Required]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// URI of the request
        /// </summary>
        [Required]
        public string Uri { get; set; }

        /// <summary>
        /// ID of the tenant that this event belongs to
        /// </summary>
        [Required]
        public Guid? TenantId { get; set; }

        /// <summary>
        /// ID of the API method that was called
        /// </summary>
        [Required]
        public string ResourceId { get; set; }

        /// <summary>
        /// HTTP Method of the request
        /// </summary>
        [Required]
        public string ResourceName { get; set; }					// Method (Ex. POST GET PUT DELETE)

        /// <summary>
        /// API that was requested
        /// </summary>
        [Required]
        public string ResourceType { get; set; }					// Endpoint (Ex. api/web/<all_functions>)

        /// <summary>
        /// ID of the user that made the request
        /// </summary>
        [Required]
        public Guid CallerId { get; set; }

        /// <summary>
        /// Username that made the request
        /// </summary>
        [Required]
        public string CallerName { get; set; }

        /// <summary>
        /// IP Address that made the request
        /// </summary>
        public string CallerIPAddress { get; set; }					// IP Address

        /// <summary>
        /// User-agent of the HTTP call that made the request
        /// </summary>
        public string CallerUserAgent { get; set; }					// Client Type

        /// <summary>
        /// Response from the backing API route, which usually contains the raw data the route was told by the front-end to return
        /// </summary>
        [Required]
        public string Event { get; set; }								// Response from the backing Endpoint
    }
}
