/*
 * Maps field names to SQL types with an optional maximum length.
 */
using System.Collections.Generic;
using System.Data;

namespace MeshServersCommon.code
{
    public struct SqlDataRecordMetaData
    {
        public SqlDbType DbType;
        /// <summary>
        /// Nullable, so a field can carry no length at all.
        /// </summary>
        public long? MaxFieldLength;
    }

    public interface ISqlDataRecordMapper
    {
        Dictionary<string, SqlDataRecordMetaData> GetDbTypes();
    }
}
