using System;
using System.Diagnostics;
using System.IO;
using MeshServersCommon;

namespace Backend.Tests.Website
{
    /// <summary>
    /// The web site started by its own start script (nginx with HTTPS in front of
    /// mono-fastcgi-server4) on ports of its own, reading the database of the stand-in that the
    /// database tests share from its settings file, and stopped after the tests.
    /// </summary>
    public class SiteHost : IDisposable
    {
        public const string BaseAddress = "https://localhost:8451/";
        private readonly string _startScript;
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

            // The settings file that DBCore reads under %SystemDrive%, as the site's start script names it.
            var settingsFolder = Path.Combine(_state, "drive") + @"\Program Files (x86)\Intel\Platform Manager\Runtime\MeshSettings";
            Directory.CreateDirectory(settingsFolder);
            File.WriteAllText(Path.Combine(settingsFolder, "settings.txt"), "db=" + DBCore.GetDbConnectionString());

            var output = Run(string.Empty, out int exitCode);
            if (exitCode != 0) throw new InvalidOperationException("The web site did not start: " + output);
        }

        public void Dispose()
        {
            Run("stop", out _);
        }

        private string Run(string argument, out int exitCode)
        {
            var info = new ProcessStartInfo("bash", "\"" + _startScript + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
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
