/*
 * Declares the contract for a central server: a named, disposable component with start, stop
 * (optionally critical), console command handling, debug output and database audit logging. It
 * also has settable callbacks for signals, fatal errors and debug messages, whose delegate types
 * are declared alongside it.
 */
using MeshServersCommon;
using static MeshServersCommon.MeshDatabase;
using static MeshServersCommon.SoftwareManager;
using System;

#pragma warning disable 1591

namespace EmaRecoveryServer.code
{
    public delegate void DebugHandler(ICentralServer sender, EventSeverity type, string message);
    public delegate void SignalHandler(int signal);

    public interface ICentralServer : IDisposable
    {
        string CentralServerName { get; }

        SignalHandler Signal { get; set; }
        EventHandler FatalError { get; set; }
        DebugHandler DebugMessage { get; set; }

        void ConsoleCommandHandler(SoftwareManager sender, SoftwareManager.pServer stream, string command);

        void Start();
        void Stop(bool isCritical = false);
        void Debug(EventSeverity type, string msg, Exception ex = null);
        void RecordDbAuditLog(LogEventAction eventAction, string eventMessage);
    }
}
