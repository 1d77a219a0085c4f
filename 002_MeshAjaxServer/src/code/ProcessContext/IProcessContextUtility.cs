/*
 * Declares the helpers the digest and redirection code depends on: query value lookup, trimming
 * auth arguments from a URI, routing cookie and user checks, swarm server and policy lookup, and
 * the endpoint access test.
 */
using System;
using System.Net;
using MeshInterface;
using MeshServersCommon;

namespace MeshAjaxServer.code.ProcessContext {
    public interface IProcessContextUtility {
        string GetUrlArgValue(string str, string arg);

        Uri RemoveAuthArgumentsFromUri(Uri targetUrl, string targetArgument);

        bool CheckRoutingCookieAndUser(CentralAjaxServer centralAjaxServer, HttpListenerContext context, string encryptedRoutingCookie, bool isForWsman, out Guid userId, out RoutingCookie routingCookie);

        bool FindSwarmServerAndCheckPolicy(CentralAjaxServer centralAjaxServer, HttpListenerContext context, Guid userId, RoutingCookie routingCookie, out PolicyInfoBlock endpointGroupInfo, out ushort swarmServerId);

        bool IsRoutingCookieAllowed(Guid userId, byte[] endpointId);
    }
}
