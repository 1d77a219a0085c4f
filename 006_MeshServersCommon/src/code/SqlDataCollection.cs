/*
 * A list of row objects that can also be enumerated as SqlDataRecord rows, one of the forms
 * ADO.NET accepts as a table-valued parameter value. Column names, order and count come from
 * reflection over the element's public members. Each column's SQL type and optional maximum length
 * come from RecordsDefinition, looked up by member name.
 */
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using Microsoft.SqlServer.Server;

namespace MeshServersCommon.code
{
    public class SqlDataCollection<T> : List<T>, IEnumerable<SqlDataRecord> where T : class, new()
    {
        /// <summary>
        /// When true, columns come from the public properties of the first element's runtime type;
        /// when false, they come from the public fields of T.
        /// </summary>
        public bool HostsAnonymousObjects { get; set; }


        public Dictionary<string, SqlDataRecordMetaData> RecordsDefinition { get; set; }
        public SqlDataCollection(Dictionary<string, SqlDataRecordMetaData> dictionary)
        {
            RecordsDefinition = dictionary;
        }

        /// <summary>
        /// Enumerating an empty collection with HostsAnonymousObjects set throws, since base[0]
        /// does not exist. A member name missing from RecordsDefinition throws
        /// KeyNotFoundException.
        /// </summary>
        System.Collections.Generic.IEnumerator<SqlDataRecord> System.Collections.Generic.IEnumerable<SqlDataRecord>.GetEnumerator()
        {
            List<SqlMetaData> metaData = new List<SqlMetaData>();

            if (HostsAnonymousObjects)
            {
                //Anonymous Object
                PropertyInfo[] properties = base[0].GetType().GetProperties();
                foreach (PropertyInfo prop in properties)
                {

                    if (RecordsDefinition[prop.Name].MaxFieldLength.HasValue)
                        metaData.Add(new SqlMetaData(prop.Name, RecordsDefinition[prop.Name].DbType,
                            RecordsDefinition[prop.Name].MaxFieldLength.Value));
                    else
                        metaData.Add(new SqlMetaData(prop.Name, RecordsDefinition[prop.Name].DbType));
                }

                // One SqlDataRecord is reused for every row and overwritten before each yield, so
                // a consumer must read each record before moving to the next.
                SqlDataRecord records = new SqlDataRecord(metaData.ToArray());
                foreach (var record in this)
                {
                    for (int fieldOrdinal = 0; fieldOrdinal < properties.Length; fieldOrdinal++)
                    {
                        records.SetValue(fieldOrdinal, properties[fieldOrdinal].GetValue(record, null));
                    }
                    yield return records;
                }
            }
            else
            {
                //POCO
                FieldInfo[] fields = typeof(T).GetFields();
                foreach (FieldInfo field in fields)
                {
                    if (RecordsDefinition[field.Name].MaxFieldLength.HasValue)
                        metaData.Add(new SqlMetaData(field.Name, RecordsDefinition[field.Name].DbType,
                            RecordsDefinition[field.Name].MaxFieldLength.Value));
                    else
                        metaData.Add(new SqlMetaData(field.Name, RecordsDefinition[field.Name].DbType));
                }

                SqlDataRecord records = new SqlDataRecord(metaData.ToArray());
                foreach (var record in this)
                {
                    for (int fieldOrdinal = 0; fieldOrdinal < fields.Length; fieldOrdinal++)
                    {
                        var val = fields[fieldOrdinal].GetValue(record);
                        // Enum field values are converted to their underlying integer type before
                        // SetValue, while the property path does no such conversion.
                        if (fields[fieldOrdinal].FieldType.IsEnum)
                            val = System.Convert.ChangeType(val, val.GetType().GetEnumUnderlyingType());

                        records.SetValue(fieldOrdinal, val);
                    }
                    yield return records;
                }
            }
        }




    }
}
