/*
 * Server event log entry as exposed by the API, pairing the event source and action with the
 * caller, the caller's address and agent, the affected resource, and a message.
 */
using static WebTools;
using System;

namespace MeshWebCore.WebApi.Models
{
    public class ServerEvent
    {
        public DateTime Time { get; set; }

        /// <summary>
        /// LogEventSource and LogEventAction are nested in WebTools and reach this file through the
        /// using static import.
        /// </summary>
        public LogEventSource Source { get; set; }

        public Guid? Entity { get; set; }

        public LogEventAction Action { get; set; }

        public int Argument { get; set; }

        public byte[] ArgumentId { get; set; }

        public string ArgExtra { get; set; }

        public Guid? TenantId { get; set; }

        public string Uri { get; set; }

        public string ResourceId { get; set; }

        public string ResourceType { get; set; }

        public string ResourceName { get; set; }

        public Guid? CallerId { get; set; }

        public string CallerName { get; set; }

        public string CallerIpAddress { get; set; }

        public string CallerUserAgent { get; set; }

        public string Event { get; set; }

        public string Message { get; set; }

        public string UserName { get; set; }

        public string ComputerName { get; set; }

        public Guid Id { get; set; }
    }
}
