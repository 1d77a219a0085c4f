/*
 * Declares saving a single Web API audit log entry.
 */
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IWebApiAuditLogEntriesRepository
    {
        void SaveAuditLogEntry(WebApiAuditLogEntry entry);
    }
}
