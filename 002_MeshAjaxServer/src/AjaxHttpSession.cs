/*
 * Bridges one browser HTTP request, received through HttpListener, to a target web server reached
 * over a mesh tunnel, and relays the target's raw HTTP response back. StartTunnel opens a
 * SerialTunnel once the shared LocalSwarmServer is connected. When the tunnel reports it is
 * connected, KickStartSession rebuilds the browser request as raw HTTP and sends it. Each block
 * the tunnel delivers then goes through ProcessData, which parses the status line and headers and
 * forwards the body by Content-Length, by chunk decoding or until close. A 401 can be replaced by
 * a login page, and listed paths can have text swapped via the static SwapChanges table.
 * ResetSession ends the exchange, closes the tunnel and removes the session from the server; the
 * context field is the only handle to the browser response and is set to null once anything
 * finishes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using MeshInterface;
using MeshServersCommon;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.IO;
using MeshServersCommon.code;
using emaUtils = MeshServersCommon.code.EmaUtils;

namespace MeshAjaxServer
{
    /// <summary>
    /// The constructor sets only timestamps and a helper, so server, context, nodeidhex, targeturl
    /// and targetport must be assigned before StartTunnel or any callback runs, because those
    /// methods dereference them.
    /// </summary>
    public class AjaxHttpSession : IDisposable
    {
        #region Members
        public CentralAjaxServer ajaxserver;
        public HttpListenerContext context;
        public DateTime creation;
        public DateTime lastuse;
        public string username;
        public Guid userid;
        public string nodeidhex;
        public PolicyInfoBlock mi;
        public int targetport;
        public Uri targeturl;
        public IPAddress targetaddress;
        public LocalSwarmServer server;
        /// <summary>
        /// Current tunnel; it is copied and cleared under contextlock before Close, so a concurrent
        /// caller sees null rather than a tunnel that is closing.
        /// </summary>
        private SerialTunnel serialtunnel;
        private bool response_header_processed;
        /// <summary>
        /// Body framing mode: a positive value is the count of Content-Length bytes still to
        /// forward, -1 means the target sends chunked data, -2 means forward everything until the
        /// tunnel ends, and 0 means the body is complete. ResetSession sets it back to -1.
        /// </summary>
        private long response_size;
        /// <summary>
        /// Set when SwapChanges has an entry for the target path; the body is then held whole so
        /// replacements run on complete text, and the flag is cleared after the swapped body is
        /// written.
        /// </summary>
        private bool performAjaxParsing;
        public bool TerminateTls;
        public bool UseOob;
        /// <summary>
        /// True from tunnel creation until ResetSession, so repeated StartTunnel calls do not open
        /// a second tunnel for the same request.
        /// </summary>
        private bool kicked;
        /// <summary>
        /// Records that the tunnel reached the connected state at least once; a later disconnect
        /// then ends the session without sending the 503 error page.
        /// </summary>
        private bool wasconnected;
        public DateTime Expire = DateTime.MaxValue;
        /// <summary>
        /// Decides how the scheme of a Location header is rewritten, so redirects match the
        /// browser's own connection.
        /// </summary>
        public bool RequestIsSecureConnection;
        /// <summary>
        /// When set, it is sent as the Authorization header of the rebuilt request, ahead of the
        /// copied browser headers.
        /// </summary>
        public string authheader;
        /// <summary>
        /// Guards the swaps of serialtunnel and context between tunnel callbacks and the close
        /// methods.
        /// </summary>
        public object contextlock = new object();
        public HttpSessionState State;
        public bool simpleAuthArgs = false;

        /// <summary>
        /// Bytes received from the tunnel and not yet forwarded: first the partial header, then
        /// body bytes waiting for framing or for the whole-body swap.
        /// </summary>
        private MemoryStream response_accumulator = new MemoryStream();
        public MemoryStream pending = new MemoryStream();

        /// <summary>
        /// Shared by every session: maps a target AbsolutePath to an ArrayList of string pairs,
        /// each a search text and its replacement, applied in list order by PerformAjaxSwap.
        /// </summary>
        public static Hashtable SwapChanges = new Hashtable();

        public object Tag;
        /// <summary>
        /// When true, a 401 from the target is relayed to the browser as status 299.
        /// </summary>
        public bool IeErrorEscape = false;

        private EmaUtils emaUtils;

        /// <summary>
        /// Realm stored in the mesh database for the target node; when non-empty, a
        /// WWW-Authenticate realm that differs from it aborts the exchange with Access Denied. Null
        /// or empty skips the check.
        /// </summary>
        private string CurrentRealm;
        #endregion

        /// <summary>
        /// Stamps creation and last-use times and creates the hex helper; nothing else is ready
        /// yet.
        /// </summary>
        public AjaxHttpSession()
        {
            // Each AddHttpContextTrackingCheck call hands the server the current context and a
            // short checkpoint label; here context is still null.
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "A1");
            this.creation = DateTime.Now;
            this.lastuse = DateTime.Now;
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "A2");
            emaUtils = new EmaUtils();
        }

        #region Destructor
        /// <summary>
        /// Tears down both ends: CloseTunnel stops the mesh side, CloseBrowser fails any unfinished
        /// browser response with 500, then buffered bytes are discarded. Any later use of pending
        /// sees null.
        /// </summary>
        public void Dispose()
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "Z1");
            State = HttpSessionState.Closed;
            CloseTunnel();
            CloseBrowser();
            response_accumulator.SetLength(0);
            pending = null;
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "Z2");
        }

        /// <summary>
        /// Marks the session closed and closes the tunnel at most once: the field is copied and
        /// cleared under the lock before Close runs, so a second caller, including a tunnel
        /// callback, finds null and does nothing.
        /// </summary>
        public void CloseTunnel()
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "B1");
            State = HttpSessionState.Closed;
            lock (contextlock)
            {
                if (serialtunnel != null)
                {
                    SerialTunnel t = serialtunnel;
                    serialtunnel = null;
                    t.Close();
                }
            }
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "B2");
        }

        /// <summary>
        /// Returns from inside the lock when context is already null, which skips the final
        /// checkpoint.
        /// </summary>
        public void CloseBrowser()
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "C1");
            State = HttpSessionState.Closed;
            lock (contextlock)
            {
                if (context == null) return;
                // The pending response is failed with status 500 and a reason, and the reference
                // is dropped so nothing else in the session writes to it.
                CentralAjaxServer.Server.FailHttpContextTracking(context, 500, "Closing session");
                context = null;
            }
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "C2");
        }
        #endregion
        #region Methods

        /// <summary>
        /// Does nothing while kicked is set, and proceeds only when nodeidhex is known and the
        /// swarm server is connected; otherwise server_OnConnectionStateChanged calls it again when
        /// the server connects.
        /// </summary>
        public void StartTunnel()
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "D1");
            if (kicked)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "D2");
                return;
            }
            lock (contextlock)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "D3");
                // Any older tunnel is closed first; this also sets State to Closed, which the
                // StartTunnel state below replaces.
                if (serialtunnel != null) { CloseTunnel(); }
            }
            if ((nodeidhex != null) && (server.CurrentState == LocalSwarmServer.State.Connected))
            {
                try
                {
                    // A failed lookup leaves CurrentRealm null, which turns off the realm
                    // comparison in ProcessData.
                    CurrentRealm = MeshDatabase.GetEndpointConnectRealm(emaUtils.HexToByteArray(nodeidhex));
                }
                catch (Exception ex) {
                    CurrentRealm = null;
                }
                State = HttpSessionState.StartTunnel;
                // Without a target IP the tunnel goes to targetport on the node itself and honours
                // UseOob; with one, the node relays to that IP endpoint. Handlers are attached
                // before Start, so state changes or data raised during Start reach this session.
                if ((targetaddress == null))
                {
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "D4");
                    serialtunnel = new SerialTunnel(server, MeshUtils.HexToBytes(nodeidhex), UseOob, TerminateTls, (ushort)targetport, this);
                    serialtunnel.onConnectionStateChanged += serialtunnel_OnConnectionStateChanged;
                    serialtunnel.onData += serialtunnel_OnData;
                    serialtunnel.Start();
                    // kicked is set only after Start returns, so if construction or Start throws,
                    // the guard stays open for another attempt.
                    kicked = true;
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "D5");
                }
                else
                {
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "D6");
                    serialtunnel = new SerialTunnel(server, MeshUtils.HexToBytes(nodeidhex), new IPEndPoint(targetaddress, targetport), TerminateTls, this);
                    serialtunnel.onConnectionStateChanged += serialtunnel_OnConnectionStateChanged;
                    serialtunnel.onData += serialtunnel_OnData;
                    serialtunnel.Start();
                    kicked = true;
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "D7");
                }
                
            }
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "D8");
        }

        /// <summary>
        /// On connect it starts the tunnel; on disconnect it fails any waiting browser response
        /// with 503, resets this session and asks the server to drop the swarm session. Other
        /// states change nothing.
        /// </summary>
        public void server_OnConnectionStateChanged(LocalSwarmServer sender)
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "E1");
            if (server.CurrentState == LocalSwarmServer.State.Connected)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "E2");
                State = HttpSessionState.ServerConnected;
                StartTunnel();
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "E3");
            }
            else if (server.CurrentState == LocalSwarmServer.State.Disconnected)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "E4");
                State = HttpSessionState.ServerDisconnected;
                // context is cleared right after failing it, so ResetSession does not try to
                // answer the browser a second time.
                if (context != null)
                {
                    CentralAjaxServer.Server.FailHttpContextTracking(context, 503, "Relay server disconnected.");
                    context = null;
                }
                ResetSession();
                // RemoveSwarmSession receives the swarm server whose state changed.
                CentralAjaxServer.Server.RemoveSwarmSession(sender);
            }
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "E6");
        }

        /// <summary>
        /// Every block from the tunnel is passed whole to ProcessData, which does all buffering and
        /// parsing.
        /// </summary>
        void serialtunnel_OnData(SerialTunnel sender, byte[] data)
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "F1");
            State = HttpSessionState.GotData;
            ProcessData(data, data.Length);
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "F2");
        }

        /// <summary>
        /// The field is read once into t because CloseTunnel on another thread can set it to null;
        /// a null field means the session already let go of the tunnel, and the event is ignored.
        /// </summary>
        void serialtunnel_OnConnectionStateChanged(SerialTunnel sender, MeshTcpTunnelStream.TcpDisconnectCodes errorcode, byte[] leader)
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "G1");
            SerialTunnel t = serialtunnel;
            if (t == null)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "G2");
                return;
            }

            // Once connected, the browser request is sent through KickStartSession; wasconnected
            // remembers this for the disconnect branch below.
            if (t.connected)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "G3");
                wasconnected = true;
                KickStartSession();
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "G4");
            }
            // A tunnel that is neither connected nor still trying has ended. Output written so far
            // is flushed, and an error page is sent only if the tunnel never connected, since
            // after a connection ProcessData may already have set the status and written body
            // bytes.
            if (t.connected == false && t.tryingconnect == false)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "G5");
                try { if (context != null) context.Response.OutputStream.Flush(); } catch {}
                if (wasconnected == false)
                {
                    SendBrowserDisconnect(errorcode, leader);
                }
                // ResetSession already closes the tunnel through CloseTunnel; clearing the field
                // and calling CloseTunnel again only marks the state closed.
                ResetSession();
                serialtunnel = null;
                CloseTunnel();
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "G6");
            }
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "G7");
        }

        /// <summary>
        /// Logs a warning and sends the browser a plain 503 whose status description names the
        /// disconnect reason; unlisted codes give an empty reason. The write is asynchronous and
        /// context is cleared at once, so WriteEndSinkClose owns closing that response. If context
        /// is already null, the exception is swallowed and nothing is sent.
        /// </summary>
        private void SendBrowserDisconnect(MeshTcpTunnelStream.TcpDisconnectCodes errorcode, byte[] leader)
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "H1");
            string str;
            string more = "";
            switch (errorcode)
            {
                case MeshTcpTunnelStream.TcpDisconnectCodes.Unknown: { str = "Unknown error occured"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.NoLeaderNodeFound: { str = "Target node not found or not routable"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.TargetNodeNotFound: { str = "Target node not found or not routable"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.TlsSecurityFailed: { str = "TLS security setup failed"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.RemoteDisconnect: { str = "Unable to connect to remote target"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.ExceptionError: { str = "Exception error occured"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.LeaderDisconnect: { str = "Leader disconnection"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.ConsoleDisconnect: { str = "Console disconnection"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.BadCommand: { str = "Bad protocol command"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.AuthFailed: { str = "Authentication Failed"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.AuthRequired: { str = "Authentication Required"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.ForcedDisconnection: { str = "Forced disconnection"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.DuplicateAgent: { str = "Duplicate agent identified"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.MaxSocketsReached: { str = "Maximum number of connections reached"; break; }
                case MeshTcpTunnelStream.TcpDisconnectCodes.AccessDenied: { str = "Access Denied"; break; }
                default: { str = ""; break; }
            }
            if (TerminateTls) more += ", TLS";
            if (UseOob) more += ", OOB";
            // Only the first 8 hex digits, that is 4 bytes, of the leader id are shown, so leader
            // must hold at least 4 bytes.
            if (leader != null) more += ", LEADER=0x" + MeshUtils.BytesToHex(leader).Substring(0, 8);

            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "H2");

            // targeturl can be null after ResetSession; the null-conditional keeps the log line
            // from throwing.
            String errmsg = "User:" + username + " Error:HTTP 503, Browser Disconnect: " + str + ", URL: " + targeturl?.ToString() + more;
            CentralAjaxServer.Server.Debug(SoftwareManager.EventSeverity.Warning, errmsg);

            // Example: AccessDenied with TerminateTls on and no leader gives "HTTP Error 503 -
            // Access Denied (<target url>, TLS).".
            string outStr = string.Format("HTTP Error 503 - {0} ({1}{2}).", str, targeturl, more);
            byte[] outStrBytes = UTF8Encoding.UTF8.GetBytes(outStr);
            try
            {
                context.Response.StatusCode = 503;
                context.Response.StatusDescription = str;
                // ContentLength64 uses the UTF-8 byte count, not the character count, so non-ASCII
                // text is framed correctly.
                context.Response.ContentLength64 = outStrBytes.Length;
                context.Response.OutputStream.BeginWrite(outStrBytes, 0, outStrBytes.Length, WriteEndSinkClose, context);
                context = null;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Completion callback for the error page; the context arrives in AsyncState because the
        /// session field is already null. Failures of EndWrite and Close are ignored, so the
        /// context is always removed from server tracking.
        /// </summary>
        private void WriteEndSinkClose(IAsyncResult r)
        {
            HttpListenerContext c = (HttpListenerContext)r.AsyncState;
            try { c.Response.OutputStream.EndWrite(r); }
            catch (Exception ex) {
            }
            try { c.Response.Close(); }
            catch (Exception ex) {
            }
            CentralAjaxServer.Server.RemoveHttpContextTracking(c);
        }

        /// <summary>
        /// Rebuilds the browser request as raw HTTP text and sends it through the tunnel, with the
        /// body appended when there is one. Does nothing when context is null, as after the browser
        /// side has been failed or finished.
        /// </summary>
        public void KickStartSession()
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "I1");
            if (context == null)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "I2");
                return;
            }
            State = HttpSessionState.Kicked;
            this.lastuse = DateTime.Now;
            StringBuilder builder = MeshUtils.GetStringBuilder();
            // The path comes from targeturl.PathAndQuery, not the browser's URL, while method and
            // protocol version are copied. Example: GET, PathAndQuery /a?b=1 and version 1.1 give
            // "GET /a?b=1 HTTP/1.1".
            builder.AppendFormat("{0} {1} HTTP/{2}\r\n", context.Request.HttpMethod, targeturl.PathAndQuery, context.Request.ProtocolVersion);
            if (authheader != null) { builder.AppendFormat("Authorization: {0}\r\n", authheader); }
            // Content-Length is written only here, so the copy loop skips the browser's own
            // Content-Length to avoid sending it twice; MeshR2TXAuth is also held back from the
            // target.
            if (context.Request.ContentLength64 > 0) { builder.AppendFormat("Content-Length: {0}\r\n", context.Request.ContentLength64); }
            foreach (string key in context.Request.Headers.AllKeys) { if ((key != "Content-Length") && (key != "MeshR2TXAuth")) { builder.AppendFormat("{0}: {1}\r\n", key, context.Request.Headers[key]); } }
            builder.Append("\r\n");

            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "I3");
            // A length of zero means no body, so only the header text is sent.
            if (context.Request.ContentLength64 == 0)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "I4");
                SerialWrite(builder.ToString());
            }
            else
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "I5");
                byte[] bin = UTF8Encoding.UTF8.GetBytes(builder.ToString());
                MemoryStream ms = MeshUtils.GetMemoryStream();
                ms.Write(bin, 0, bin.Length);
                // A negative ContentLength64 means HttpListener has no declared length; the body
                // is then read to its end and re-sent as one chunk followed by the terminating
                // zero chunk.
                bool chunkedBody = (context.Request.ContentLength64 < 0);
                bin = new byte[(int)Math.Max(context.Request.ContentLength64, 0)];
                int ptr = 0;
                try
                {
                    if (chunkedBody)
                    {
                        MemoryStream body = new MemoryStream();
                        context.Request.InputStream.CopyTo(body);
                        bin = body.ToArray();
                        ptr = bin.Length;
                    }
                    // With a known length the loop reads until exactly ContentLength64 bytes have
                    // arrived; a read returning 0 earlier throws, and any failure resets the
                    // session, which marks the browser response as status 500.
                    while (ptr < bin.Length)
                    {
                        int n = context.Request.InputStream.Read(bin, ptr, bin.Length - ptr);
                        if (n <= 0) throw new IOException("Request body ended early");
                        ptr += n;
                    }
                }
                catch (Exception ex)
                {
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "I6");
                    ResetSession();
                    return;
                }
                if (chunkedBody && bin.Length > 0)
                {
                    // Example: a 300-byte body is sent as 12C and CRLF, the 300 bytes, then CRLF,
                    // 0 and two CRLFs; an empty body is sent as just 0 and two CRLFs.
                    byte[] chunkHead = UTF8Encoding.UTF8.GetBytes(bin.Length.ToString("X") + "\r\n");
                    ms.Write(chunkHead, 0, chunkHead.Length);
                }
                ms.Write(bin, 0, bin.Length);
                if (chunkedBody)
                {
                    byte[] chunkTail = UTF8Encoding.UTF8.GetBytes((bin.Length > 0 ? "\r\n" : "") + "0\r\n\r\n");
                    ms.Write(chunkTail, 0, chunkTail.Length);
                }
                // The whole request goes out in one SerialWrite before the pooled stream and
                // builder are returned.
                SerialWrite(ms.ToArray(), 0, (int)ms.Length);
                MeshUtils.RecycleMemoryStream(ms);
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "I7");
            }
            MeshUtils.RecycleStringBuilder(builder);
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "I8");
        }

        /// <summary>
        /// Encodes the text as UTF-8 and sends it; when the tunnel is missing or not connected, the
        /// data is dropped without error.
        /// </summary>
        public void SerialWrite(string str)
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "J1");
            byte[] buf = UTF8Encoding.UTF8.GetBytes(str);
            if (serialtunnel != null && serialtunnel.connected)
                serialtunnel.Send(buf, 0, buf.Length);
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "J2");
        }

        /// <summary>
        /// Byte form of SerialWrite; data is also dropped silently when no connected tunnel exists.
        /// </summary>
        public void SerialWrite(byte[] buffer, int offset, int count)
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "K1");
            if (serialtunnel != null && serialtunnel.connected)
                serialtunnel.Send(buffer, offset, count);
        }
        #endregion
        #region Server to Browser
        /// <summary>
        /// Appends tunnel data to response_accumulator and only buffers until a full header block
        /// is present. Once the header is parsed it sets status and headers and picks the framing
        /// mode in response_size; each later call forwards what that mode allows. Data arriving
        /// after context is null is dropped, and any exception resets the session.
        /// </summary>
        private void ProcessData(byte[] data, int len)
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N1");
            try
            {
                if (context == null)
                {
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N2");
                    return;
                }
                if ((data != null) && (len > 0)) response_accumulator.Write(data, 0, len);

                if (response_header_processed == false)
                {
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N3");
                    // The header end is found in a UTF-8 decoded copy and its character index is
                    // then used as a byte offset, which matches only while the header bytes are
                    // single-byte characters.
                    string str = UTF8Encoding.UTF8.GetString(response_accumulator.GetBuffer(), 0, (int)response_accumulator.Length);
                    int headerEndPtr = str.IndexOf("\r\n\r\n");
                    if (headerEndPtr < 0)
                    {
                        CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N4");
                        return;
                    }
                    string header = str.Substring(0, headerEndPtr);
                    // Body bytes that arrived with the header are moved to the start of the
                    // accumulator. Example: 100 bytes with the blank line at index 60 keep the 36
                    // bytes from offset 64.
                    byte[] accbuf = response_accumulator.ToArray();
                    int acclen = (int)response_accumulator.Length;
                    response_accumulator.SetLength(0);
                    if ((acclen - (headerEndPtr + 4)) > 0) response_accumulator.Write(accbuf, headerEndPtr + 4, (acclen - (headerEndPtr + 4)));

                    string[] headerlines = header.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // The status line is split at its first two spaces. Example: "HTTP/1.1 404 Not
                    // Found" gives i=8, j=12, code text " 404" (TryParse accepts the leading
                    // space) and description "Not Found". A status line with fewer than two spaces
                    // makes Substring throw, which resets the session.
                    int i = headerlines[0].IndexOf(' ');
                    int j = headerlines[0].IndexOf(' ', i + 1);
                    var version = headerlines[0].Substring(0, i);
                    var statusCodeStr = headerlines[0].Substring(i, j - i);
                    int outInt;
                    var statusDescription = headerlines[0].Substring(j + 1);

                    if (Int32.TryParse(statusCodeStr, out outInt)) context.Response.StatusCode = outInt;
                    var statusCode = 200;
                    Int32.TryParse(statusCodeStr, out statusCode);
                    // The parsed code is applied again and kept in statusCode for the 401 checks
                    // below; with IeErrorEscape a 401 becomes 299, while the description text
                    // stays as the target sent it.
                    context.Response.StatusCode = statusCode;
                    if (IeErrorEscape == true)
                    {
                        if (statusCode == 401) context.Response.StatusCode = 299;
                    }
                    context.Response.StatusDescription = statusDescription;
                    // Cache-Control is forced to no-cache, and a Cache-Control header from the
                    // target is ignored further down.
                    context.Response.Headers.Set("Cache-Control", "no-cache");
                    context.Response.SendChunked = false;
                    // Framing starts at 0; an HTTP/1.0 response is relayed chunked to the browser
                    // and read until the tunnel closes (-2). Headers parsed later can still change
                    // the mode.
                    response_size = 0;
                    if (header.StartsWith("HTTP/1.0"))
                    {
                        context.Response.SendChunked = true;
                        response_size = -2;
                    }

                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N5");
                    // When the target asks for authentication and a login page template exists,
                    // the browser gets that page instead of the target's 401 body. Headers other
                    // than Content-Length, Location and WWW-Authenticate are copied first; without
                    // a Basic or Digest challenge, processing falls through to the normal header
                    // copy.
                    if ((statusCode == 401) && (CentralAjaxServer.Server.rloginpage != null))
                    {
                        string loginpage = CentralAjaxServer.Server.rloginpage;
                        string realm = "";
                        string method = context.Request.HttpMethod;
                        string nonce = "";
                        string qop = "";
                        string path = targeturl.PathAndQuery;
                        string cnonce = "";
                        string nc = "";
                        int authType = 0;

                        CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N6");
                        for (int i2 = 1; i2 < headerlines.Length; i2++)
                        {
                            String[] tokens = headerlines[i2].Split(new string[] { ": " }, StringSplitOptions.RemoveEmptyEntries);
                            if ((tokens.Length == 2) && (tokens[0].CompareTo("Content-Length") != 0) && (tokens[0].CompareTo("Location") != 0))
                            {
                                if (tokens[0].CompareTo("WWW-Authenticate") == 0)
                                {
                                    if (tokens[1].StartsWith("Basic"))
                                    {
                                        authType = 1;
                                        realm = GetHttpArgValue(tokens[1], "realm");
                                    }
                                    else if (tokens[1].StartsWith("Digest"))
                                    {
                                        authType = 2;
                                        realm = GetHttpArgValue(tokens[1], "realm");
                                        nonce = GetHttpArgValue(tokens[1], "nonce");
                                        qop = GetHttpArgValue(tokens[1], "qop");
                                    }

                                    // if this is not a crypted tunnel we can't validate the realm - it is not 100% safe otherwise
                                    if ((!string.IsNullOrEmpty(CurrentRealm))&&(realm!= CurrentRealm))
                                    {
                                        CentralAjaxServer.Server.Debug(SoftwareManager.EventSeverity.Warning, "Different realm reported by Endpoint, operation cancelled: " + nodeidhex);
                                        SendBrowserDisconnect(MeshTcpTunnelStream.TcpDisconnectCodes.AccessDenied, null);
                                    }
                                }
                                else
                                {
                                    try { context.Response.Headers.Add(tokens[0], tokens[1]); } catch (Exception ex) { continue; }
                                }
                            }
                        }
                        // authType 1 is Basic and 2 is Digest. Marking the header processed keeps
                        // ResetSession from replacing the page's status with 500.
                        if (authType > 0)
                        { // Handle "Authenticate" header
                            response_header_processed = true;

                            // Perform arg substitution

                            if (simpleAuthArgs)
                            {
                                // The simple form is plain text: a MeshAuth line, then realm,
                                // method, nonce, qop, path, cnonce and nc, one per line; cnonce
                                // and nc are always empty here.
                                loginpage = (
                                      "MeshAuth\r\n" +
                                      realm + "\r\n" +
                                      method + "\r\n" +
                                      nonce + "\r\n" +
                                      qop + "\r\n" +
                                      path + "\r\n" +
                                      cnonce + "\r\n" +
                                      nc + "\r\n"
                                    );
                            }
                            else
                            {
                                // The HTML form hides the same seven values, HTML-encoded, in
                                // spans input1 to input7 and puts them where the template holds
                                // the ARGS marker; a template without the marker is sent
                                // unchanged.
                                string arginsert = (
                                      "<span id=\"input1\" style=\"display:none\">" + WebUtility.HtmlEncode(realm) + "</span>" +
                                      "<span id=\"input2\" style=\"display:none\">" + WebUtility.HtmlEncode(method) + "</span>" +
                                      "<span id=\"input3\" style=\"display:none\">" + WebUtility.HtmlEncode(nonce) + "</span>" +
                                      "<span id=\"input4\" style=\"display:none\">" + WebUtility.HtmlEncode(qop) + "</span>" +
                                      "<span id=\"input5\" style=\"display:none\">" + WebUtility.HtmlEncode(path) + "</span>" +
                                      "<span id=\"input6\" style=\"display:none\">" + WebUtility.HtmlEncode(cnonce) + "</span>" +
                                      "<span id=\"input7\" style=\"display:none\">" + WebUtility.HtmlEncode(nc) + "</span>");
                                loginpage = loginpage.Replace("#############ARGS#############", arginsert);
                            }

                            // The page is written synchronously with an exact Content-Length, and
                            // ResetSession then completes the exchange; write errors are ignored
                            // so the reset still runs.
                            byte[] loginpagebin = UTF8Encoding.UTF8.GetBytes(loginpage);

                            try
                            {
                                context.Response.ContentLength64 = loginpagebin.Length;
                                context.Response.OutputStream.Write(loginpagebin, 0, loginpagebin.Length);
                            }
                            catch (Exception ex)
                            {
                            }
                            ResetSession();
                            return;
                        }
                    }

                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N7");
                    // Normal header copy with case-insensitive names. Each line is split on ": ",
                    // and lines that do not give exactly two parts, such as a value that itself
                    // contains ": ", are skipped.
                    for (int i2 = 1; i2 < headerlines.Length; i2++)
                    {
                        String[] tokens = headerlines[i2].Split(new string[] { ": " }, StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Length == 2)
                        {
                            if (string.Compare(tokens[0], "Content-Length", true) == 0)
                            {
                                long l1;
                                // response_size takes the parsed length. Example: Content-Length:
                                // 512 leaves 512 bytes still to forward.
                                if (long.TryParse(tokens[1], out l1)) { context.Response.ContentLength64 = l1; }
                                response_size = l1;
                            }
                            else if (string.Compare(tokens[0], "Content-Type", true) == 0)
                            {
                                context.Response.ContentType = tokens[1];
                            }
                            else if (string.Compare(tokens[0], "Cache-Control", true) == 0)
                            {
                            }
                            else if (string.Compare(tokens[0], "Transfer-Encoding", true) == 0)
                            {
                                // Chunked data from the target selects mode -1: ProcessData
                                // decodes the chunks and HttpListener re-chunks them toward the
                                // browser.
                                if (string.Compare(tokens[1], "chunked", true) == 0)
                                {
                                    context.Response.SendChunked = true;
                                    response_size = -1;
                                }
                            }
                            else if (string.Compare(tokens[0], "Access-Control-Allow-Origin", true) == 0)
                            {
                            }
                            else if (string.Compare(tokens[0], "Connection", true) == 0)
                            {
                                // Connection: close with no length seen yet selects
                                // read-until-close (-2); a Content-Length line that comes later
                                // still sets a positive size, so header order decides.
                                if (string.Compare(tokens[1], "close", true) == 0)
                                {
                                    if (response_size == 0) response_size = -2;
                                    context.Response.SendChunked = true;
                                }
                            }
                            else if (string.Compare(tokens[0], "Location", true) == 0)
                            {
                                // The redirect scheme is rewritten to match how the browser
                                // reached this server; Replace changes every occurrence in the
                                // value, not only the leading scheme.
                                if (((RequestIsSecureConnection == true) && (tokens[1].StartsWith("http://")))) { tokens[1] = tokens[1].Replace("http://", "https://"); }
                                if (((RequestIsSecureConnection == false) && (tokens[1].StartsWith("https://")))) { tokens[1] = tokens[1].Replace("https://", "http://"); }
                                context.Response.RedirectLocation = tokens[1];
                            }
                            else if (string.Compare(tokens[0], "Server", true) == 0)
                            {
                                // remove the server tag
                            }
                            else
                            {
                                // Headers.Set replaces any earlier value of the same name; headers
                                // HttpListener refuses are skipped.
                                try { context.Response.Headers.Set(tokens[0], tokens[1]); } catch (Exception ex) { continue; }
                            }
                        }
                    }

                    // Swapping is chosen per target path; when on, the body is held until it is
                    // complete.
                    if (SwapChanges.ContainsKey(targeturl.AbsolutePath)) { performAjaxParsing = true; }
                    response_header_processed = true;
                }

                // Forward the rest of the data
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N8");
                // Content-Length mode. Without swapping, whatever has arrived is forwarded at
                // once; with swapping, nothing is sent until the accumulator holds the whole body.
                if (response_size > 0)
                {
                    if ((performAjaxParsing == false) || (response_accumulator.Length >= response_size))
                    {
                        CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N9");
                        byte[] buf = response_accumulator.ToArray();
                        long bytes = response_accumulator.Length;
                        // Never forwards more than the bytes still due, so data past the body is
                        // not written.
                        if (bytes > response_size) { bytes = response_size; }
                        if (performAjaxParsing == false)
                        {
                            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N10");
                            context.Response.OutputStream.Write(buf, 0, (int)bytes);
                        }
                        else
                        {
                            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N11");
                            byte[] outbin;
                            // A gzip body is decompressed before the swap and sent uncompressed,
                            // so the Content-Encoding header is removed.
                            if (string.Compare(context.Response.Headers["Content-Encoding"], "gzip", true) == 0)
                            {
                                outbin = GZIPDecompress(buf, 0, (int)bytes);
                                outbin = PerformAjaxSwap(outbin, 0, outbin.Length);
                                context.Response.Headers.Remove("Content-Encoding");
                            }
                            else { outbin = PerformAjaxSwap(buf, 0, (int)bytes); }
                            // Content-Length is corrected only when it still equals the original
                            // body size. Example: 1000 bytes that grow to 1012 after replacement
                            // change ContentLength64 from 1000 to 1012.
                            if ((outbin.Length != bytes) && (context.Response.ContentLength64 == bytes)) { context.Response.ContentLength64 = outbin.Length; }
                            context.Response.OutputStream.Write(outbin, 0, outbin.Length);
                            performAjaxParsing = false;
                        }

                        // BytesOut counts body bytes as received from the target, before any
                        // decompression or swap.
                        CentralAjaxServer.Server.BytesOut += (ulong)bytes;
                        // The remaining size drops by what was accumulated; at zero the response
                        // is closed through the server's tracking.
                        response_size -= response_accumulator.Length;
                        if (response_size == 0)
                        {
                            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N12");
                            CentralAjaxServer.Server.CloseHttpContextTracking(context);
                            if (bytes < response_accumulator.Length)
                            {
                                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N13");
                                Array.Copy(buf, (int)bytes, response_accumulator.GetBuffer(), 0, (int)(response_accumulator.Length - bytes));
                            }
                            else
                            {
                                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N14");
                                response_accumulator.SetLength(0);
                            }
                        }
                        else
                        {
                            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N15");
                            response_accumulator.SetLength(0);
                        }
                    }
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N16");
                }

                // Handle chunked transfer
                if ((response_size == -1) && (response_accumulator.Length > 0))
                {
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N17");
                    // Each pass needs a complete size line plus the data and its trailing CRLF
                    // before anything is written; a partial chunk stays buffered for the next
                    // call.
                    int written = 0;
                    while (true)
                    {
                        if (response_accumulator.Length < 4) break;

                        // Decode chunk
                        string str = UTF8Encoding.UTF8.GetString(response_accumulator.GetBuffer(), 0, (int)response_accumulator.Length);
                        int headerEndPtr = str.IndexOf("\r\n");
                        if (headerEndPtr < 0) return; // No line termination found, try again when more data comes in.
                        string header = str.Substring(0, headerEndPtr);
                        // payloadStart counts the size line's CRLF and the CRLF after the data, so
                        // payloadStart + chunkSize is the full length of one chunk. Example: "1A",
                        // CRLF, 26 data bytes, CRLF gives headerEndPtr 2, data written from offset
                        // 4, and 32 bytes consumed.
                        int payloadStart = headerEndPtr + 4;
                        int chunkSize = 0;
                        if (headerEndPtr > 0)
                        {
                            // A size line that is not plain hex, such as one with chunk
                            // extensions, leaves chunkSize at 0 and is handled as the last chunk.
                            try { chunkSize = int.Parse(header, System.Globalization.NumberStyles.AllowHexSpecifier); } catch (Exception ex) { }
                        }

                        // Last chunk
                        if (chunkSize == 0)
                        {
                            // A zero-size chunk ends the body; anything after it is not forwarded,
                            // and ResetSession finishes the response.
                            ResetSession();
                            return;
                        }

                        // Wait more data if we don't have the entire chunk
                        if (response_accumulator.Length < (payloadStart + chunkSize)) { break; }

                        // Send the chunk
                        byte[] acc = response_accumulator.GetBuffer();
                        // Chunk data starts just after the size line's CRLF, at headerEndPtr + 2.
                        context.Response.OutputStream.Write(acc, headerEndPtr + 2, chunkSize);

                        // Push the rest of the accumulated buffer forward
                        int accLength = (int)response_accumulator.Length;
                        // The consumed chunk is removed by shifting the remaining bytes to the
                        // front of the buffer and shortening the stream.
                        if (accLength > (payloadStart + chunkSize)) { Array.Copy(acc, payloadStart + chunkSize, acc, 0, (accLength - (payloadStart + chunkSize))); }
                        response_accumulator.SetLength(accLength - (payloadStart + chunkSize));
                        written += (payloadStart + chunkSize);
                    }
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N18");
                    return;
                }
                else if ((response_size == -2) && (response_accumulator.Length > 0) && (!performAjaxParsing))
                {
                    // Read-until-close mode without swapping forwards each block as it arrives;
                    // with swapping, data waits in the accumulator and ResetSession writes the
                    // swapped text when the tunnel ends.
                    CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N19");
                    byte[] buf = response_accumulator.ToArray();
                    context.Response.OutputStream.Write(buf, 0, buf.Length);
                    response_accumulator.SetLength(0);
                    return;
                }

                // Mode 0 means the Content-Length body has been fully sent, so the exchange is
                // finished.
                if (response_size == 0) { ResetSession(); }
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N20");
            }
            catch (Exception ex) {
                // Any failure, including writes to a browser that has gone away, resets the
                // session.
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N21");
                ResetSession();
            }
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "N22");
        }

        /// <summary>
        /// Finishes the browser side and releases the tunnel. Without a parsed header the browser
        /// gets status 500; with one, a read-until-close body held for swapping is swapped and
        /// written now. It then detaches the tunnel events, flushes, closes tracking, clears
        /// per-request fields and kicked, closes the tunnel and removes the session from the
        /// server.
        /// </summary>
        private void ResetSession()
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O1");
            if (context != null)
            {
                CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O2");
                if (response_header_processed == false)
                {
                    // We did not get complete data, send an error
                    try
                    {
                        CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O3");
                        context.Response.StatusCode = 500;
                        context.Response.StatusDescription = "Error";
                        context.Response.SendChunked = false;
                    }
                    catch (Exception ex) {
                        CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O4");
                    }
                }
                else
                {
                    try
                    {
                        CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O5");
                        if ((response_size == -2) && (response_accumulator.Length > 0) && (performAjaxParsing))
                        {
                            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O6");
                            byte[] buf = PerformAjaxSwap(response_accumulator.GetBuffer(), 0, (int)response_accumulator.Length);
                            context.Response.OutputStream.Write(buf, 0, buf.Length);
                        }
                        CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O7");
                    }
                    catch (Exception ex) {
                        CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O8");
                    }
                }
            }

            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O9");
            // Handlers are removed before CloseTunnel, so late tunnel events do not reach this
            // session.
            if (serialtunnel != null) { serialtunnel.onConnectionStateChanged -= serialtunnel_OnConnectionStateChanged; }
            if (serialtunnel != null) { serialtunnel.onData -= serialtunnel_OnData; }
            try { context.Response.OutputStream.Flush(); } catch (Exception ex) { CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O10"); }
            // context is set to null right after, so later calls on this instance find no browser
            // and return early.
            CentralAjaxServer.Server.CloseHttpContextTracking(context);
            context = null;
            targeturl = null;
            response_accumulator.SetLength(0);
            response_header_processed = false;
            // Framing returns to -1 and the header flag to false, ready for a new response.
            response_size = -1;
            kicked = false;

            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O11");
            CloseTunnel();
            CentralAjaxServer.Server.RemoveHttpSession(this);
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "O12");
        }
        #endregion
        #region Browser to Server

        #endregion
        #region Utility

        /// <summary>
        /// Returns the quoted value of arg in a header such as a WWW-Authenticate challenge, or an
        /// empty string when arg=" or its closing quote is missing. Example: str Digest
        /// realm="abc", qop="auth" with arg realm: i is 7, the value starts at 14, the
        /// closing-quote search starts at 15, and the result is abc.
        /// </summary>
        private static string GetHttpArgValue(string str, string arg)
        {
            int i = str.IndexOf(arg + "=\"");
            if (i < 0) { return ""; }
            int i2 = str.IndexOf("\"", i + arg.Length + 3);
            if (i2 < 0) { return ""; }
            return str.Substring(i + arg.Length + 2, i2 - (i + arg.Length + 2));
        }
        #endregion

        #region ObjectChange
        /// <summary>
        /// Decodes the bytes as UTF-8, applies every replacement pair listed for the current target
        /// path in order, and re-encodes; with no list it still round-trips through UTF-8. Each
        /// Replace sees the output of the previous one. It needs targeturl, which ResetSession
        /// calls it before clearing.
        /// </summary>
        private byte[] PerformAjaxSwap(byte[] buf, int off, int len)
        {
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "P1");
            String x = UTF8Encoding.UTF8.GetString(buf, off, len);
            ArrayList list = (ArrayList)SwapChanges[targeturl.AbsolutePath];
            if (list == null || list.Count == 0)
            {
                return UTF8Encoding.UTF8.GetBytes(x);
            }
            foreach (string[] action in list)
            {
                x = x.Replace(action[0], action[1]);
            }
            CentralAjaxServer.Server.AddHttpContextTrackingCheck(context, "P2");
            return UTF8Encoding.UTF8.GetBytes(x);
        }



        // Decompress a buffer
        public static byte[] GZIPDecompress(byte[] gzBuffer, int off, int len)
        {
            // Inflates a gzip block in memory into a fixed 1,000,000-byte buffer, so at most that
            // many decompressed bytes are returned and anything beyond is dropped; the result is
            // trimmed to the bytes actually read.
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(gzBuffer, off, len);
                byte[] buffer = new byte[1000000];
                // The stream is rewound so GZipStream reads the copied data from its start.
                ms.Position = 0;
                using (System.IO.Compression.GZipStream gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                {
                    int read = 0;
                    int n;
                    while ((read < buffer.Length) && ((n = gzip.Read(buffer, read, buffer.Length - read)) > 0)) { read += n; }
                    byte[] data2 = new byte[read];
                    Array.Copy(buffer, 0, data2, 0, read);
                    return data2;
                }
            }
        }
        #endregion

        #region ENUM
        /// <summary>
        /// Stage markers for State, assigned as events happen; the numeric order does not follow a
        /// request's sequence, since Kicked, set when the request is sent, has the highest value.
        /// </summary>
        public enum HttpSessionState
        {
            None = 0,
            Created,
            StartTunnel,
            Closed,
            GotData,
            ServerConnected,
            ServerDisconnected,
            Kicked
        };
        #endregion
    }
}
