// Stand-in for Microsoft SQL Server: one argument of an EXEC statement in T-SQL text.
namespace SqlServer
{
    public class ExecArgument
    {
        /// <summary>The procedure's parameter name (lower case, with '@'), or null for a positional argument.</summary>
        public string Name { get; set; }

        /// <summary>The caller's variable that gives the value (and takes an output value), or null for a literal.</summary>
        public string Variable { get; set; }

        public object Literal { get; set; }

        public bool Output { get; set; }
    }
}
