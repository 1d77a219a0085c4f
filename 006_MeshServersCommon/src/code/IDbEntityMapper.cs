/*
 * Hook for custom mapping of one DataRow.
 */
using System.Data;

namespace MeshServersCommon.code
{
    public interface IDbEntityMapper
    {
        void PerformCustomMapping(DataRow row);
    }
}
