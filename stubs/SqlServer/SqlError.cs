// Stand-in for Microsoft SQL Server: an error sent to the client as a TDS ERROR token with a SQL Server error number.
using System;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServer
{
    public class SqlError : Exception
    {
        private static readonly Regex Numbered = new Regex(@"^E(\d+):\s*(.*)$", RegexOptions.Singleline);

        public int Number { get; }

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        /// <summary>The number and text an exception is reported with (the rule is written at the top of Program.cs).</summary>
        public static SqlError From(Exception ex)
        {
            if (ex is SqlError own) return own;
            if (ex is PostgresException pg)
            {
                var match = Numbered.Match(pg.MessageText);
                if (match.Success) return new SqlError(int.Parse(match.Groups[1].Value), match.Groups[2].Value);
                switch (pg.SqlState)
                {
                    case PostgresErrorCodes.UniqueViolation: return new SqlError(2627, pg.MessageText);
                    case PostgresErrorCodes.ForeignKeyViolation: return new SqlError(547, pg.MessageText);
                    case PostgresErrorCodes.UndefinedTable: return new SqlError(208, pg.MessageText);
                    case PostgresErrorCodes.UndefinedColumn: return new SqlError(207, pg.MessageText);
                    case PostgresErrorCodes.UndefinedFunction: return new SqlError(2812, pg.MessageText);
                    case PostgresErrorCodes.DeadlockDetected: return new SqlError(1205, pg.MessageText);
                    case PostgresErrorCodes.LockNotAvailable: return new SqlError(1222, pg.MessageText);
                    default: return new SqlError(50000, pg.MessageText);
                }
            }

            if (ex is NotSupportedException || ex is FormatException || ex is ArgumentOutOfRangeException)
            {
                return new SqlError(102, "Incorrect syntax: " + ex.Message);
            }

            return new SqlError(50000, ex.Message);
        }
    }
}
