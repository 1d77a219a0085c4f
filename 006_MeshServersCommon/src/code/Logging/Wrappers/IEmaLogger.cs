/*
 * Declares the logging surface: logging a message with data, log installation, starting and
 * writing traces, and writing to a file. Log, Trace and LogToFile take a StackTraceFrame
 * defaulting to Index1 and an optional exception. Log and Trace also take memberName and filePath
 * defaulting to empty.
 */
using static MeshServersCommon.SoftwareManager;
using System;
using System.Net.Http;

namespace MeshServersCommon.code.Logging.Wrappers
{
    public interface IEmaLogger
    {
        void Log(MeshLogger.Message msg, object data, string memberName = "", string filePath = "", StackTraceFrame stackTraceFrame = StackTraceFrame.Index1, Exception ex = null);
        void InstallLog(string source, bool isSourceFixed = false, bool bWebServer = false);
        void StartTrace(string path);
        /// <summary>
        /// Severity defaults to EventSeverity.Console. Here the exception comes before the frame,
        /// the reverse of Log, so use named arguments when passing either.
        /// </summary>
        void Trace(string message, EventSeverity type = EventSeverity.Console,
            string memberName = "", string filePath = "", Exception ex = null, StackTraceFrame stackTraceFrame = StackTraceFrame.Index1);
        void LogToFile(string message, EventSeverity type, Exception ex = null, StackTraceFrame stackTraceFrame = StackTraceFrame.Index1);
    }
}
