// Stand-in for Microsoft SQL Server: the PostgreSQL side of one client connection. It runs translated
// batches, sp_executesql and stored-procedure calls, and the transaction requests, and writes the TDS
// tokens of their results.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer
{
    public class PgBackend : IDisposable
    {
        private const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;

        private readonly NpgsqlConnection connection;
        private readonly Dictionary<string, ProcedureInfo> procedures = new Dictionary<string, ProcedureInfo>();
        private readonly HashSet<string> tinyints = new HashSet<string>();
        private NpgsqlTransaction transaction;
        private long transactionId;
        private long lastRowCount;

        public PgBackend(string connectionString)
        {
            connection = new NpgsqlConnection(connectionString);
            connection.Open();
            // The names of the columns declared with the domain dbo.tinyint, in tables, types and functions.
            const string lookup =
                "SELECT a.attname::text FROM pg_attribute a WHERE a.atttypid = to_regtype('dbo.tinyint') AND NOT a.attisdropped " +
                "UNION SELECT x.name FROM pg_proc p, unnest(p.proallargtypes, p.proargnames) AS x(type, name) WHERE x.type = to_regtype('dbo.tinyint')";
            using var command = new NpgsqlCommand(lookup, connection);
            using var reader = command.ExecuteReader();
            while (reader.Read()) tinyints.Add(reader.GetString(0));
        }

        public void Dispose()
        {
            transaction?.Dispose();
            connection.Dispose();
        }

        /// <summary>The session is handed to another user of the client's pool: an open transaction ends.</summary>
        public void Reset()
        {
            transaction?.Rollback();
            transaction = null;
        }

        public void Batch(string sql, TdsWriter w)
        {
            var variables = new Dictionary<string, object>();
            try
            {
                RunText(sql, variables, new Dictionary<string, string>(), w, TokenDone);
                w.Done(TokenDone, 0, 0, 0);
            }
            catch (Exception ex)
            {
                WriteError(w, ex, "");
                w.Done(TokenDone, DoneError, 0, 0);
            }
        }

        public void Rpc(TdsReader r, TdsWriter w)
        {
            r.SkipAllHeaders();
            while (!r.AtEnd)
            {
                string name;
                var nameLength = r.UShort();
                if (nameLength == 0xFFFF)
                {
                    var id = r.UShort();
                    name = id == 10 ? "sp_executesql" : "#" + id;
                }
                else
                {
                    name = r.Chars(nameLength);
                }

                r.UShort();
                var parameters = new List<RpcParameter>();
                while (!r.AtEnd && r.Peek() != 0x80 && r.Peek() != 0xFF && r.Peek() != 0xFE)
                {
                    var p = new RpcParameter { Name = r.BVarChar(), Status = r.Byte() };
                    p.Type = TdsType.ReadInfo(r);
                    p.Value = p.Type.ReadValue(r);
                    p.Ordinal = parameters.Count;
                    parameters.Add(p);
                }

                try
                {
                    if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase)) ExecuteSql(parameters, w);
                    else ExecuteProcedure(name, parameters, w);
                }
                catch (Exception ex)
                {
                    WriteError(w, ex, name);
                    w.Done(TokenDoneProc, DoneError, 0, 0);
                }

                if (!r.AtEnd) r.Byte();
            }
        }

        private void ExecuteSql(List<RpcParameter> parameters, TdsWriter w)
        {
            var variables = new Dictionary<string, object>();
            var tvpTypes = new Dictionary<string, string>();
            foreach (var p in parameters.Skip(2))
            {
                var key = p.Name.ToLowerInvariant();
                variables[key] = p.Value;
                if (p.Type.Type == TdsType.Tvp) tvpTypes[key] = PgName(p.Type.TvpTypeName);
            }

            // Parameters that the declaration names but the call leaves out are NULL.
            if (parameters.Count > 1 && parameters[1].Value is string declaration)
            {
                foreach (var token in SqlToken.Split(declaration).Where(t => t.Kind == SqlTokenKind.Variable))
                {
                    if (!variables.ContainsKey(token.Text.ToLowerInvariant())) variables[token.Text.ToLowerInvariant()] = null;
                }
            }

            RunText((string)parameters[0].Value, variables, tvpTypes, w, TokenDoneInProc);
            WriteReturn(w, 0, parameters.Skip(2).Where(p => p.IsOutput).Select(p => (p, variables[p.Name.ToLowerInvariant()])));
        }

        private void ExecuteProcedure(string name, List<RpcParameter> parameters, TdsWriter w)
        {
            var arguments = parameters.Select(p => new ProcedureArgument
            {
                Name = string.IsNullOrEmpty(p.Name) ? null : p.Name.Trim().TrimStart('@').ToLowerInvariant(),
                Value = p.Value,
                Output = p.IsOutput,
                TvpType = p.Type.Type == TdsType.Tvp ? PgName(p.Type.TvpTypeName) : null,
                // A table-valued parameter left at its default is an empty table.
                Skip = (p.Status & 0x02) != 0 && p.Type.Type != TdsType.Tvp
            }).ToList();
            var status = CallProcedure(name, arguments, w);
            WriteReturn(w, status, parameters.Where(p => p.IsOutput).Select(p => (p, arguments[p.Ordinal].Result)));
        }

        private void WriteReturn(TdsWriter w, int status, IEnumerable<(RpcParameter, object)> outputs)
        {
            w.Byte(0x79);
            w.Int(status);
            foreach (var (p, value) in outputs)
            {
                var type = p.Type.ForOutput();
                w.Byte(0xAC);
                w.UShort(p.Ordinal);
                w.BVarChar(p.Name);
                w.Byte(0x01);
                w.UInt(0);
                w.UShort(0x0001);
                type.WriteInfo(w);
                type.WriteValue(w, value);
            }

            w.Done(TokenDoneProc, 0, 0, 0);
        }

        /// <summary>Runs the statements of a T-SQL text in order; each ends with a DONE (or DONEINPROC) token.</summary>
        private void RunText(string sql, Dictionary<string, object> variables, Dictionary<string, string> tvpTypes, TdsWriter w, byte doneToken)
        {
            var translator = new SqlTranslator(tvpTypes);
            RunStatements(translator.Translate(sql), translator.Spellings, variables, tvpTypes, w, doneToken);
        }

        private void RunStatements(List<SqlStatement> statements, Dictionary<string, string> spellings, Dictionary<string, object> variables, Dictionary<string, string> tvpTypes, TdsWriter w, byte doneToken)
        {
            foreach (var s in statements)
            {
                switch (s.Kind)
                {
                    case SqlStatementKind.Nothing:
                        continue;
                    case SqlStatementKind.If:
                        var count = lastRowCount;
                        var condition = false;
                        InStatement(typed =>
                        {
                            using var command = Command(s, variables, typed);
                            condition = Convert.ToInt32(command.ExecuteScalar()) == 1;
                        });
                        lastRowCount = count;
                        RunStatements(condition ? s.Then : s.Else, spellings, variables, tvpTypes, w, doneToken);
                        continue;
                    case SqlStatementKind.Declare:
                        foreach (var target in s.Targets) variables[target] = null;
                        continue;
                    case SqlStatementKind.Exec:
                        var arguments = s.Arguments.Select(a => new ProcedureArgument
                        {
                            Name = a.Name?.TrimStart('@'),
                            Value = a.Variable != null ? Variable(variables, a.Variable) : a.Literal,
                            Output = a.Output,
                            TvpType = a.Variable != null && tvpTypes.TryGetValue(a.Variable, out var tvp) ? tvp : null
                        }).ToList();
                        CallProcedure(s.Procedure, arguments, w);
                        for (var i = 0; i < arguments.Count; i++)
                        {
                            if (s.Arguments[i].Output && s.Arguments[i].Variable != null) variables[s.Arguments[i].Variable] = arguments[i].Result;
                        }

                        continue;
                }

                InStatement(typed =>
                {
                    using var command = Command(s, variables, typed);
                    using var reader = command.ExecuteReader();
                    if (s.Kind == SqlStatementKind.Assign)
                    {
                        var set = ResultSet.Read(reader, null, tinyints);
                        if (set.Rows.Count > 0)
                        {
                            for (var i = 0; i < s.Targets.Count; i++) variables[s.Targets[i]] = set.Rows[set.Rows.Count - 1][i];
                        }

                        lastRowCount = set.Rows.Count;
                    }
                    else if (reader.FieldCount > 0)
                    {
                        var set = ResultSet.Read(reader, spellings, tinyints);
                        set.Write(w);
                        lastRowCount = set.Rows.Count;
                        w.Done(doneToken, DoneMore | DoneCount, 0xC1, lastRowCount);
                    }
                    else
                    {
                        lastRowCount = Math.Max(0, reader.RecordsAffected);
                        w.Done(doneToken, DoneMore | (reader.RecordsAffected >= 0 ? DoneCount : 0), 0, lastRowCount);
                    }
                });
            }
        }

        /// <summary>The statement's command. A NULL value is written into the text as NULL (PostgreSQL can't
        /// type a parameter first met in "@v IS NULL"); typed sends the others with the type of their value.</summary>
        private NpgsqlCommand Command(SqlStatement s, Dictionary<string, object> variables, bool typed)
        {
            var values = s.Parameters.Select(name => name == "@@rowcount" ? lastRowCount : name == "@@trancount" ? (transaction == null ? 0 : 1) : Variable(variables, name)).ToList();
            var numbers = new int[values.Count];
            var command = new NpgsqlCommand { Connection = connection, Transaction = transaction };
            for (var i = 0; i < values.Count; i++)
            {
                if (values[i] == null) continue;
                numbers[i] = command.Parameters.Count + 1;
                command.Parameters.Add(typed && !(values[i] is List<object[]>) ? new NpgsqlParameter { Value = values[i] is byte b ? (short)b : values[i] } : Parameter(values[i]));
            }

            var sql = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < s.Sql.Length; i++)
            {
                var c = s.Sql[i];
                if (c == '\'') quoted = !quoted;
                if (c != '$' || quoted || i + 1 >= s.Sql.Length || !char.IsDigit(s.Sql[i + 1]))
                {
                    sql.Append(c);
                    continue;
                }

                var end = i + 1;
                while (end < s.Sql.Length && char.IsDigit(s.Sql[end])) end++;
                var number = numbers[int.Parse(s.Sql.Substring(i + 1, end - i - 1)) - 1];
                sql.Append(number == 0 ? "NULL" : "$" + number);
                i = end - 1;
            }

            command.CommandText = sql.ToString();
            return command;
        }

        private static object Variable(Dictionary<string, object> variables, string name)
        {
            if (!variables.TryGetValue(name, out var value)) throw new SqlError(137, string.Format("Must declare the scalar variable \"{0}\".", name));
            return value;
        }

        /// <summary>A statement whose parameter types PostgreSQL can't work out is sent again with typed parameters.</summary>
        private void InStatement(Action<bool> action)
        {
            try
            {
                InStatement(() => action(false));
            }
            catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.IndeterminateDatatype || ex.SqlState == PostgresErrorCodes.AmbiguousParameter)
            {
                InStatement(() => action(true));
            }
        }

        /// <summary>Inside a client transaction a failed statement is undone alone, as SQL Server does, and the transaction goes on.</summary>
        private void InStatement(Action action)
        {
            if (transaction == null)
            {
                action();
                return;
            }

            transaction.Save("tds_statement");
            try
            {
                action();
                transaction.Release("tds_statement");
            }
            catch
            {
                transaction.Rollback("tds_statement");
                throw;
            }
        }

        /// <summary>Calls the function that stands for a stored procedure, writes its result sets and fills the
        /// outputs of the arguments; returns the procedure's return status.</summary>
        private int CallProcedure(string name, List<ProcedureArgument> arguments, TdsWriter w)
        {
            var info = Procedure(name);
            var call = new StringBuilder();
            var values = new List<object>();
            foreach (var a in arguments)
            {
                if (a.Skip) continue;
                if (a.Name != null && !info.InputNames.Contains(a.Name)) continue;
                values.Add(a.TvpType != null ? (object)new TvpValue(a.Value as List<object[]>) : a.Value);
                call.Append(call.Length == 0 ? "" : ", ");
                if (a.Name != null) call.Append(Quote(a.Name)).Append(" => ");
                call.Append('$').Append(values.Count);
                if (!string.IsNullOrEmpty(a.TvpType)) call.Append("::").Append(a.TvpType).Append("[]");
            }

            var function = Quote(info.Schema) + "." + Quote(info.Name) + "(" + call + ")";
            var status = 0;
            var ownTransaction = false;
            if (info.Cursors && transaction == null)
            {
                transaction = connection.BeginTransaction();
                ownTransaction = true;
            }

            try
            {
                InStatement(() =>
                {
                    var sets = new List<ResultSet>();
                    using (var command = new NpgsqlCommand((info.Void ? "SELECT " : "SELECT * FROM ") + function, connection, transaction))
                    {
                        foreach (var v in values) command.Parameters.Add(Parameter(v));
                        using var reader = command.ExecuteReader();
                        sets.Add(ResultSet.Read(reader, null, tinyints));
                    }

                    if (info.Cursors)
                    {
                        var cursors = sets[0].Rows.Select(row => (string)row[0]).ToList();
                        sets.Clear();
                        foreach (var cursor in cursors)
                        {
                            using var fetch = new NpgsqlCommand("FETCH ALL FROM " + Quote(cursor), connection, transaction);
                            using var reader = fetch.ExecuteReader();
                            var set = ResultSet.Read(reader, null, tinyints);
                            if (cursor == "outputs") status = Outputs(set, arguments, w);
                            else sets.Add(set);
                        }
                    }
                    else if (info.Outputs)
                    {
                        status = Outputs(sets[0], arguments, w);
                        sets.Clear();
                    }
                    else if (info.Void)
                    {
                        sets.Clear();
                    }

                    foreach (var set in sets)
                    {
                        set.Write(w);
                        w.Done(TokenDoneInProc, DoneMore | DoneCount, 0xC1, set.Rows.Count);
                    }

                    lastRowCount = sets.Count > 0 ? sets[sets.Count - 1].Rows.Count : 0;
                });
                if (ownTransaction) transaction.Commit();
            }
            finally
            {
                if (ownTransaction)
                {
                    transaction.Dispose();
                    transaction = null;
                }
            }

            return status;
        }

        /// <summary>The single row of outputs: a column named returnvalue is the return status, one named rowcount the
        /// number of rows the procedure changed (a done-count, as SQL Server sends after an UPDATE), the others go to
        /// the output arguments of the same name.</summary>
        private static int Outputs(ResultSet set, List<ProcedureArgument> arguments, TdsWriter w)
        {
            var status = 0;
            if (set.Rows.Count == 0) return status;
            var row = set.Rows[0];
            for (var i = 0; i < set.Names.Count; i++)
            {
                var column = set.Names[i].ToLowerInvariant();
                if (column == "returnvalue")
                {
                    status = row[i] == null ? 0 : Convert.ToInt32(row[i], CultureInfo.InvariantCulture);
                    continue;
                }

                if (column == "rowcount")
                {
                    w.Done(TokenDoneInProc, DoneMore | DoneCount, 0xC5, row[i] == null ? 0 : Convert.ToInt64(row[i], CultureInfo.InvariantCulture));
                    continue;
                }

                foreach (var a in arguments.Where(a => a.Output && a.Name == column)) a.Result = row[i];
            }

            return status;
        }

        private ProcedureInfo Procedure(string name)
        {
            var parts = SqlToken.Split(name).Where(t => t.IsName).Select(t => t.Text.ToLowerInvariant()).ToList();
            var key = string.Join(".", parts);
            if (procedures.TryGetValue(key, out var cached)) return cached;
            // PostgreSQL keeps the first 63 bytes of a longer name.
            var procedureName = parts[parts.Count - 1];
            if (procedureName.Length > 63) procedureName = procedureName.Substring(0, 63);
            var schema = parts.Count > 1 ? parts[parts.Count - 2] : null;
            const string lookup =
                "SELECT n.nspname, p.proretset, p.prorettype::regtype::text, coalesce(p.proargmodes::text[], ARRAY[]::text[]), coalesce(p.proargnames, ARRAY[]::text[]) " +
                "FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace " +
                "WHERE p.proname = $1 AND (n.nspname = $2 OR ($2 IS NULL AND n.nspname = ANY (current_schemas(false))))";
            using var command = new NpgsqlCommand(lookup, connection, transaction);
            command.Parameters.Add(new NpgsqlParameter { Value = procedureName, NpgsqlDbType = NpgsqlDbType.Text });
            command.Parameters.Add(new NpgsqlParameter { Value = (object)schema ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Text });
            using var reader = command.ExecuteReader();
            if (!reader.Read()) throw new SqlError(2812, string.Format("Could not find stored procedure '{0}'.", name));
            var modes = (string[])reader.GetValue(3);
            var names = (string[])reader.GetValue(4);
            var info = new ProcedureInfo
            {
                Schema = reader.GetString(0),
                Name = procedureName,
                Cursors = reader.GetBoolean(1) && reader.GetString(2) == "refcursor",
                Outputs = !reader.GetBoolean(1) && modes.Any(m => m == "o" || m == "b"),
                Void = reader.GetString(2) == "void" && !modes.Any(m => m == "o" || m == "b")
            };
            for (var i = 0; i < names.Length; i++)
            {
                var mode = modes.Length == 0 ? "i" : modes[i];
                if (mode == "i" || mode == "b" || mode == "v") info.InputNames.Add(names[i]);
            }

            procedures[key] = info;
            return info;
        }

        /// <summary>TM request: begin, commit, rollback and save of the client's transaction.</summary>
        public void TransactionRequest(TdsReader r, TdsWriter w)
        {
            r.SkipAllHeaders();
            var request = r.UShort();
            try
            {
                switch (request)
                {
                    case 5:
                        Begin(r.Byte(), w);
                        r.BVarChar();
                        break;
                    case 7:
                    case 8:
                        var name = r.BVarChar();
                        var flags = r.Byte();
                        if (request == 8 && name.Length > 0)
                        {
                            transaction.Rollback(name);
                            break;
                        }

                        if (transaction != null)
                        {
                            if (request == 7) transaction.Commit();
                            else transaction.Rollback();
                            transaction.Dispose();
                            transaction = null;
                        }

                        w.EnvChangeBytes(request == 7 ? (byte)9 : (byte)10, new byte[0], BitConverter.GetBytes(transactionId));
                        if ((flags & 0x01) != 0) Begin(r.Byte(), w);
                        break;
                    case 9:
                        transaction.Save(r.BVarChar());
                        break;
                    default:
                        throw new SqlError(8509, "Distributed transactions are not supported.");
                }

                w.Done(TokenDone, 0, 0, 0);
            }
            catch (Exception ex)
            {
                WriteError(w, ex, "");
                w.Done(TokenDone, DoneError, 0, 0);
            }
        }

        private void Begin(byte isolation, TdsWriter w)
        {
            var level = isolation == 1 ? IsolationLevel.ReadUncommitted : isolation == 3 || isolation == 5 ? IsolationLevel.RepeatableRead : isolation == 4 ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted;
            transaction = connection.BeginTransaction(level);
            transactionId++;
            w.EnvChangeBytes(8, BitConverter.GetBytes(transactionId), new byte[0]);
        }

        private static void WriteError(TdsWriter w, Exception ex, string procedure)
        {
            var error = SqlError.From(ex);
            Console.Error.WriteLine("error {0}: {1}", error.Number, ex is SqlError || ex is PostgresException ? ex.Message : ex.ToString());
            w.Message(error.Number, 1, 16, error.Message, "SQLSERVER", procedure, 1);
        }

        /// <summary>Values go as text of unknown type, so PostgreSQL takes the type of the column or parameter they meet.</summary>
        private static NpgsqlParameter Parameter(object value) => new NpgsqlParameter { Value = (object)PgText(value) ?? DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown };

        public static string PgText(object v)
        {
            var c = CultureInfo.InvariantCulture;
            switch (v)
            {
                case null: return null;
                case bool b: return b ? "1" : "0";
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", c);
                case DateTimeOffset o: return o.ToString("yyyy-MM-dd HH:mm:ss.ffffffzzz", c);
                case TimeSpan t: return t.ToString("c", c);
                case byte[] bytes: return "\\x" + Convert.ToHexString(bytes);
                case double f: return f.ToString("R", c);
                case float f: return f.ToString("R", c);
                case List<object[]> rows: return new TvpValue(rows).ToString();
                case TvpValue tvp: return tvp.ToString();
                default: return Convert.ToString(v, c);
            }
        }

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        /// <summary>A T-SQL type or procedure name ([dbo].[X_TVP] or dbo.X_TVP) as PostgreSQL names it (dbo.x_tvp).</summary>
        private static string PgName(string name) => string.Join(".", SqlToken.Split(name).Where(t => t.IsName).Select(t => t.Text.ToLowerInvariant()));
    }
}
