/*
 * State, with its optional exception, is the logging call that WirelessManager and
 * SoftDisabledStateActions use at each step. StartRouter returns a MiniMeshRouter.
 */
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.SoftwareManager;
using System;

namespace MeshManageabilityServer.code
{
    public interface ICentralManageabilityServer
    {
        ManageabilityServerSettings ServerSettings { get; set; }

        void State(EventSeverity severity, int slot, string message, Exception e = null);
        MiniMeshRouter StartRouter(int slot, byte[] nodeid, int port, string username, Guid userid, bool oob);
    }
}
