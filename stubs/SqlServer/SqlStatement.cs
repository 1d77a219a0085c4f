// Stand-in for Microsoft SQL Server: one T-SQL statement of a batch, as PostgreSQL will run it.
using System.Collections.Generic;

namespace SqlServer
{
    public enum SqlStatementKind
    {
        /// <summary>Runs Sql; a result set if it gives columns, else a row count.</summary>
        Query,
        /// <summary>Has no work in PostgreSQL (SET NOCOUNT ON and the like).</summary>
        Nothing,
        /// <summary>SET @v = .. / SELECT @v = .. / DECLARE @v .. = ..: runs Sql and keeps its first row in the variables.</summary>
        Assign,
        /// <summary>DECLARE @v type: the variables start as NULL.</summary>
        Declare,
        /// <summary>EXEC procedure args: a stored-procedure call.</summary>
        Exec,
        /// <summary>IF condition .. [ELSE ..]: Sql gives 1 or 0, then Then or Else runs.</summary>
        If
    }

    public class SqlStatement
    {
        public SqlStatementKind Kind { get; set; }

        public string Sql { get; set; }

        /// <summary>For each $n of Sql, the T-SQL variable (lower case, with '@') that gives its value; "@@rowcount" for @@ROWCOUNT.</summary>
        public List<string> Parameters { get; } = new List<string>();

        /// <summary>Assign and Declare: the variables set, in the order of the columns.</summary>
        public List<string> Targets { get; } = new List<string>();

        /// <summary>Exec: the procedure's name as written.</summary>
        public string Procedure { get; set; }

        /// <summary>Exec: the arguments.</summary>
        public List<ExecArgument> Arguments { get; } = new List<ExecArgument>();

        /// <summary>If: the statements of each branch.</summary>
        public List<SqlStatement> Then { get; } = new List<SqlStatement>();
        public List<SqlStatement> Else { get; } = new List<SqlStatement>();
    }
}
