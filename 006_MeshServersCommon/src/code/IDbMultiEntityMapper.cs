/*
 * Hook for custom mapping across a whole DataSet, which can span several tables.
 */
using System.Data;

namespace MeshServersCommon.code
{
    public interface IDbMultiEntityMapper
    {
        void PerformCustomMultiEntityMapping(DataSet dataSet);
    }
}
