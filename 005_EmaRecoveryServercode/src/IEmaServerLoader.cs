/*
 * Contract for a disposable server loader that runs, stops, displays events and initializes
 * logging and its id.
 */
using static MeshServersCommon.SoftwareManager;
using System;

#pragma warning disable 1591

namespace EmaRecoveryServer.code
{
    public interface IEmaServerLoader : IDisposable
    {
        void Run();
        void Stop(bool isCritical = false);

        void DisplayEvent(EventSeverity type, string msg);
        void InitializeLogAndId(string source, string serverName, bool startTrace);
    }
}
