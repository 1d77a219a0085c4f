/*
 * Forwards calls to the static SoftwareManager type, imported under the alias HWEventInfo, behind
 * the instance interface ISoftwareManagerWrapper. SetupManager passes the console flag fixed at
 * construction, and the subscribe, send and dispose members then act on the static Manager that
 * type exposes. Dispose releases that shared Manager and sets it to null.
 */
using System;
using HWEventInfo = MeshServersCommon.SoftwareManager;

namespace MeshServersCommon.code.NamedPipe
{
    public class SoftwareManagerWrapper : ISoftwareManagerWrapper, IDisposable
    {
        private readonly bool _isConsoleApp = false;

        public SoftwareManagerWrapper(bool isConsoleApp)
        {
            _isConsoleApp = isConsoleApp;
        }

        public void SubscribeConsoleCommandHandler(HWEventInfo.OnConsoleCommandhandler consoleCommand)
        {
            // Manager must be non-null at this point, because this member does not test for null
            // while the others do.
            HWEventInfo.Manager.OnConsoleCommand += consoleCommand;
        }

        public void UnsubscribeConsoleCommandHandler(HWEventInfo.OnConsoleCommandhandler consoleCommand)
        {
            if (HWEventInfo.Manager != null)
            {
                HWEventInfo.Manager.OnConsoleCommand -= consoleCommand;
            }
        }

        public void SetupManager(string pipeName, string managerUser)
        {
            HWEventInfo.SetupManager(pipeName, managerUser, _isConsoleApp);
        }

        public bool HandleCommonCommands(HWEventInfo.pServer stream, string[] args)
        {
            return HWEventInfo.HandleCommonCommands(stream, args);
        }

        public void SendEventAll(HWEventInfo.EventSeverity type, DateTime utcTime, string message)
        {
            HWEventInfo.Manager?.SendEventAll(type, utcTime, message);
        }

        public void Dispose()
        {
            HWEventInfo.Manager?.Dispose();
            // Clearing the shared static reference turns later SendEventAll and
            // UnsubscribeConsoleCommandHandler calls into no-ops.
            HWEventInfo.Manager = null;
        }
    }
}
