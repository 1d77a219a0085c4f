/*
 * Forwards each IEmaLogger call to the static MeshLogger, converting the StackTraceFrame enum to
 * the int frame index that MeshLogger takes.
 */
using MeshServersCommon.code.Logging;
using MeshServersCommon;
using System;
using static MeshServersCommon.SoftwareManager;

namespace MeshServersCommon.code.Logging.Wrappers
{
    public class EmaLoggerWrapper : IEmaLogger
    {
        public void Log(MeshLogger.Message msg, object data, string memberName = "", string filePath = "", StackTraceFrame stackTraceFrame = StackTraceFrame.Index1, Exception ex = null)
        {
            MeshLogger.Log(msg, data, memberName, filePath, (int) stackTraceFrame, ex);
        }

        public void InstallLog(string source, bool isSourceFixed = false, bool bWebServer = false)
        {
            MeshLogger.InstallLog(source, isSourceFixed, bWebServer);
        }

        public void StartTrace(string path)
        {
            MeshLogger.StartTrace(path);
        }

        /// <summary>
        /// Trace takes the exception before the stack frame, the reverse of Log, and keeps that
        /// order when forwarding.
        /// </summary>
        public void Trace(string message, EventSeverity type = EventSeverity.Console, string memberName = "", string filePath = "", Exception ex = null, StackTraceFrame stackTraceFrame = StackTraceFrame.Index1)
        {
            MeshLogger.Trace(message, type, memberName, filePath, ex, (int)stackTraceFrame);
        }

        /// <summary>
        /// LogToFile forwards no member name or file path, only the message, severity, exception
        /// and frame.
        /// </summary>
        public void LogToFile(string message, EventSeverity type, Exception ex = null, StackTraceFrame stackTraceFrame = StackTraceFrame.Index1)
        {
            MeshLogger.LogToFile(message, type, ex, (int)stackTraceFrame);
        }
    }
}
