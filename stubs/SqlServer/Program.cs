// Stand-in for Microsoft SQL Server. It listens on 127.0.0.1 and speaks the TDS 7.4 protocol that
// Mono's managed System.Data.SqlClient speaks (pre-login without encryption, login, SQL batches, RPC
// calls, transaction requests), and hands every statement to a local PostgreSQL through Npgsql.
//
// Settings (argument or environment variable; the argument wins):
//   --port N        SQLSERVER_PORT        port to listen on (1433)
//   --user NAME     SQLSERVER_USER        the only login accepted (sa)
//   --password PW   SQLSERVER_PASSWORD    its password (Password1!)
//   --pg CONNSTR    SQLSERVER_PG          Npgsql connection string of the PostgreSQL database that does
//                                         the work (Host=127.0.0.1;Port=54320;Username=postgres;Database=EMADatabase;Search Path=dbo,public)
//
// How the calls reach PostgreSQL:
//   - A T-SQL text (batch or sp_executesql) is rewritten by SqlTranslator: [Names] become "names" (lower
//     case, as PostgreSQL folds bare names), @variables become $n, TOP (n) becomes LIMIT n, N'..' '..',
//     WITH (NOLOCK) goes, GETUTCDATE(), DATEADD, ISNULL, COUNT (an int, as on SQL Server),
//     SCOPE_IDENTITY() (lastval()), @@ROWCOUNT, CAST/CONVERT types, IF .. BEGIN .. END ELSE .., DECLARE,
//     SET @v = .., SELECT @v = .. and EXEC procedure @args are handled here.
//   - Values go as text of unknown type, so PostgreSQL gives them the type of the column or parameter
//     they meet; a NULL is written into the statement as NULL. When PostgreSQL can't work out a type,
//     the statement is sent again with each value typed after its .NET type.
//   - A stored procedure [Schema].[Name] is the function schema.name, called with named notation,
//     parameter names being the caller's names without '@', lower case:
//       select * from schema.name(param => $1, ...)
//     Parameters the function does not take and parameters left at their default are not passed.
//     a) RETURNS TABLE/SETOF: one result set; RETURNS void: none (ExecuteNonQuery gives -1).
//     b) INOUT parameters (the caller's output parameters, same names) and an OUT parameter named
//        returnvalue: the single row gives the output values (RETURNVALUE tokens) and the return
//        status (RETURNSTATUS; 0 when there is no returnvalue column). An OUT parameter named rowcount
//        is the number of rows the procedure changed, sent as a done-count (RecordsAffected).
//     c) RETURNS SETOF refcursor: each cursor is fetched and sent as a result set in order, except the
//        cursor named outputs, whose single row gives the output values and returnvalue as in b).
//   - Result columns go as the SQL Server type of their .NET type; a smallint column goes as tinyint when
//     its name is that of a column a table, type or function declares with the domain dbo.tinyint.
//   - A table-valued parameter is passed as an array of the composite type of the same name, lower case
//     (dbo.IntegerList_TVP becomes dbo.integerlist_tvp[]); in T-SQL text "FROM @tvp" reads unnest($n).
//   - Inside a client transaction each statement runs under a savepoint, so a failed statement is undone
//     alone and the transaction goes on, as on SQL Server.
//
// Error numbers: a PostgreSQL error whose message starts with "E<number>: " (for example
//   RAISE EXCEPTION 'E50001: The user does not exist';) becomes a TDS ERROR with that number and the rest
//   of the message as its text. A few PostgreSQL errors take the number SQL Server gives them (unique
//   violation 2627, foreign key 547, unknown table 208, unknown column 207, unknown function 2812,
//   deadlock 1205, lock timeout 1222); any other error is number 50000.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var settings = Settings.Read(args);
            var listener = new TcpListener(IPAddress.Loopback, settings.Port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", settings.Port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Task.Run(() => new TdsSession(client, settings).Run());
            }
        }
    }
}
