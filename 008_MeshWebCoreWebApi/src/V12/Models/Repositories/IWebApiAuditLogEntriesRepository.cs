/*
 * Declares a single sink that persists one WebApiAuditLogEntry per call.
 */
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IWebApiAuditLogEntriesRepository
    {
        void SaveAuditLogEntry(WebApiAuditLogEntry entry);
    }
}
