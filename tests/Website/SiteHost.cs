using System;
using System.Diagnostics;
using System.IO;
using MeshServersCommon;

namespace Backend.Tests.Website
{
    /// <summary>
    /// The web site started by its own start script (nginx with HTTPS in front of
    /// mono-fastcgi-server4) on ports of its own, reading the database of the stand-in that the
    /// database tests share from its settings file, with the servers' settings that the stand-in's
    /// settings step writes; all stopped and removed after the tests.
    /// </summary>
    public class SiteHost : IDisposable
    {
        public const string BaseAddress = "https://localhost:8451/";
        private readonly string _startScript;
        private readonly string _settingsScript;
        private readonly string _state = Path.Combine(Path.GetTempPath(), "website-tests");

        public SiteHost()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "010_Website", "start.sh")))
            {
                dir = dir.Parent;
            }

            if (dir == null) throw new InvalidOperationException("010_Website/start.sh not found above the test folder.");
            _startScript = Path.Combine(dir.FullName, "010_Website", "start.sh");
            _settingsScript = Path.Combine(dir.FullName, "stubs", "SqlServer", "server-settings.sh");

            // The settings file that DBCore reads under %SystemDrive%, as the site's start script names it.
            var settingsFolder = Path.Combine(_state, "drive") + @"\Program Files (x86)\Intel\Platform Manager\Runtime\MeshSettings";
            Directory.CreateDirectory(settingsFolder);
            File.WriteAllText(Path.Combine(settingsFolder, "settings.txt"), "db=" + DBCore.GetDbConnectionString());

            var output = Run(_settingsScript, string.Empty, out int exitCode);
            if (exitCode != 0) throw new InvalidOperationException("The servers' settings were not written: " + output);
            output = Run(_startScript, string.Empty, out exitCode);
            if (exitCode != 0) throw new InvalidOperationException("The web site did not start: " + output);
        }

        public void Dispose()
        {
            Run(_startScript, "stop", out _);
            Run(_settingsScript, "remove", out _);
        }

        private string Run(string script, string argument, out int exitCode)
        {
            var info = new ProcessStartInfo("bash", "\"" + script + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The database tests' stand-in (StandInDatabase).
            info.EnvironmentVariables["SQLSERVER_PORT"] = "14341";
            info.EnvironmentVariables["SQLSERVER_STATE"] = Path.Combine(Path.GetTempPath(), "database-tests");
            info.EnvironmentVariables["WEBSITE_PORT"] = "8451";
            info.EnvironmentVariables["WEBSITE_FASTCGI_PORT"] = "9151";
            info.EnvironmentVariables["WEBSITE_STATE"] = _state;
            info.EnvironmentVariables["SystemDrive"] = Path.Combine(_state, "drive");
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output + error.Result;
            }
        }
    }
}
