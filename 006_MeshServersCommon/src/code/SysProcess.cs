using System;
using System.Diagnostics;

namespace MeshServersCommon.code
{
    public static class SysProcess
    {
        public class ProcessExecutionResult
        {
            public string Output;
            public int ExitCode;
        }
        /// <summary>
        /// Execute a Shell process. Mind that redirectOutputStream and interactive cannot be ran at the same time.
        /// </summary>
        /// <returns>
        /// OperationResult is being use by this function. 
        /// Strings results will be return in the Result object. 
        /// In the event of Exception, the message will be returned in the Message object.
        /// </returns>
        public static OperationResult ExecuteSysCommand(string path, string arguments, bool redirectOutputStream, bool interactive)
        {
            OperationResult response = new OperationResult();
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = path;      //command           
                    if (!string.IsNullOrEmpty(arguments))
                        process.StartInfo.Arguments = arguments;    //command line arguments
                    process.StartInfo.CreateNoWindow = !(interactive);  //setting to interactive and visible window will allow the command to handle
                    // Redirecting output requires UseShellExecute to be false, so the two flags
                    // are tied together.
                    process.StartInfo.UseShellExecute = !(redirectOutputStream);    //run it under a shell only when the output is not redirected
                    process.StartInfo.RedirectStandardOutput = redirectOutputStream;    //care about the output steam from command
                    process.Start();

                    // Output is read to the end before waiting, so a full pipe buffer cannot block
                    // the child and deadlock the wait.
                    string output = redirectOutputStream ? process.StandardOutput.ReadToEnd() : null;

                    process.WaitForExit();

                    var processExecutionResult = new ProcessExecutionResult()
                    {
                        Output = output,
                        ExitCode = process.ExitCode
                    };

                    response.Success = true;
                    response.Result = processExecutionResult;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                // On failure, Result holds the exception itself, not a ProcessExecutionResult.
                response.Result = ex;
                response.Message = $"Error on ExecuteSysCommand, details: {ex.Message}";
            }

            return response;
        }
    }
}
