/*
 * Creates an IMiniRouter for one endpoint id, client port, user name and user id, plus an isOob
 * flag.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;

namespace MeshServersCommon.code.MiniRouter
{
    public interface IMiniRouterFactory
    {
        IMiniRouter GetMiniRouter(byte[] endpointId, int clientPort, string userName, Guid userId, bool isOob);
    }
}
