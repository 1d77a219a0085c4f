using System;
using System.Diagnostics;
using System.IO;

namespace MeshServersCommon.code.RunCmdLineHelper
{
    /// <summary>
    /// Runs a command through cmd.exe /C and returns its exit code, standard output and standard
    /// error.
    /// </summary>
    public class RunCmdLineHelper : IRunCmdLineHelper
    {
        private const string CmdExe = "cmd.exe";
        private const string BasicCmdFlag = "/C"; // Carries out the command specified by string and then terminates

        // <ExitCode, StandardOutput, StandardError>
        public (int, string, string) RunCommandLine(string command)
        {
            // Unclear why this throwns a CA2000 wrning. The using statement should clean this up even in the
            // case of an exception being thrown
#pragma warning disable CA2000
            using (var p = new Process())
#pragma warning restore CA2000
            {
                p.StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    // %WINDIR%\System32\cmd.exe - https://learn.microsoft.com/en-us/windows-server/administration/windows-commands/cmd
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), CmdExe),
                    Arguments = $"{BasicCmdFlag} {command}",
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };

                p.Start();

                // Standard error is read in the background while standard output is read here.
                // Reading both in turn could deadlock once the unread pipe fills.
                var stdErrorTask = p.StandardError.ReadToEndAsync();
                var stdOut = p.StandardOutput.ReadToEnd();
                var stdError = stdErrorTask.Result;

                // Waiting after both streams reach their end makes sure ExitCode is available.
                p.WaitForExit();

                return (p.ExitCode, stdOut, stdError);
            }
        }
    }
}
