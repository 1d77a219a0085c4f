using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MeshServersCommon;
using Xunit;

namespace Backend.Tests.Database
{
    /// <summary>
    /// The project's database (Database/*.sql) behind the SQL Server stand-in, started once for
    /// the database tests on ports of their own and stopped after them. DBCore points at it.
    /// </summary>
    public class StandInDatabase : IDisposable
    {
        private readonly string _startScript;

        public StandInDatabase()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "stubs", "SqlServer", "start.sh")))
            {
                dir = dir.Parent;
            }

            if (dir == null) throw new InvalidOperationException("stubs/SqlServer/start.sh not found above the test folder.");
            _startScript = Path.Combine(dir.FullName, "stubs", "SqlServer", "start.sh");

            var output = Run(string.Empty);
            var connectionString = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("Data Source="));
            if (connectionString == null) throw new InvalidOperationException("The SQL Server stand-in did not start: " + output);

            DBCore.SetDbConnectionString(connectionString);
            DBCore.ServerId = 0;
        }

        public void Dispose()
        {
            DBCore.CloseAllDbConnections();
            Run("stop");
        }

        private string Run(string argument)
        {
            var info = new ProcessStartInfo("bash", "\"" + _startScript + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["SQLSERVER_PORT"] = "14341";
            info.EnvironmentVariables["SQLSERVER_PG_PORT"] = "54341";
            info.EnvironmentVariables["SQLSERVER_STATE"] = Path.Combine(Path.GetTempPath(), "database-tests");
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }
    }
}
