// Stand-in for Microsoft SQL Server: one result set read from PostgreSQL, sent as COLMETADATA and ROW tokens.
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace SqlServer
{
    public class ResultSet
    {
        public List<string> Names { get; } = new List<string>();
        public List<TdsType> Types { get; } = new List<TdsType>();
        public List<object[]> Rows { get; } = new List<object[]>();

        /// <summary>Reads every row of the reader's current result. Column names are given back the
        /// spelling they have in the caller's text where it names them (PostgreSQL folds them to lower case).
        /// A smallint column named in tinyints is sent as tinyint.</summary>
        public static ResultSet Read(DbDataReader reader, IDictionary<string, string> spellings, ISet<string> tinyints)
        {
            var set = new ResultSet();
            var fieldTypes = new List<Type>();
            var typeNames = new List<string>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var name = reader.GetName(i) == "?column?" ? "" : reader.GetName(i);
                set.Names.Add(spellings != null && spellings.TryGetValue(name, out var spelled) ? spelled : name);
                fieldTypes.Add(reader.GetFieldType(i));
                typeNames.Add(fieldTypes[i] == typeof(short) && tinyints.Contains(name) ? "tinyint" : reader.GetDataTypeName(i));
            }

            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }

                set.Rows.Add(row);
            }

            for (var i = 0; i < fieldTypes.Count; i++)
            {
                set.Types.Add(ColumnType(fieldTypes[i], typeNames[i], set.Rows, i));
            }

            return set;
        }

        private static TdsType ColumnType(Type type, string typeName, List<object[]> rows, int column)
        {
            if (type == typeof(int)) return TdsType.Of(TdsType.IntN, 4);
            if (type == typeof(short)) return TdsType.Of(TdsType.IntN, typeName == "tinyint" ? 1 : 2);
            if (type == typeof(long)) return TdsType.Of(TdsType.IntN, 8);
            if (type == typeof(byte)) return TdsType.Of(TdsType.IntN, 1);
            if (type == typeof(bool)) return TdsType.Of(TdsType.BitN, 1);
            if (type == typeof(double)) return TdsType.Of(TdsType.FltN, 8);
            if (type == typeof(float)) return TdsType.Of(TdsType.FltN, 4);
            if (type == typeof(Guid)) return TdsType.Of(TdsType.Guid, 16);
            if (type == typeof(DateTimeOffset)) return TdsType.Of(TdsType.DateTimeOffsetN, 0, 0, 7);
            if (type == typeof(TimeSpan)) return TdsType.Of(TdsType.TimeN, 0, 0, 7);
            if (type == typeof(DateTime))
            {
                if (typeName == "date") return TdsType.Of(TdsType.DateN, 3);

                // SQL Server's datetime (what GETUTCDATE() gives and SqlDataReader.GetSqlDateTime reads)
                // unless a value is outside its range.
                var min = new DateTime(1753, 1, 1);
                foreach (var row in rows)
                {
                    if (row[column] is DateTime d && d < min) return TdsType.Of(TdsType.DateTime2N, 0, 0, 7);
                }

                return TdsType.Of(TdsType.DateTimN, 8);
            }
            if (type == typeof(decimal))
            {
                // Unconstrained numeric has no scale of its own: the widest one among the values is taken.
                byte scale = 0;
                foreach (var row in rows)
                {
                    if (row[column] is decimal d) scale = Math.Max(scale, (byte)((decimal.GetBits(d)[3] >> 16) & 0xFF));
                }

                return TdsType.Of(TdsType.DecimalN, 17, 38, scale);
            }

            var binary = type == typeof(byte[]);
            var longest = 0;
            foreach (var row in rows)
            {
                if (row[column] == null) continue;
                if (binary)
                {
                    longest = Math.Max(longest, ((byte[])row[column]).Length);
                }
                else
                {
                    row[column] = TdsType.ToText(row[column]);
                    longest = Math.Max(longest, ((string)row[column]).Length * 2);
                }
            }

            return TdsType.Of(binary ? TdsType.BigVarBinary : TdsType.NVarChar, longest > 8000 ? 0xFFFF : 8000);
        }

        public void Write(TdsWriter w)
        {
            w.Byte(0x81);
            w.UShort(Names.Count);
            for (var i = 0; i < Names.Count; i++)
            {
                w.UInt(0);
                w.UShort(0x0001);
                Types[i].WriteInfo(w);
                w.BVarChar(Names[i]);
            }

            foreach (var row in Rows)
            {
                w.Byte(0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    Types[i].WriteValue(w, row[i]);
                }
            }
        }
    }
}
