using System;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MeshAjaxServer;
using MeshAjaxServer.code.ProcessContext;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using Xunit;

namespace Backend.Tests.MeshAjaxServer
{
    public class CentralAjaxServerRoutingTests
    {
        private const string RoutingKey = "0123456789ABCDEF0123456789ABCDEF";

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A CentralAjaxServer holding what its constructor reads from the database and settings,
        // accepting requests on its own listener through its own GetContextSink.
        private static CentralAjaxServer StartServer(int port)
        {
            SoftwareManager.SetupManager("MeshAjaxServerTests", null, false);
            var server = (CentralAjaxServer)FormatterServices.GetUninitializedObject(typeof(CentralAjaxServer));
            Set(server, "ServerSettings", new AjaxServerSettings(null) { RoutingKey = RoutingKey, AjaxPort = port });
            Set(server, "HttpContextTracking", new Hashtable());
            Set(server, "_doSMitigationServicesPort", new DoSMitigationServices(new TimeProvider(), new EmaAuditLogger(), new SecuritySettings(null),
                MeshServersCommon.MeshDatabase.LogEventSource.AjaxServer, MeshServersCommon.MeshDatabase.LogEventResourceName.Ajax, (ushort)port));
            var utility = new ProcessContextUtility(new EmaUtils(), new EndpointRepository(), null);
            var amtType = typeof(CentralAjaxServer).Assembly.GetType("MeshAjaxServer.code.ProcessContext.ProcessContextAmt");
            Set(server, "_processContextAmt", Activator.CreateInstance(amtType, new EmaUtils(), utility, new RandomStringGenerator()));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            server.server = listener;
            var sink = (AsyncCallback)Delegate.CreateDelegate(typeof(AsyncCallback), server, typeof(CentralAjaxServer).GetMethod("GetContextSink", BindingFlags.Instance | BindingFlags.NonPublic));
            listener.BeginGetContext(sink, server);
            return server;
        }

        [Fact]
        public async Task DigestLoginRedirectsOnlyBackToThisServer()
        {
            int port = FreePort();
            var server = StartServer(port);
            try
            {
                var cookie = new RoutingCookie { version = 1, nodeid = new byte[32], port = 16992, username = "admin", hostname = "device" };
                string encoded = RoutingCookie.EncodeRoutingCookie(RoutingKey, cookie);
                var handler = new HttpClientHandler { UseCookies = false };
                using (var client = new HttpClient(handler))
                {
                    var good = new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{port}/mesh-rlogin-digest?UN=admin&UR=/index.htm");
                    good.Headers.Add("Cookie", "MeshR2TX=" + encoded);
                    var answer = await client.SendAsync(good);
                    Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                    Assert.Equal($"0; url=http://localhost:{port}/index.htm", string.Join("", answer.Headers.GetValues("Refresh")));

                    // A target with user info would send the browser to another host.
                    var refused = new HttpRequestMessage(HttpMethod.Get, $"http://localhost:{port}/mesh-rlogin-digest?UN=admin&UR=@elsewhere.example/");
                    refused.Headers.Add("Cookie", "MeshR2TX=" + encoded);
                    answer = await client.SendAsync(refused);
                    Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
                    Assert.StartsWith("Error 400, Invalid redirection target", await answer.Content.ReadAsStringAsync());
                }
            }
            finally
            {
                HttpListener listener = server.server;
                server.server = null;
                listener.Close();
            }
        }
    }
}
