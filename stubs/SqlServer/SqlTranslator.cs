// Stand-in for Microsoft SQL Server: rewrites a T-SQL batch into PostgreSQL statements, with only the
// changes PostgreSQL needs for the statements the project and Entity Framework 6 send: [names] become
// "names" in lower case, @variables become $n, TOP (n) becomes LIMIT n, N'..' becomes '..', table hints
// go, and the T-SQL functions, types and system views used get their PostgreSQL forms.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServer
{
    public class SqlTranslator
    {
        private static readonly HashSet<string> TableHints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "XLOCK", "PAGLOCK", "TABLOCK", "TABLOCKX", "READCOMMITTED",
            "READUNCOMMITTED", "REPEATABLEREAD", "SERIALIZABLE", "NOWAIT", "INDEX", "FORCESEEK"
        };

        private static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "INSERT", "UPDATE", "DELETE", "DECLARE", "EXEC", "EXECUTE", "MERGE", "TRUNCATE", "IF"
        };

        private readonly IDictionary<string, string> tvpTypes;
        private List<string> parameters;
        private bool informationSchema;

        /// <param name="tvpTypes">Table-valued parameters of the call: variable (lower case, with '@') to PostgreSQL type.</param>
        public SqlTranslator(IDictionary<string, string> tvpTypes)
        {
            this.tvpTypes = tvpTypes ?? new Dictionary<string, string>();
        }

        /// <summary>Lower-case name to the spelling the text gives it (the one after AS wins).</summary>
        public Dictionary<string, string> Spellings { get; } = new Dictionary<string, string>();

        public List<SqlStatement> Translate(string tsql)
        {
            var tokens = SqlToken.Split(tsql);
            for (var i = 0; i < tokens.Count; i++)
            {
                if (!tokens[i].IsName) continue;
                var lower = tokens[i].Text.ToLowerInvariant();
                if (!Spellings.ContainsKey(lower) || (i > 0 && tokens[i - 1].IsWord("AS"))) Spellings[lower] = tokens[i].Text;
            }

            var position = 0;
            return ParseBlock(tokens, ref position, false);
        }

        /// <summary>Statements up to the end of the tokens, or up to END when inside a BEGIN .. END block.</summary>
        private List<SqlStatement> ParseBlock(List<SqlToken> t, ref int i, bool untilEnd)
        {
            var statements = new List<SqlStatement>();
            while (i < t.Count)
            {
                if (t[i].IsSymbol(";"))
                {
                    i++;
                    continue;
                }

                if (untilEnd && t[i].IsWord("END"))
                {
                    i++;
                    return statements;
                }

                statements.Add(ParseOne(t, ref i));
            }

            return statements;
        }

        private SqlStatement ParseOne(List<SqlToken> t, ref int i)
        {
            if (t[i].IsWord("IF"))
            {
                var start = ++i;
                var depth = 0;
                while (i < t.Count && !(depth == 0 && i > start && (t[i].IsWord("BEGIN") || StartsStatement(t, i))))
                {
                    if (t[i].IsSymbol("(")) depth++;
                    if (t[i].IsSymbol(")")) depth--;
                    i++;
                }

                var s = new SqlStatement { Kind = SqlStatementKind.If };
                parameters = s.Parameters;
                informationSchema = false;
                s.Sql = "SELECT CASE WHEN " + Emit(t, start, i) + " THEN 1 ELSE 0 END";
                s.Then.AddRange(ParseBranch(t, ref i));
                while (i < t.Count && t[i].IsSymbol(";")) i++;
                if (i < t.Count && t[i].IsWord("ELSE"))
                {
                    i++;
                    s.Else.AddRange(ParseBranch(t, ref i));
                }

                return s;
            }

            var end = StatementEnd(t, i);
            var statement = TranslateStatement(t.GetRange(i, end - i));
            i = end;
            return statement;
        }

        private List<SqlStatement> ParseBranch(List<SqlToken> t, ref int i)
        {
            if (t[i].IsWord("BEGIN") && !(i + 1 < t.Count && (t[i + 1].IsWord("TRAN") || t[i + 1].IsWord("TRANSACTION"))))
            {
                i++;
                return ParseBlock(t, ref i, true);
            }

            return new List<SqlStatement> { ParseOne(t, ref i) };
        }

        /// <summary>Whether a statement starts at t[i] (T-SQL needs no ';' between statements).</summary>
        private static bool StartsStatement(List<SqlToken> t, int i)
        {
            var k = t[i];
            if (k.Kind != SqlTokenKind.Word) return false;
            var previous = i > 0 ? t[i - 1] : null;
            if (previous != null && (previous.IsWord("UNION") || previous.IsWord("ALL") || previous.IsWord("EXCEPT") || previous.IsWord("INTERSECT") || previous.IsWord("ON") || previous.IsWord("FOR"))) return false;
            return StatementStarts.Contains(k.Text) || k.IsWord("SELECT") || k.IsWord("SET") ||
                   (k.IsWord("WITH") && i + 2 < t.Count && t[i + 1].IsName && t[i + 2].IsWord("AS"));
        }

        /// <summary>The end (exclusive) of the statement that starts at t[start].</summary>
        private static int StatementEnd(List<SqlToken> t, int start)
        {
            var first = t[start];
            var depth = 0;
            var cases = 0;
            var hasSource = false;
            for (var i = start; i < t.Count; i++)
            {
                var k = t[i];
                if (k.IsSymbol("(")) depth++;
                if (k.IsSymbol(")")) depth--;
                if (depth != 0) continue;
                if (k.IsSymbol(";")) return i;
                if (k.IsWord("CASE")) cases++;
                if (k.IsWord("END") && cases-- == 0) return i;
                if (k.IsWord("ELSE") && cases == 0) return i;
                if (i > start && StartsStatement(t, i))
                {
                    if (k.IsWord("SELECT") && (first.IsWord("INSERT") || first.IsWord("WITH")) && !hasSource) hasSource = true;
                    else if (!(k.IsWord("SET") && first.IsWord("UPDATE"))) return i;
                }

                if (k.IsWord("VALUES") || k.IsWord("DEFAULT")) hasSource = true;
            }

            return t.Count;
        }

        private SqlStatement TranslateStatement(List<SqlToken> t)
        {
            var s = new SqlStatement();
            parameters = s.Parameters;
            informationSchema = t.Any(x => x.IsName && x.Text.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase));
            var first = t[0];
            if (first.IsWord("SET")) return TranslateSet(t, s);
            if (first.IsWord("DECLARE")) return TranslateDeclare(t, s);
            if (first.IsWord("EXEC") || first.IsWord("EXECUTE")) return TranslateExec(t, s);
            if (first.IsWord("BEGIN") || first.IsWord("COMMIT") || first.IsWord("ROLLBACK"))
            {
                throw new NotSupportedException("Transaction statements in T-SQL text are not supported: use SqlTransaction");
            }

            if (first.IsWord("SELECT") && t.Count > 2 && t[1].Kind == SqlTokenKind.Variable && t[2].IsSymbol("="))
            {
                // SELECT @a = x, @b = y FROM ..: the query without the targets; its row sets the variables.
                s.Kind = SqlStatementKind.Assign;
                var query = new List<SqlToken>();
                var depth = 0;
                for (var i = 0; i < t.Count; i++)
                {
                    if (t[i].IsSymbol("(")) depth++;
                    if (t[i].IsSymbol(")")) depth--;
                    var itemStart = depth == 0 && (i == 1 || (i > 1 && t[i - 1].IsSymbol(",") && s.Targets.Count > 0));
                    if (itemStart && t[i].Kind == SqlTokenKind.Variable && i + 1 < t.Count && t[i + 1].IsSymbol("="))
                    {
                        s.Targets.Add(t[i].Text.ToLowerInvariant());
                        i++;
                        continue;
                    }

                    query.Add(t[i]);
                }

                s.Sql = Emit(query, 0, query.Count);
                return s;
            }

            if (first.IsWord("UPDATE")) t = UnqualifySetTargets(t);
            s.Kind = SqlStatementKind.Query;
            s.Sql = Emit(t, 0, t.Count);
            return s;
        }

        private SqlStatement TranslateSet(List<SqlToken> t, SqlStatement s)
        {
            s.Kind = SqlStatementKind.Nothing;
            if (t.Count < 2) return s;
            if (t[1].Kind == SqlTokenKind.Variable && t.Count > 3 && t[2].IsSymbol("="))
            {
                s.Kind = SqlStatementKind.Assign;
                s.Targets.Add(t[1].Text.ToLowerInvariant());
                s.Sql = "SELECT " + Emit(t, 3, t.Count);
                return s;
            }

            if (t[1].IsWord("LOCK_TIMEOUT") && t.Count > 2)
            {
                var value = t.Count > 3 && t[2].IsSymbol("-") ? "0" : t[2].Text;
                s.Kind = SqlStatementKind.Query;
                s.Sql = "SET lock_timeout = " + int.Parse(value, CultureInfo.InvariantCulture);
                return s;
            }

            if (t[1].IsWord("TRANSACTION") && t.Count > 4)
            {
                var level = string.Join(" ", t.Skip(4).Select(x => x.Text.ToUpperInvariant()));
                s.Kind = SqlStatementKind.Query;
                s.Sql = "SET SESSION CHARACTERISTICS AS TRANSACTION ISOLATION LEVEL " + (level == "SNAPSHOT" ? "REPEATABLE READ" : level);
            }

            // SET NOCOUNT, ANSI_NULLS, XACT_ABORT, QUOTED_IDENTIFIER and the other session options have no work here.
            return s;
        }

        private SqlStatement TranslateDeclare(List<SqlToken> t, SqlStatement s)
        {
            s.Kind = SqlStatementKind.Declare;
            foreach (var (from, to) in SplitTopLevel(t, 1, t.Count))
            {
                var name = t[from].Text.ToLowerInvariant();
                if (from + 1 < to && t[from + 1].IsWord("TABLE")) throw new NotSupportedException("Table variables are not supported");
                s.Targets.Add(name);
                for (var i = from + 1; i < to; i++)
                {
                    if (!t[i].IsSymbol("=")) continue;
                    if (s.Targets.Count > 1) throw new NotSupportedException("DECLARE with a value is supported for one variable at a time");
                    s.Kind = SqlStatementKind.Assign;
                    s.Sql = "SELECT " + Emit(t, i + 1, to);
                    break;
                }
            }

            return s;
        }

        private SqlStatement TranslateExec(List<SqlToken> t, SqlStatement s)
        {
            s.Kind = SqlStatementKind.Exec;
            var i = 1;
            if (t.Count > 3 && t[1].Kind == SqlTokenKind.Variable && t[2].IsSymbol("=")) i = 3;
            var name = new StringBuilder();
            while (i < t.Count && (t[i].IsName || t[i].IsSymbol(".")))
            {
                name.Append(t[i].Kind == SqlTokenKind.Bracket ? "[" + t[i].Text + "]" : t[i].Text);
                i++;
            }

            s.Procedure = name.ToString();
            foreach (var (from, to) in SplitTopLevel(t, i, t.Count))
            {
                var a = new ExecArgument();
                var start = from;
                var end = to;
                if (end - start > 2 && t[start].Kind == SqlTokenKind.Variable && t[start + 1].IsSymbol("="))
                {
                    a.Name = t[start].Text.ToLowerInvariant();
                    start += 2;
                }

                if (t[end - 1].IsWord("OUTPUT") || t[end - 1].IsWord("OUT"))
                {
                    a.Output = true;
                    end--;
                }

                var v = t[start];
                if (v.IsWord("DEFAULT")) continue;
                if (v.Kind == SqlTokenKind.Variable) a.Variable = v.Text.ToLowerInvariant();
                else if (v.Kind == SqlTokenKind.String) a.Literal = v.Text;
                else if (v.Kind == SqlTokenKind.Hex) a.Literal = Convert.FromHexString(v.Text.Length % 2 == 1 ? "0" + v.Text : v.Text);
                else if (v.IsWord("NULL")) a.Literal = null;
                else a.Literal = decimal.Parse(string.Concat(t.Skip(start).Take(end - start).Select(x => x.Text)), CultureInfo.InvariantCulture);
                s.Arguments.Add(a);
            }

            return s;
        }

        /// <summary>PostgreSQL takes no table name before a column that UPDATE .. SET assigns.</summary>
        private static List<SqlToken> UnqualifySetTargets(List<SqlToken> t)
        {
            var result = new List<SqlToken>();
            var depth = 0;
            var inSet = false;
            for (var i = 0; i < t.Count; i++)
            {
                if (t[i].IsSymbol("(")) depth++;
                if (t[i].IsSymbol(")")) depth--;
                if (depth == 0 && t[i].IsWord("SET")) inSet = true;
                else if (depth == 0 && (t[i].IsWord("WHERE") || t[i].IsWord("FROM") || t[i].IsWord("OUTPUT"))) inSet = false;
                var targetStart = inSet && depth == 0 && i > 0 && (t[i - 1].IsWord("SET") || t[i - 1].IsSymbol(","));
                if (targetStart)
                {
                    var j = i;
                    while (j + 2 < t.Count && t[j].IsName && t[j + 1].IsSymbol(".") && t[j + 2].IsName) j += 2;
                    if (j > i && j + 1 < t.Count && t[j + 1].IsSymbol("="))
                    {
                        result.Add(t[j]);
                        i = j;
                        continue;
                    }
                }

                result.Add(t[i]);
            }

            return result;
        }

        private static int FindClose(List<SqlToken> t, int open)
        {
            var depth = 0;
            for (var i = open; i < t.Count; i++)
            {
                if (t[i].IsSymbol("(")) depth++;
                if (t[i].IsSymbol(")") && --depth == 0) return i;
            }

            throw new FormatException("Unbalanced parentheses");
        }

        private static List<(int, int)> SplitTopLevel(List<SqlToken> t, int from, int to)
        {
            var parts = new List<(int, int)>();
            var depth = 0;
            var start = from;
            for (var i = from; i < to; i++)
            {
                if (t[i].IsSymbol("(")) depth++;
                if (t[i].IsSymbol(")")) depth--;
                if (depth == 0 && t[i].IsSymbol(","))
                {
                    if (i > start) parts.Add((start, i));
                    start = i + 1;
                }
            }

            if (to > start) parts.Add((start, to));
            return parts;
        }

        /// <summary>The PostgreSQL text of tokens [from, to); a TOP found at this level becomes a LIMIT at its end.</summary>
        private string Emit(List<SqlToken> t, int from, int to)
        {
            var sql = new StringBuilder();
            string limit = null;
            for (var i = from; i < to; i++)
            {
                var k = t[i];
                var next = i + 1 < to ? t[i + 1] : null;
                string text;
                switch (k.Kind)
                {
                    case SqlTokenKind.Word:
                        if (next != null && next.IsSymbol("("))
                        {
                            var close = FindClose(t, i + 1);
                            if (k.IsWord("WITH") && i + 2 < to && TableHints.Contains(t[i + 2].Text))
                            {
                                i = close;
                                continue;
                            }

                            text = Function(k.Text, t, i + 2, close);
                            i = close;
                            break;
                        }

                        if (k.IsWord("SELECT"))
                        {
                            text = k.Text;
                            var j = i + 1;
                            if (j < to && t[j].IsWord("DISTINCT"))
                            {
                                text += " DISTINCT";
                                j++;
                            }

                            if (j < to && t[j].IsWord("TOP"))
                            {
                                if (t[j + 1].IsSymbol("("))
                                {
                                    var close = FindClose(t, j + 1);
                                    limit = Emit(t, j + 2, close);
                                    j = close + 1;
                                }
                                else
                                {
                                    limit = Emit(t, j + 1, j + 2);
                                    j += 2;
                                }

                                if (j < to && t[j].IsWord("PERCENT")) j++;
                            }

                            i = j - 1;
                            break;
                        }

                        if (k.IsWord("INSERT") && (next == null || !next.IsWord("INTO")))
                        {
                            text = "INSERT INTO";
                            break;
                        }

                        if (k.IsWord("DELETE") && (next == null || !next.IsWord("FROM")))
                        {
                            text = "DELETE FROM";
                            break;
                        }

                        text = k.Text;
                        break;
                    case SqlTokenKind.Bracket:
                    case SqlTokenKind.Quoted:
                        text = "\"" + k.Text.ToLowerInvariant().Replace("\"", "\"\"") + "\"";
                        break;
                    case SqlTokenKind.String:
                        text = "'" + (informationSchema ? k.Text.ToLowerInvariant() : k.Text).Replace("'", "''") + "'";
                        break;
                    case SqlTokenKind.Hex:
                        text = "'\\x" + (k.Text.Length % 2 == 1 ? "0" : "") + k.Text + "'::bytea";
                        break;
                    case SqlTokenKind.Variable:
                        text = Parameter(k.Text.ToLowerInvariant());
                        var tvp = tvpTypes.TryGetValue(k.Text.ToLowerInvariant(), out var type) ? type : null;
                        if (tvp != null)
                        {
                            var previous = i > from ? t[i - 1] : null;
                            text = previous != null && (previous.IsWord("FROM") || previous.IsWord("JOIN")) ? "unnest(" + text + "::" + tvp + "[])" : text + "::" + tvp + "[]";
                        }

                        break;
                    case SqlTokenKind.SystemVariable:
                        text = SystemVariable(k.Text);
                        break;
                    case SqlTokenKind.Symbol:
                        if (k.IsSymbol("("))
                        {
                            var close = FindClose(t, i);
                            text = "(" + Emit(t, i + 1, close) + ")";
                            i = close;
                            break;
                        }

                        text = informationSchema && k.IsSymbol("+") ? "||" : k.Text;
                        break;
                    default:
                        text = k.Text;
                        break;
                }

                var glue = sql.Length == 0 || text == "." || text == "," || sql[sql.Length - 1] == '.' ? "" : " ";
                sql.Append(glue).Append(text);
            }

            if (limit != null) sql.Append(" LIMIT ").Append(limit);
            return sql.ToString();
        }

        private string Parameter(string name)
        {
            var index = parameters.IndexOf(name);
            if (index < 0)
            {
                parameters.Add(name);
                index = parameters.Count - 1;
            }

            return "$" + (index + 1);
        }

        private string SystemVariable(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "@@ROWCOUNT": return Parameter("@@rowcount") + "::int";
                case "@@TRANCOUNT": return Parameter("@@trancount") + "::int";
                case "@@IDENTITY": return "lastval()";
                case "@@SPID": return "pg_backend_pid()";
                case "@@VERSION": return "version()";
                case "@@ERROR": return "0";
                default: throw new NotSupportedException(name + " is not supported");
            }
        }

        /// <summary>A function call; args are the tokens between its parentheses.</summary>
        private string Function(string name, List<SqlToken> t, int from, int to)
        {
            var args = SplitTopLevel(t, from, to);
            string Arg(int n) => Emit(t, args[n].Item1, args[n].Item2);
            switch (name.ToUpperInvariant())
            {
                case "GETUTCDATE":
                case "SYSUTCDATETIME":
                    return "(now() AT TIME ZONE 'utc')";
                case "GETDATE":
                case "SYSDATETIME":
                    return "localtimestamp";
                case "NEWID":
                    return "gen_random_uuid()";
                case "SCOPE_IDENTITY":
                    return "lastval()";
                case "DB_NAME":
                    return "current_database()";
                case "ISNULL":
                    return "coalesce(" + Arg(0) + ", " + Arg(1) + ")";
                case "LEN":
                    return "length(" + Arg(0) + ")";
                case "COUNT_BIG":
                    return "count(" + Emit(t, from, to) + ")";
                case "COUNT":
                    return "CAST(count(" + Emit(t, from, to) + ") AS integer)";
                case "CHARINDEX":
                    return "strpos(" + Arg(1) + ", " + Arg(0) + ")";
                case "IIF":
                    return "(CASE WHEN " + Arg(0) + " THEN " + Arg(1) + " ELSE " + Arg(2) + " END)";
                case "SERVERPROPERTY":
                    var property = t[from].Text.ToUpperInvariant();
                    return property == "ENGINEEDITION" ? "3" : property == "PRODUCTVERSION" ? "'14.0.1000.169'" : property == "EDITION" ? "'Developer Edition'" : "NULL";
                case "DATEADD":
                    return "(" + Arg(2) + " + (" + Arg(1) + ") * interval '1 " + DateUnit(t[args[0].Item1].Text) + "')";
                case "DATEDIFF":
                    var unit = DateUnit(t[args[0].Item1].Text);
                    if (unit == "day") return "((" + Arg(2) + ")::date - (" + Arg(1) + ")::date)";
                    var seconds = unit == "second" ? 1 : unit == "minute" ? 60 : unit == "hour" ? 3600 : unit == "week" ? 604800 : 0;
                    if (seconds == 0) return "(extract(epoch FROM (" + Arg(2) + ") - (" + Arg(1) + ")) * 1000)::bigint";
                    return "floor(extract(epoch FROM (" + Arg(2) + ") - (" + Arg(1) + ")) / " + seconds + ")::int";
                case "CAST":
                case "TRY_CAST":
                    var asIndex = to - 1;
                    while (asIndex > from && !t[asIndex].IsWord("AS")) asIndex--;
                    var target = Type(t, asIndex + 1, to);
                    if (target == "uuid" && asIndex == from + 1 && t[from].Kind == SqlTokenKind.Hex)
                    {
                        var bytes = new byte[16];
                        var hex = Convert.FromHexString(t[from].Text.Length % 2 == 1 ? "0" + t[from].Text : t[from].Text);
                        Array.Copy(hex, bytes, Math.Min(16, hex.Length));
                        return "'" + new Guid(bytes) + "'::uuid";
                    }

                    return "CAST(" + Emit(t, from, asIndex) + " AS " + target + ")";
                case "CONVERT":
                    return "CAST(" + Arg(1) + " AS " + Type(t, args[0].Item1, args[0].Item2) + ")";
                default:
                    return name + "(" + Emit(t, from, to) + ")";
            }
        }

        private static string DateUnit(string unit)
        {
            switch (unit.ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "year";
                case "month": case "mm": case "m": return "month";
                case "week": case "wk": case "ww": return "week";
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return "day";
                case "hour": case "hh": return "hour";
                case "minute": case "mi": case "n": return "minute";
                case "second": case "ss": case "s": return "second";
                default: return "millisecond";
            }
        }

        /// <summary>The PostgreSQL type of a T-SQL type name and its arguments.</summary>
        private static string Type(List<SqlToken> t, int from, int to)
        {
            var name = t[from].Text.ToLowerInvariant();
            var args = string.Concat(t.Skip(from + 1).Take(to - from - 1).Select(x => x.Text)).ToLowerInvariant();
            switch (name)
            {
                case "nvarchar": case "varchar": case "nchar": case "char":
                    if (args == "" || args.Contains("max")) return "text";
                    return (name.EndsWith("char") && !name.Contains("var") ? "char" : "varchar") + args;
                case "ntext": case "text": case "xml": case "sysname": return "text";
                case "bit": return "boolean";
                case "uniqueidentifier": return "uuid";
                case "datetime": case "datetime2": case "smalldatetime": return "timestamp";
                case "datetimeoffset": return "timestamptz";
                case "tinyint": return "smallint";
                case "int": return "integer";
                case "varbinary": case "binary": case "image": case "rowversion": case "timestamp": return "bytea";
                case "float": return "double precision";
                case "money": case "smallmoney": return "numeric(19,4)";
                case "decimal": case "numeric": return "numeric" + args;
                default: return name + args;
            }
        }
    }
}
