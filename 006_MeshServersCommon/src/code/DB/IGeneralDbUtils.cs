/*
 * Database housekeeping entry point that takes an audit log retention period in days.
 */
namespace MeshServersCommon.code.DB
{
    public interface IGeneralDbUtils
    {
        void PerformCleanup(int auditLogRetentionPeriodInDays);
    }
}
