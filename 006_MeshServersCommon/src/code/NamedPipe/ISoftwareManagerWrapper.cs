/*
 * Declares a disposable wrapper with console command subscription and manager setup from a pipe
 * name and manager user. It also handles shared commands on a stream and broadcasts events
 * carrying a severity and a UTC time.
 */
using static MeshServersCommon.SoftwareManager;
using System;
using System.Net.Http;

namespace MeshServersCommon.code.NamedPipe
{
    public interface ISoftwareManagerWrapper : IDisposable
    {
        void SubscribeConsoleCommandHandler(OnConsoleCommandhandler consoleCommand);
        /// <summary>
        /// Delegate removal matches by target and method, so pass the same handler that was
        /// subscribed.
        /// </summary>
        void UnsubscribeConsoleCommandHandler(OnConsoleCommandhandler consoleCommand);
        void SetupManager(string pipeName, string managerUser);
        bool HandleCommonCommands(pServer stream, string[] args);
        void SendEventAll(EventSeverity type, DateTime utcTime, string message);
    }
}
