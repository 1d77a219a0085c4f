using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MeshAjaxServer;
using MeshAjaxServer.code.ProcessContext;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.CryptoEma;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.ServerSettings;
using Xunit;

namespace Backend.Tests.MeshAjaxServer
{
    public class CentralAjaxServerRoutingTests
    {
        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
        }

        // A CentralAjaxServer holding what its constructor reads from the database and settings,
        // accepting requests on its own listener through its own GetContextSink.
        private static CentralAjaxServer StartServer(int port)
        {
            SoftwareManager.SetupManager("MeshAjaxServerTests", null, false);
            var server = (CentralAjaxServer)FormatterServices.GetUninitializedObject(typeof(CentralAjaxServer));
            Set(server, "ServerSettings", new AjaxServerSettings(null) { RoutingKey = "0123456789ABCDEF0123456789ABCDEF", AjaxPort = port });
            Set(server, "HttpContextTracking", new Hashtable());
            Set(server, "_doSMitigationServicesPort", new DoSMitigationServices(new TimeProvider(), new EmaAuditLogger(), new SecuritySettings(null),
                global::MeshServersCommon.MeshDatabase.LogEventSource.AjaxServer, global::MeshServersCommon.MeshDatabase.LogEventResourceName.Ajax, (ushort)port));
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

        private static HttpWebResponse Get(string url)
        {
            try { return (HttpWebResponse)WebRequest.Create(url).GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
        }

        private static string Body(HttpWebResponse response)
        {
            using (var reader = new System.IO.StreamReader(response.GetResponseStream())) { return reader.ReadToEnd(); }
        }

        [Fact]
        public void GeneralPageIsServedAndARedirectionWithoutRoutingCookieIsRefused()
        {
            int port = TestPorts.FreePort();
            var server = StartServer(port);
            try
            {
                HttpWebResponse answer = Get($"http://localhost:{port}/");
                Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                Assert.StartsWith("<html>EMA AJAX Server #", Body(answer));

                // The routing cookie argument (RC) is what names the device; a value that is not one is refused.
                answer = Get($"http://localhost:{port}/MeshR2TX/redirection/device/?RC=MRCnotacookie");
                Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
                Assert.Equal("Failed to decode cookie: MRCnotacookie", Body(answer));
                // The answer is closed before its tracking entry is removed.
                for (int i = 0; i < 50 && server.GetHttpContextTrackingCount() != 0; i++) System.Threading.Thread.Sleep(100);
                Assert.Equal(0, server.GetHttpContextTrackingCount());
            }
            finally
            {
                HttpListener listener = server.server;
                server.server = null;
                listener.Close();
            }
        }

        [Fact]
        public void APathThatNoBranchHandlesIsAnsweredNotFound()
        {
            int port = TestPorts.FreePort();
            var server = StartServer(port);
            try
            {
                var request = WebRequest.Create($"http://localhost:{port}/nosuchpage");
                request.Timeout = 10000;
                HttpWebResponse answer;
                try { answer = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) when (ex.Response != null) { answer = (HttpWebResponse)ex.Response; }
                Assert.Equal(HttpStatusCode.NotFound, answer.StatusCode);
            }
            finally
            {
                HttpListener listener = server.server;
                server.server = null;
                listener.Close();
            }
        }

        // A browser's web socket whose receive stays pending until the socket is disposed.
        private class PendingSocket : WebSocket
        {
            private readonly TaskCompletionSource<WebSocketReceiveResult> receive = new TaskCompletionSource<WebSocketReceiveResult>();
            public override WebSocketCloseStatus? CloseStatus => null;
            public override string CloseStatusDescription => null;
            public override string SubProtocol => "base64";
            public override WebSocketState State => WebSocketState.Open;
            public override void Abort() { }
            public override Task CloseAsync(WebSocketCloseStatus s, string d, CancellationToken c) => Task.CompletedTask;
            public override Task CloseOutputAsync(WebSocketCloseStatus s, string d, CancellationToken c) => Task.CompletedTask;
            public override void Dispose() => receive.TrySetException(new ObjectDisposedException("WebSocket"));
            public override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> b, CancellationToken c) => receive.Task;
            public override Task SendAsync(ArraySegment<byte> b, WebSocketMessageType t, bool e, CancellationToken c) => Task.CompletedTask;
        }

        // Keeps what is posted to it, so the test runs it and sees what it throws.
        private class PostedWork : SynchronizationContext
        {
            public readonly Queue<Action> Work = new Queue<Action>();
            public override void Post(SendOrPostCallback d, object state) => Work.Enqueue(() => d(state));
        }

        [Fact]
        public void AWebSocketSessionDisposedWhileItsReceiveIsPendingEndsItsLoopWithoutThrowing()
        {
            var session = (AjaxWebSocketSession)FormatterServices.GetUninitializedObject(typeof(AjaxWebSocketSession));
            Set(session, "parent", FormatterServices.GetUninitializedObject(typeof(CentralAjaxServer)));
            Set(session, "webSocket", new PendingSocket());
            var posted = new PostedWork();
            SynchronizationContext.SetSynchronizationContext(posted);
            try { typeof(AjaxWebSocketSession).GetMethod("Start2", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(session, new object[] { "cookie" }); }
            finally { SynchronizationContext.SetSynchronizationContext(null); }

            session.Dispose();
            Exception thrown = null;
            while (posted.Work.Count > 0) { try { posted.Work.Dequeue()(); } catch (Exception ex) { thrown = ex; } }
            Assert.Null(thrown);
        }
    }
}
