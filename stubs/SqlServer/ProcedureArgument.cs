// Stand-in for Microsoft SQL Server: one argument of a stored-procedure call, from RPC or EXEC.
namespace SqlServer
{
    public class ProcedureArgument
    {
        /// <summary>The function's parameter name (lower case, without '@'), or null for a positional argument.</summary>
        public string Name { get; set; }

        public object Value { get; set; }

        public bool Output { get; set; }

        /// <summary>For a table-valued parameter, the PostgreSQL composite type (schema.name).</summary>
        public string TvpType { get; set; }

        /// <summary>Left at its default: not passed.</summary>
        public bool Skip { get; set; }

        /// <summary>The output value the call gave back.</summary>
        public object Result { get; set; }
    }
}
