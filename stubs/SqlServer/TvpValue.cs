// Stand-in for Microsoft SQL Server: the rows of a table-valued parameter, written as the text of an
// array of composite values ({"(1,\"a\")","(2,)"}), which PostgreSQL reads as schema.type[].
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServer
{
    public class TvpValue
    {
        private readonly List<object[]> rows;

        public TvpValue(List<object[]> rows)
        {
            this.rows = rows ?? new List<object[]>();
        }

        public override string ToString()
        {
            var array = new StringBuilder("{");
            foreach (var row in rows)
            {
                var composite = "(" + string.Join(",", row.Select(f => f == null ? "" : "\"" + Escape(PgBackend.PgText(f)) + "\"")) + ")";
                array.Append(array.Length > 1 ? "," : "").Append('"').Append(Escape(composite)).Append('"');
            }

            return array.Append('}').ToString();
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
