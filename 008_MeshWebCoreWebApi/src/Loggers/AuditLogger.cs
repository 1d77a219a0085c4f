using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using static MeshServersCommon.MeshDatabase;

namespace MeshWebCore.WebApi.Loggers
{
    /// <summary>
    /// Takes HTTP request info and creates an Audit Log entry
    /// </summary>
    public static class AuditLogger
    {
        /// <summary>
        /// Creates an audit log entry from a Web API HTTP request event.
        /// </summary>
        /// <param name="httpRequestMessage">Required.</param>
        /// <param name="callerId">Required.</param>
        /// <param name="callerName">Required.</param>
        /// <param name="resourceId">Required.</param>
        /// <param name="resourceName">Required.</param>
        /// <param name="resourceType">Required.</param>
        /// <param name="tenantId">Optional. Specify null if not applicable.</param>
        /// <param name="auditEvent">Required</param>
        private static WebApiAuditLogEntry CreateLogEntry(HttpRequestMessage httpRequestMessage, Guid callerId, string callerName, string resourceId, string resourceName, LogResourceType resourceType, Guid? tenantId, string auditEvent)
        {
            // This is the only argument that is checked. RequestUri is dereferenced below without
            // a check.
            if (httpRequestMessage == null)
            {
                throw new ArgumentNullException("httpRequestMessage");
            }

            System.Net.Http.Headers.HttpRequestHeaders httpRequestHeaders = httpRequestMessage.Headers;
            System.Collections.Generic.IDictionary<string, object> properties = httpRequestMessage.Properties;
            string callerIPAddress = null;

            //HttpContext.Current is not available for a Web API.
            //However, it sets a property that tells us it is a Web API HttpWrapper object. And then we can get the IP address we need.
            if (properties.ContainsKey("MS_HttpContext"))
            {
                callerIPAddress = ((HttpContextWrapper)httpRequestMessage.Properties["MS_HttpContext"]).Request.UserHostAddress;
            }

            var logEntry = new WebApiAuditLogEntry
            {
                CallerId = callerId,
                CallerName = callerName,
                ResourceId = resourceId,
                ResourceName = resourceName,
                ResourceType = Enum.GetName(typeof(LogResourceType), resourceType),
                TenantId = tenantId,
                Event = auditEvent,
                Uri = httpRequestMessage.RequestUri.PathAndQuery,
                CallerIPAddress = callerIPAddress,
                CallerUserAgent = httpRequestHeaders.UserAgent != null ? httpRequestHeaders.UserAgent.ToString() : null
            };
            return logEntry;
        }

        /// <summary>
        /// Logs a Web API HTTP request event. Returns nothing to allow fire and forget behavior.
        /// This method creates an atomic entry in the database.
        /// </summary>
        /// <param name="httpRequestMessage">Required.</param>
        /// <param name="callerId">Required.</param>
        /// <param name="callerName">Required.</param>
        /// <param name="resourceId">Required.</param>
        /// <param name="resourceName">Required.</param>
        /// <param name="resourceType">Required.</param>
        /// <param name="tenantId">Optional. Specify null if not applicable.</param>
        /// <param name="auditEvent">Required</param>
        public static async Task LogEventAsync(HttpRequestMessage httpRequestMessage, Guid callerId, string callerName, string resourceId, string resourceName, LogResourceType resourceType, Guid? tenantId, string auditEvent)
        {
            // The flag is read on every call. When it is off, nothing is written and the request
            // is not checked, so a null request does not throw.
            if (!WebApiGlobalConfiguration.Singleton.AuditLogEnabled)
            {
                await Task.FromResult<Object>(null); //Suppress warning, otherwise have async signature without await.
                return;
            }
            var entry = CreateLogEntry(httpRequestMessage, callerId, callerName, resourceId, resourceName, resourceType, tenantId, auditEvent);

            // A new repository is made per entry. This path has no await, so the method runs on
            // the caller's thread through the save call.
            var repository = new WebApiAuditLogEntriesRepository();
            repository.SaveAuditLogEntry(entry);
        }

        /// <summary>
        /// Logs a Web API HTTP request event. Returns nothing to allow fire and forget behavior.
        /// This method creates an atomic entry in the database.
        /// </summary>
        /// <param name="httpRequestMessage">Required.</param>
        /// <param name="callerId">Required.</param>
        /// <param name="callerName">Required.</param>
        /// <param name="resourceId">Required.</param>
        /// <param name="resourceName">Required.</param>
        /// <param name="resourceType">Required.</param>
        /// <param name="tenantId">Optional. Specify null if not applicable.</param>
        /// <param name="auditEvent">Required</param>
        public static void LogEvent(HttpRequestMessage httpRequestMessage, Guid callerId, string callerName, string resourceId, string resourceName, LogResourceType resourceType, Guid? tenantId, string auditEvent)
        {
            // Same rules as LogEventAsync: disabled logging returns before any argument is
            // checked.
            if (!WebApiGlobalConfiguration.Singleton.AuditLogEnabled)
            {
                return;
            }
            var entry = CreateLogEntry(httpRequestMessage, callerId, callerName, resourceId, resourceName, resourceType, tenantId, auditEvent);

            var repository = new WebApiAuditLogEntriesRepository();
            repository.SaveAuditLogEntry(entry);
        }

    }
}
