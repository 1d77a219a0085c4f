// Stand-in for Microsoft SQL Server: the stand-in's settings, from arguments or environment variables.
using System;

namespace SqlServer
{
    public class Settings
    {
        public int Port { get; set; } = 1433;
        public string User { get; set; } = "sa";
        public string Password { get; set; } = "Password1!";
        public string PgConnectionString { get; set; } = "Host=127.0.0.1;Port=54320;Username=postgres;Database=EMADatabase;Search Path=dbo,public";

        public static Settings Read(string[] args)
        {
            var s = new Settings();
            s.Port = int.Parse(Get(args, "--port", "SQLSERVER_PORT", s.Port.ToString()));
            s.User = Get(args, "--user", "SQLSERVER_USER", s.User);
            s.Password = Get(args, "--password", "SQLSERVER_PASSWORD", s.Password);
            s.PgConnectionString = Get(args, "--pg", "SQLSERVER_PG", s.PgConnectionString);
            return s;
        }

        private static string Get(string[] args, string name, string variable, string fallback)
        {
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == name) return args[i + 1];
            }

            var value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
