/*
 * Runs one command line and returns its exit code, output and error as a named tuple.
 */
namespace MeshServersCommon.code.RunCmdLineHelper
{
    public interface IRunCmdLineHelper
    {
        ( int ExitCode, string Output, string Error ) RunCommandLine( string command );
    }
}
