/*
 * Describes a table-valued parameter row. AddRemoveItem carries int, string, binary and bit
 * columns and reports each column's SQL type and length through one static name-to-metadata map.
 * The keys come from nameof, so renaming a field keeps its key in step.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.SqlServer.Server;

namespace MeshServersCommon.code.DB.UDT
{
    public class TableTypes
    {
        public sealed class AddRemoveItem : ISqlDataRecordMapper
        {
            public int IntValue;
            public string StringValue;
            public byte[] BinaryValue;
            public bool Action;

            /// <summary>
            /// Built once and shared by every instance: BinaryValue is fixed-length Binary(32), and
            /// StringValue is NVarChar with SqlMetaData.Max, meaning NVARCHAR(MAX).
            /// </summary>
            private static readonly Dictionary<string, SqlDataRecordMetaData> DbTypes =
                new Dictionary<string, SqlDataRecordMetaData>
                {
                    {
                        nameof(IntValue), new SqlDataRecordMetaData
                        {
                            DbType = SqlDbType.Int,
                        }
                    },
                    {
                        nameof(BinaryValue), new SqlDataRecordMetaData
                        {
                            DbType = SqlDbType.Binary,
                            MaxFieldLength = 32
                        }
                    },
                    {
                        nameof(Action), new SqlDataRecordMetaData
                        {
                            DbType = SqlDbType.Bit
                        }
                    },
                    {
                        nameof(StringValue), new SqlDataRecordMetaData
                        {
                            DbType = SqlDbType.NVarChar,
                            MaxFieldLength = SqlMetaData.Max
                        }
                    }
                };

            /// <summary>
            /// Returns the shared dictionary itself, so a caller that changes it changes the
            /// metadata for every AddRemoveItem.
            /// </summary>
            public Dictionary<string, SqlDataRecordMetaData> GetDbTypes()
            {
                return DbTypes;
            }
        }
    }
}
