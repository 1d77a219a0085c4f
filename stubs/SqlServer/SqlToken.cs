// Stand-in for Microsoft SQL Server: the tokens of a T-SQL text.
using System.Collections.Generic;
using System.Text;

namespace SqlServer
{
    public class SqlToken
    {
        public SqlTokenKind Kind { get; set; }

        /// <summary>The token as written (a bracketed name without its brackets, a string without N and quotes).</summary>
        public string Text { get; set; }

        /// <summary>Whitespace or a comment comes before the token, holding a line break.</summary>
        public bool AfterNewLine { get; set; }

        public bool IsWord(string word) => Kind == SqlTokenKind.Word && string.Equals(Text, word, System.StringComparison.OrdinalIgnoreCase);

        public bool IsSymbol(string symbol) => Kind == SqlTokenKind.Symbol && Text == symbol;

        public bool IsName => Kind == SqlTokenKind.Word || Kind == SqlTokenKind.Bracket || Kind == SqlTokenKind.Quoted;

        public override string ToString() => Text;

        public static List<SqlToken> Split(string sql)
        {
            var tokens = new List<SqlToken>();
            var i = 0;
            var newLine = false;
            while (i < sql.Length)
            {
                var c = sql[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    if (c == '\n') newLine = true;
                    i++;
                    continue;
                }

                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    continue;
                }

                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    var end = sql.IndexOf("*/", i + 2, System.StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    continue;
                }

                var token = new SqlToken { AfterNewLine = newLine };
                newLine = false;
                if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    i++;
                    c = '\'';
                }

                if (c == '\'')
                {
                    var text = new StringBuilder();
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\'')
                        {
                            if (i + 1 < sql.Length && sql[i + 1] == '\'')
                            {
                                text.Append('\'');
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        text.Append(sql[i++]);
                    }

                    token.Kind = SqlTokenKind.String;
                    token.Text = text.ToString();
                }
                else if (c == '[' || c == '"')
                {
                    var close = c == '[' ? ']' : '"';
                    var text = new StringBuilder();
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == close)
                        {
                            if (i + 1 < sql.Length && sql[i + 1] == close)
                            {
                                text.Append(close);
                                i += 2;
                                continue;
                            }

                            i++;
                            break;
                        }

                        text.Append(sql[i++]);
                    }

                    token.Kind = c == '[' ? SqlTokenKind.Bracket : SqlTokenKind.Quoted;
                    token.Text = text.ToString();
                }
                else if (c == '0' && i + 1 < sql.Length && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    i += 2;
                    while (i < sql.Length && System.Uri.IsHexDigit(sql[i])) i++;
                    token.Kind = SqlTokenKind.Hex;
                    token.Text = sql.Substring(start + 2, i - start - 2);
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < sql.Length && (sql[i] == 'e' || sql[i] == 'E'))
                    {
                        i++;
                        if (i < sql.Length && (sql[i] == '+' || sql[i] == '-')) i++;
                        while (i < sql.Length && char.IsDigit(sql[i])) i++;
                    }

                    token.Kind = SqlTokenKind.Number;
                    token.Text = sql.Substring(start, i - start);
                }
                else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    i++;
                    if (c == '@' && i < sql.Length && sql[i] == '@') i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '#' || sql[i] == '@')) i++;
                    token.Text = sql.Substring(start, i - start);
                    token.Kind = token.Text.StartsWith("@@") ? SqlTokenKind.SystemVariable : c == '@' ? SqlTokenKind.Variable : SqlTokenKind.Word;
                }
                else
                {
                    i++;
                    var two = i < sql.Length ? sql.Substring(start, 2) : null;
                    if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "::" || two == "||")
                    {
                        i++;
                    }

                    token.Kind = SqlTokenKind.Symbol;
                    token.Text = sql.Substring(start, i - start);
                }

                tokens.Add(token);
            }

            return tokens;
        }
    }
}
