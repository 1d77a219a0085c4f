/*
 * Declares one synchronous operation that saves a WebApiAuditLogEntry.
 */
namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IWebApiAuditLogEntriesRepository
    {
        void SaveAuditLogEntry(WebApiAuditLogEntry entry);
    }
}
