/*
 * Relays TCP connections accepted on a loopback port to a remote server over TLS, and sends a
 * cookie frame before any relayed data. Start opens a listener on a port the OS picks. Each
 * accepted socket is wrapped in server-side TLS when SecureMTLS is set. AcceptTcpClientSink then
 * starts an outbound connect, AcceptTcpClientConnect starts client TLS, and OnAuthenticated sends
 * the cookie and starts two read loops that copy bytes in each direction. Per-connection state
 * travels in a MiniRouterClients object through the async state arguments, while the shared exit
 * flag makes the callbacks close their pair once Stop runs or a setup step fails.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.MiniRouter;
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;

namespace MeshManageabilityServer
{
    public class MiniMeshRouter : IDisposable
    {
        public delegate void OnDebugHandler(object sender, string message);
        /// <summary>
        /// Sent UTF-8 encoded after the two 16-bit header fields in OnAuthenticated.
        /// </summary>
        private string cookie = null;
        private string serverhostname = null;
        private int serverport;
        /// <summary>
        /// Non-null exactly while the router runs; Start and Stop use it as their started flag.
        /// </summary>
        TcpListener listener = null;
        private int localport = 0;
        /// <summary>
        /// Shared by all callbacks: once true, the accept callback stops re-arming and relay
        /// callbacks close their pair. Stop sets it, and so do several connection-level failures,
        /// after which new connections are no longer accepted either.
        /// </summary>
        private bool exit = false;
        /// <summary>
        /// Incremented only for connections that reach the outbound connect, so log lines of one
        /// pair share one #n.
        /// </summary>
        private int connectCounter = 0;

        // UI
        TrafficViewerForm trafficViewer = null;
        /// <summary>
        /// Decides only whether the accepted local socket is wrapped in server-side TLS; the
        /// outbound side uses TLS in every case.
        /// </summary>
        public bool SecureMTLS = false;

        public int LocalPort { get { return this.localport; } }

        public event OnDebugHandler OnDebug;
        private void Debug(string msg) { if (OnDebug != null) OnDebug(this, msg); }

        /// <summary>
        /// amtPort only selects SecureMTLS: 16993 or 16995 gives false, any other value gives true.
        /// </summary>
        public MiniMeshRouter(string serverhostname, int serverport, string cookie, int amtPort)
        {
            this.serverhostname = serverhostname;
            this.serverport = serverport;
            this.cookie = cookie;
            if (amtPort == 16993 || amtPort == 16995)
            {
                this.SecureMTLS = false;
                return;
            }
            this.SecureMTLS = true;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Re-invokes itself on the main form's UI thread when called from another thread, then
        /// either focuses the open viewer or creates one labelled host:port; does nothing without a
        /// main form.
        /// </summary>
        public void ShowTrafficViewer()
        {
            if (CentralManageabilityServer.MainForm == null) return;
            if (CentralManageabilityServer.MainForm.InvokeRequired == true) { CentralManageabilityServer.MainForm.Invoke(new ThreadStart(ShowTrafficViewer)); return; }
            if (trafficViewer != null) { trafficViewer.Activate(); return; }
            trafficViewer = new TrafficViewerForm(this);
            trafficViewer.Status1 = serverhostname + ":" + serverport.ToString();
            trafficViewer.Show();
        }

        public void HideTrafficViewer()
        {
            if (CentralManageabilityServer.MainForm == null || trafficViewer == null) return;
            if (CentralManageabilityServer.MainForm.InvokeRequired == true) { CentralManageabilityServer.MainForm.Invoke(new ThreadStart(HideTrafficViewer)); return; }
            if (trafficViewer != null)
            {
                // The field is cleared before Close, so code running while the form closes sees no
                // viewer.
                TrafficViewerForm t = trafficViewer;
                trafficViewer = null;
                t.Close();
                t.Dispose();
            }
        }

        /// <summary>
        /// A second call returns the current port. Binding to port 0 on loopback lets the OS pick a
        /// free port, read back from LocalEndpoint after Start.
        /// </summary>
        public int Start()
        {
            if (listener != null) return localport;
            exit = false;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Each accept completion re-arms this in AcceptTcpClientSink.
            listener.BeginAcceptTcpClient(AcceptTcpClientSink, null);
            localport = ((IPEndPoint)listener.LocalEndpoint).Port;
            if (trafficViewer != null) trafficViewer.ProcessEvent("", "Started, listening on port " + localport.ToString());
            return localport;
        }

        public void Stop()
        {
            if (listener == null) return;
            // Set before the listener stops so the pending accept callback returns without
            // re-arming, and live relay callbacks close their pair on their next completion.
            exit = true;
            listener.Stop();
            listener = null;
            localport = 0;
            if (trafficViewer != null)
            {
                trafficViewer.ProcessEvent("", "Stopped");
                if (CentralManageabilityServer.autoHideTraffic == true) { HideTrafficViewer(); }
            }
        }

        /// <summary>
        /// Closes the local and outbound sides independently; each side is skipped unless its
        /// socket still reports Connected, and every close swallows its own exception so one
        /// failure does not stop the next. Both read loops and the error paths call it, so it can
        /// run more than once for a pair.
        /// </summary>
        private void ShutdownClients(MiniRouterClients routerClients)
        {
            Debug("#" + routerClients.Counter + ": ShutdownClients()");
            if (trafficViewer != null) trafficViewer.ProcessEvent("#" + routerClients.Counter, "ShutdownClients()");
            if ((routerClients.Client != null) && (routerClients.Client.Client != null) && (routerClients.Client.Client.Connected == true))
            {
                try { routerClients.Client.Client.Disconnect(false); } catch (Exception) { }
                try { routerClients.Client.Client.Close(); } catch (Exception) { }
                try { if (routerClients.CStream != null) routerClients.CStream.Close(); } catch (Exception) { }
                try { routerClients.Client.Close(); } catch (Exception) { }
            }
            if ((routerClients.TClient != null) && (routerClients.TClient.Client != null) && (routerClients.TClient.Client.Connected == true))
            {
                try { routerClients.TClient.Client.Disconnect(false); } catch (Exception) { }
                try { routerClients.TClient.Client.Close(); } catch (Exception) { }
                try { if (routerClients.TStream != null) routerClients.TStream.Close(); } catch (Exception) { }
                try { routerClients.TClient.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// The accept is re-armed before the TLS handshake, so the next connection can be accepted
        /// while this one is still negotiating.
        /// </summary>
        private void AcceptTcpClientSink(IAsyncResult ar)
        {
            if (exit == true) return;
            MiniRouterClients r = new MiniRouterClients();
            r.Client = null;
            // A failed EndAcceptTcpClient leaves Client null; the block below then also sets exit.
            try { r.Client = listener.EndAcceptTcpClient(ar); } catch (Exception) { exit = true; }
            try { listener.BeginAcceptTcpClient(AcceptTcpClientSink, null); } catch (Exception ex) { exit = true; Debug("AcceptTcpClientSink() - Exception: {0}" + ex.Message); }
            bool rejected = false;

            // Setup encryption over this TCP stream if needed
            try
            {
                if (r.Client != null)
                {
                    if (SecureMTLS == true)
                    {
                        SslStream sslStream = new SslStream(r.Client.GetStream(), false, RemoteCertificateValidation);
                        // Synchronous handshake that requires a client certificate;
                        // RemoteCertificateValidation checks it against the root and CRL.
                        sslStream.AuthenticateAsServer(CentralManageabilityServer.mtlsCertificate, true, MeshUtils.GetSupportedSslProtocolType(true), false);

                        // Check if encryption is used and if it's mutually authenticated
                        if (sslStream.IsEncrypted == false || sslStream.IsMutuallyAuthenticated == false || sslStream.IsSigned == false)
                        {
                            Debug("AcceptTcpClientSink() - MTLS Authentication Fail.");
                            rejected = true;
                            ShutdownClients(r);
                        }

                        // The stream is stored even after a failed check; rejected is already set, so
                        // the outbound connection below is skipped.
                        r.CStream = sslStream;
                    }
                }
                else { exit = true; }
            }
            catch (Exception ex) { Debug("AcceptTcpClientSink() - Exception: {0}" + ex.Message); rejected = true; ShutdownClients(r); }


            try
            {
                // Only an accepted, non-rejected socket gets an outbound TcpClient, and only while
                // exit is false.
                if (r.Client != null && exit == false && rejected == false)
                {
                    r.TClient = new TcpClient();
                    Debug("#" + (r.Counter = ++connectCounter) + ": AcceptTcpClientSink() - Direct");
                    if (trafficViewer != null) trafficViewer.ProcessEvent("#" + r.Counter, "AcceptTcpClientSink() - Direct");
                    // The MiniRouterClients object is passed as async state into
                    // AcceptTcpClientConnect.
                    r.TClient.BeginConnect(serverhostname, serverport, AcceptTcpClientConnect, r);
                }
            }
            catch (Exception ex) { Debug("AcceptTcpClientSink() - Exception: {0}" + ex.Message); exit = true; ShutdownClients(r); }
        }

        /// <summary>
        /// Completes the outbound connect and starts the client handshake asynchronously. Any
        /// failure sets exit, which stops the router accepting further connections.
        /// </summary>
        private void AcceptTcpClientConnect(IAsyncResult ar)
        {
            MiniRouterClients routerClients = (MiniRouterClients)ar.AsyncState;
            if (exit == true) { ShutdownClients(routerClients); return; }

            if (trafficViewer != null) trafficViewer.ProcessEvent("#" + routerClients.Counter, "AcceptTcpClientConnect()");
            Debug("#" + routerClients.Counter + ": AcceptTcpClientConnect()");

            try { routerClients.TClient.EndConnect(ar); }
            catch (Exception) { if (trafficViewer != null) trafficViewer.ProcessEvent("#" + routerClients.Counter, "AcceptTcpClientConnect() - Exception"); Debug("#" + routerClients.Counter + ": AcceptTcpClientConnect() - Exception"); exit = true; ShutdownClients(routerClients); return; }

            try
            {
                // Setup encryption over this TCP stream
                routerClients.TStream = new SslStream(routerClients.TClient.GetStream(), false, RemoteCertificateValidation);
                X509CertificateCollection certs = null;
                // The mTLS certificate is offered only when configured; otherwise certs stays null
                // and no client certificate is sent.
                if (CentralManageabilityServer.mtlsCertificate != null) { certs = new X509Certificate2Collection(); certs.Add(CentralManageabilityServer.mtlsCertificate); }
                // The validation callback does not read sslPolicyErrors, so acceptance rests on
                // its root and CRL check, not on the empty target host name.
                routerClients.TStream.BeginAuthenticateAsClient(string.Empty, certs, MeshInterface.MeshUtils.GetSupportedSslProtocolType(true), false, OnAuthenticated, routerClients);
            }
            catch (Exception) { if (trafficViewer != null) trafficViewer.ProcessEvent("#" + routerClients.Counter, "AcceptTcpClientConnect() - Exception at sslstream creation."); Debug("#" + routerClients.Counter + ": AcceptTcpClientConnect() - Exception at sslstream creation."); exit = true; if (routerClients.TStream != null) { routerClients.TStream.Close(); routerClients.TStream.Dispose(); } ShutdownClients(routerClients); return; }
        }

        /// <summary>
        /// Local-to-remote pump: objs holds the pair and a 32000-byte buffer reused for every read.
        /// Each chunk is written synchronously to the TLS stream before the next BeginRead, which
        /// keeps chunks in order. A zero-byte read or a failed EndRead leaves len at 0 and closes
        /// the pair.
        /// </summary>
        private void ClientEndRead(IAsyncResult ar)
        {
            object[] objs = (object[])ar.AsyncState;
            MiniRouterClients routerClients = (MiniRouterClients)objs[0];
            byte[] buf = (byte[])objs[1];
            object clientStream = GetClientStream(routerClients);
            SslStream tStream = routerClients.TStream;

            if (exit == true) { ShutdownClients(routerClients); return; }
            int len = 0;
            // dynamic is used because clientStream is an SslStream or a NetworkStream, depending
            // on SecureMTLS.
            try { if ((routerClients.Client != null) && (routerClients.Client.Connected == true)) { len = ((dynamic)clientStream).EndRead(ar); } } catch (Exception) { }
            if (len > 0)
            {
                try
                {
                    if (trafficViewer != null) trafficViewer.ProcessTraffic(true, "#" + routerClients.Counter + " / " + len, buf, 0, len);
                    tStream.Write(buf, 0, len);
                    ((dynamic)clientStream).BeginRead(buf, 0, buf.Length, new AsyncCallback(this.ClientEndRead), objs);
                }
                catch (Exception) { ShutdownClients(routerClients); }
            }
            else { ShutdownClients(routerClients); return; }
        }

        /// <summary>
        /// Mirror of ClientEndRead for remote-to-local traffic; the viewer gets false as its
        /// direction flag.
        /// </summary>
        private void TClientEndRead(IAsyncResult ar)
        {
            object[] objs = (object[])ar.AsyncState;
            MiniRouterClients routerClients = (MiniRouterClients)objs[0];
            byte[] buf = (byte[])objs[1];
            object clientStream = GetClientStream(routerClients);
            SslStream tStream = routerClients.TStream;

            if (exit == true) { ShutdownClients(routerClients); return; }
            int len = 0;
            try { if ((routerClients.TClient != null) && (routerClients.TClient.Connected == true)) { len = tStream.EndRead(ar); } } catch (Exception) { }
            if (len > 0)
            {
                try
                {
                    if (trafficViewer != null) trafficViewer.ProcessTraffic(false, "#" + routerClients.Counter + " / " + len, buf, 0, len);
                    ((dynamic)clientStream).Write(buf, 0, len);
                    tStream.BeginRead(buf, 0, buf.Length, new AsyncCallback(this.TClientEndRead), objs);
                }
                catch (Exception) { ShutdownClients(routerClients); }
            }
            else { ShutdownClients(routerClients); return; }
        }

        /// <summary>
        /// Finishes the client handshake, requires the session to be encrypted, signed and mutually
        /// authenticated, then sends the cookie frame and starts both pumps; any exception closes
        /// the pair.
        /// </summary>
        private void OnAuthenticated(IAsyncResult asyncResult)
        {
            MiniRouterClients routerClients = (MiniRouterClients)asyncResult.AsyncState;
            object clientStream = GetClientStream(routerClients);
            SslStream tStream = routerClients.TStream;
            try
            {
                if (exit == true) { ShutdownClients(routerClients); return; }

                // Complete authentication of the SSL stream.
                tStream.EndAuthenticateAsClient(asyncResult);

                // Check if encryption is used and if it's mutually authenticated
                if ((!tStream.IsEncrypted) || (!tStream.IsMutuallyAuthenticated) || (!tStream.IsSigned))
                {
                    throw new Exception("The SSL stream does not meet security requirements.");
                }

                //Send the cookie
                byte[] cookieBuf = ASCIIEncoding.UTF8.GetBytes(cookie);
                using (var stream = new MemoryStream())
                {
                    // The frame is two big-endian 16-bit fields, a fixed value then the total
                    // length, followed by the cookie bytes. For a 20-byte cookie the length field
                    // is 4 + 20 = 24, written as bytes 00 18.
                    stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(1012))), 0, 2);
                    stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short)(4 + cookieBuf.Length))), 0, 2);
                    stream.Write(cookieBuf, 0, cookieBuf.Length);
                    var bytes = stream.ToArray();
                    tStream.Write(bytes, 0, bytes.Length);
                }

                // Each direction gets its own buffer because both reads are outstanding at once.
                byte[] buf = new byte[32000];
                ((dynamic)clientStream).BeginRead(buf, 0, buf.Length, new AsyncCallback(this.ClientEndRead), new object[] { routerClients, buf });

                byte[] buf2 = new byte[32000];
                tStream.BeginRead(buf2, 0, buf2.Length, new AsyncCallback(this.TClientEndRead), new object[] { routerClients, buf2 });
            }
            catch (Exception) { if (trafficViewer != null) trafficViewer.ProcessEvent("#" + routerClients.Counter, "OnAuthenticated() - Exception."); Debug("#" + routerClients.Counter + ": OnAuthenticated() - Exception."); ShutdownClients(routerClients); }
        }

        /// <summary>
        /// Serves both the accepted local TLS and the outbound TLS. It ignores the chain and
        /// sslPolicyErrors, so the result depends only on GetCertificateStatusWithCRL with the
        /// configured root and CRL.
        /// </summary>
        private bool RemoteCertificateValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (certificate == null) { Debug("The remote TLS server certificate is not available."); return false; }
            var cert = new X509Certificate2(certificate);

            var validationResult = ((ICertificateOperations)new CertificateOperations(null, null)).GetCertificateStatusWithCRL(cert, CentralManageabilityServer.rootCertificate, CentralManageabilityServer.CRL);
            // Both NoError and NoCRL (no CRL to check against) count as acceptable; any other status, including revocation found
            // through the CRL, rejects the handshake.
            if (validationResult.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoError
                && validationResult.code != CertificateOperations.ValidationStatus.EnumCertificateStatus.NoCRL)
            {
                // Invalid certificate
                Debug("#Error: " + validationResult.message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// On failure it closes the pair and returns null; the callers' dynamic calls on null then
        /// throw inside their own try blocks and end the pair there.
        /// </summary>
        private object GetClientStream(MiniRouterClients routerClients)
        {
            try { if (SecureMTLS) return routerClients.CStream; else return routerClients.Client.GetStream(); } catch (Exception ex) { Debug("GetClientStream - Exception: {0}" + ex.Message); ShutdownClients(routerClients); return null; }
        }
    }
}
