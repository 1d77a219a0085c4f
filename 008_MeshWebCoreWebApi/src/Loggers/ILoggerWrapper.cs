/*
 * Wraps logging at error, debug, warn and info levels. Every level except Info also takes an
 * exception alongside the message.
 */
using System;

namespace MeshWebCore.WebApi.Loggers
{
    public interface ILoggerWrapper
    {
        void Error(Exception ex, string message);

        void Error(string message);

        void Debug(Exception ex, string message);

        void Debug(string message);

        void Warn(Exception ex, string message);

        void Warn(string message);

        void Info(string message);
    }
}
