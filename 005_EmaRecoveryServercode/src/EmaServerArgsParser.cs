/*
 * Turns the command-line arguments into a RuntimeArgs object. "-trace" must match exactly,
 * ignoring case, and sets StartTrace; an argument starting with "-pipe:" and holding more text
 * sets PipeManager to the remainder, with the last one winning. Other arguments are ignored, and
 * null input gives default values.
 */
using System;

namespace EmaRecoveryServer.code
{
    public class EmaServerArgsParser
    {
        private const string TraceArg = "-trace";
        private const string PipeArg = "-pipe:"; 

        public RuntimeArgs Parse(string[] args)
        {
            var retVal = new RuntimeArgs();

            if (args == null) { return retVal; }

            foreach (var arg in args)
            {
                if ((arg.Length == TraceArg.Length) && (string.Compare(arg, TraceArg, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    retVal.StartTrace = true;
                }
                else if ((arg.Length > PipeArg.Length) && (string.Compare(arg.Substring(0, PipeArg.Length), PipeArg, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    retVal.PipeManager = arg.Substring(PipeArg.Length);
                }
            }

            return retVal;
        }
    }

    public class RuntimeArgs
    {
        // Trace logging enabling parsed from the command line '-trace'
        // ex: '.\EmaRecoveryServer.exe -trace'
        public bool StartTrace { get; set; }

        // The pipe that the manager process has setup
        // ex: '.\EmaRecoveryServer.exe -pipe:manager'
        public string PipeManager { get; set; }
    }
}
