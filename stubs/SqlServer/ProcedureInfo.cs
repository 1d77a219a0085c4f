// Stand-in for Microsoft SQL Server: what PostgreSQL's catalog says of the function that stands for a stored procedure.
using System.Collections.Generic;

namespace SqlServer
{
    public class ProcedureInfo
    {
        public string Schema { get; set; }
        public string Name { get; set; }

        /// <summary>RETURNS SETOF refcursor: each cursor is a result set (or the outputs).</summary>
        public bool Cursors { get; set; }

        /// <summary>OUT/INOUT parameters and no set: one row of outputs.</summary>
        public bool Outputs { get; set; }

        /// <summary>RETURNS void: no result set.</summary>
        public bool Void { get; set; }

        /// <summary>The names of the parameters the function takes.</summary>
        public HashSet<string> InputNames { get; } = new HashSet<string>();
    }
}
