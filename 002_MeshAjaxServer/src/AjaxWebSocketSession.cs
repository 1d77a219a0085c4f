/*
 * Serves one browser alert session over a WebSocket. The constructor checks the AJAX cookie, taken
 * from the Sec-WebSocket-Protocol header or else from the URL, and looks up the user. It then
 * creates an AjaxAlertSession, registers it in the parent's AlertWSSessions table and starts the
 * receive loop in Start2. That loop turns each message, base64 text or binary, into bytes for the
 * alert session's ProcessData, and keeps any bytes it did not consume for the next message. Write
 * sends data back in whichever format the client last used, one send at a time under an async
 * lock. Close unregisters the alert session and shuts the socket; it runs when the loop ends, when
 * a send fails and from Dispose.
 */
using System;
using System.Text;
using System.Net;
using System.Net.WebSockets;
using System.IO;
using MeshInterface;
using System.Security.Cryptography;
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Diagnostics.Eventing.Reader;
using System.Windows.Forms;
using MeshServersCommon;
using MeshServersCommon.code.ServerSettings;
using static MeshAjaxServer.CentralAjaxServer;
using System.Net.Sockets;

namespace MeshAjaxServer
{
    public class AjaxWebSocketSession : IDisposable
    {
        /// <summary>
        /// Stays MaxValue unless ProcessWebRequest copies the cookie's expiry into it; while it is
        /// MaxValue, IsSessionExpired returns false unless every session is being expired.
        /// </summary>
        public DateTime expire = DateTime.MaxValue;          // By default, never expire
        CentralAjaxServer parent;
        AjaxAlertSession alertSession = null;
        private WebSocket webSocket = null;
        /// <summary>
        /// Starts false, turns true at the first binary frame received and never turns back. Until
        /// then Write sends base64 text, so the failure byte from ProcessWebRequest goes out as
        /// text.
        /// </summary>
        private bool webSocketIsBinary = false;
        /// <summary>
        /// One zero byte, written to the client when a check in ProcessWebRequest fails.
        /// </summary>
        private static byte[] SingleZeroByte = new byte[1];
        private string errorString;
        /// <summary>
        /// Lets only one SendAsync run at a time, because Write is async void and several writes
        /// can be in flight at once.
        /// </summary>
        private readonly MeshServersCommon.AsyncLock WebSocketAsyncLock = new MeshServersCommon.AsyncLock();

        /// <summary>
        /// Start2 is async void, so the constructor returns as soon as the receive loop first
        /// awaits. If the request check fails, the loop never starts and the HTTP context is failed
        /// with 400.
        /// </summary>
        public AjaxWebSocketSession(CentralAjaxServer parent, HttpListenerContext context, WebSocketContext webSocketContext, string ajaxCookie)
        {
            this.parent = parent;
            webSocket   = webSocketContext.WebSocket;
            if (MeshLogger.Tracing) MeshLogger.Trace("Got WebSocket connection using IIS web sockets", SoftwareManager.EventSeverity.Console);
            
            bool Success = ProcessWebRequest(context.Request.Url, context.Request.Headers);
            if (Success == false)
            { 
                parent.FailHttpContextTracking(context, 400, "Invalid web socket request");
                return;
            }

            if (alertSession == null)
            {
                return;
            }

            Start2(ajaxCookie);
        }

        public void Dispose()
        {
            // Close runs first, while parent is still set, because it uses parent to log and to
            // unregister the alert session.
            Close();
            parent = null;
            webSocket = null;
        }

        /// <summary>
        /// Each step has its own catch, so a failed logout still lets the socket close. The fields
        /// are nulled, so a second call does nothing.
        /// </summary>
        public void Close()
        {
            try
            {
                if (alertSession != null)
                {
                    var timespan = DateTime.Now.Subtract(alertSession.creation);
                    parent.Debug(SoftwareManager.EventSeverity.Information, "WEBSocket logout: " + alertSession.webname + " (" + ((int)timespan.TotalSeconds).ToString() + " seconds)");
                    
                    // Taken out of the parent's table before it is disposed, so it can no longer
                    // be found there.
                    parent.RemoveWSAlertSession(alertSession);
                    alertSession?.Dispose();
                    alertSession = null;
                }
            }
            catch (Exception ex) { string excp = "Can not logout WEBSOCKET."; parent.Debug(SoftwareManager.EventSeverity.Warning, excp, ex); }

            try
            {
                if (webSocket != null) 
                {
                    try
                    {
                        // The close handshake is started without waiting for it, and the socket is
                        // disposed right after.
                        webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    catch (Exception) { }
                    try
                    {
                        webSocket.Dispose();
                    }
                    catch (Exception) { }
                    webSocket = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Example: with ExpireSessions on and expire at 10:00 UTC, the minutes left at 10:05 UTC
        /// are -5, so the session has expired. The ExpireAllSessions flag overrides both later
        /// checks.
        /// </summary>
        public bool IsSessionExpired()
        {
            // Check if we need to expire all sessions, forcing a auto login with new settings
            if (CentralAjaxServer.Server.ExpireAllSessions == true) return true;

            if ((((AjaxServerPublicSettings)CentralAjaxServer.Server.ServerSettings).ExpireSessions != true) || (expire == DateTime.MaxValue)) return false; // Expire is not on

            // Check if this session has expired
            return (expire.Subtract(DateTime.UtcNow).TotalMinutes < 0);
        }

        // Send the data out either as binary or convert to base64 depending on the websocket state
        public async void Write(byte[] data)
        {
            // Returns quietly once Close or Dispose has cleared the socket.
            if (webSocket == null) return;

            // A socket that has left the Open state is torn down instead of written to.
            if (webSocket.State != WebSocketState.Open)
            {
                Close();
                return;
            }

            try
            {
                if (webSocketIsBinary == false)
                {
                    // Text mode sends the payload as base64; for example, the single zero byte
                    // becomes the four characters AA==.
                    data = Encoding.UTF8.GetBytes(Convert.ToBase64String(data));
                }

                using (var asyncreleaser = await WebSocketAsyncLock.LockAsync())
                {
                    await webSocket.SendAsync(new ArraySegment<byte>(data, 0, data.Length), (webSocketIsBinary == true) ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // Any send failure ends the session, and no exception leaves this async void
                // method.
                Close();
                string excp = "Error: Error forwarding data to client."; parent.Debug(SoftwareManager.EventSeverity.Error, excp, ex);
            }
        }


        /// <summary>
        /// Runs until the socket leaves Open, a receive throws or the session expires. Accumulator2
        /// joins the frames of one message, and Accumulator keeps the bytes ProcessData left over,
        /// so a command split across messages is finished by the next one.
        /// </summary>
        private async void Start2(string ajaxCookie)
        {
            int Used = 0;
            string closecode = null;
            // A message longer than 32000 bytes arrives as several receives with EndOfMessage
            // false, and the fragment path joins them.
            byte[] receiveBuffer = new byte[32000];
            MemoryStream Accumulator = MeshUtils.GetMemoryStream();
            MemoryStream Accumulator2 = MeshUtils.GetMemoryStream();

            try
            {
                while (webSocket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult received = null;

                    try
                    {
                        // A failed receive ends the loop the same way a close does, without
                        // logging.
                        received = await webSocket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), CancellationToken.None);
                    }
                    catch (Exception) { break; }

                    byte[] receiveChunk = null;
                    int receivedLen = 0;

                    // Fragments are joined before decoding because a base64 text fragment need not
                    // end on a four-character boundary.
                    if ((received.EndOfMessage == false) || (Accumulator2.Length > 0)) // Note that in this case, we always hit a "EndOfMessage", so this code is not really needed because no fragments are allowed.
                    {
                        Accumulator2.Write(receiveBuffer, 0, received.Count);
                        if (received.EndOfMessage == true)
                        {
                            if (received.MessageType == WebSocketMessageType.Text)
                            {
                                // GetBuffer is read only up to Length because the pooled buffer
                                // can be larger. Text that is not valid base64 becomes an empty
                                // chunk, which the length check below skips.
                                try { receiveChunk = Convert.FromBase64String(ASCIIEncoding.ASCII.GetString(Accumulator2.GetBuffer(), 0, (int)Accumulator2.Length)); } catch (Exception) { receiveChunk = new byte[0]; }
                                if (receiveChunk != null) { receivedLen = receiveChunk.Length; }
                            }
                            else if (received.MessageType == WebSocketMessageType.Binary)
                            {
                                receiveChunk = Accumulator2.ToArray();
                                receivedLen = (int)Accumulator2.Length;
                                webSocketIsBinary = true;
                            }
                            // Emptied for the next message; the same stream is reused.
                            Accumulator2.SetLength(0);
                        }
                    }
                    else
                    {
                        if (received.MessageType == WebSocketMessageType.Text)
                        {
                            try { receiveChunk = Convert.FromBase64String(ASCIIEncoding.ASCII.GetString(receiveBuffer, 0, received.Count)); } catch (Exception) { receiveChunk = new byte[0]; }
                            if (receiveChunk != null) { receivedLen = receiveChunk.Length; }
                        }
                        else if (received.MessageType == WebSocketMessageType.Binary)
                        {
                            // Uses the receive buffer itself without a copy; anything ProcessData
                            // leaves is copied into Accumulator before the next receive overwrites
                            // it.
                            receiveChunk = receiveBuffer;
                            receivedLen = received.Count;
                            webSocketIsBinary = true;
                        }
                    }

                    // Process this chunk with the user alert session
                    if ((receivedLen > 0) && (received.EndOfMessage == true) && (alertSession != null))
                    {
                        if (IsSessionExpired())
                        {
                            // The client is told why before the loop breaks and the session
                            // closes.
                            alertSession.BrowserTerminalWriteError(AjaxAlertSession.ErrorCodes.Expire);
                            closecode = "Expired";
                            break;
                        }

                        if (Accumulator.Length == 0)
                        {
                            // ProcessData returns how many bytes it consumed; for example, a
                            // 100-byte message with 60 consumed leaves 40 bytes in Accumulator.
                            Used = alertSession.ProcessData(receiveChunk, receivedLen, ajaxCookie);
                            if (Used != receivedLen) { Accumulator.Write(receiveChunk, Used, (receivedLen - Used)); }
                        }
                        else
                        {
                            // Continuing that example, a 50-byte message makes 90 bytes. If 70 are
                            // consumed, the last 20 move to the front and the length becomes 20;
                            // if none are consumed, all 90 wait for more data.
                            Accumulator.Write(receiveChunk, 0, receivedLen);
                            Used = alertSession.ProcessData(Accumulator.GetBuffer(), (int)Accumulator.Length, ajaxCookie);
                            if (Used == (int)Accumulator.Length) { Accumulator.SetLength(0); }
                            else if (Used > 0)
                            {
                                byte[] buf = Accumulator.GetBuffer();
                                receivedLen = (int)Accumulator.Length;
                                Array.Copy(buf, Used, buf, 0, receivedLen - Used);
                                Accumulator.SetLength(receivedLen - Used);
                            }
                        }
                    }
                }
                // When no earlier reason was set, the socket state is logged as the close reason.
                if (closecode == null)
                {
                    if (webSocket == null) { closecode = "WsState: (Unknown)"; }
                    else { closecode = "WsState: " + webSocket.State.ToString(); }
                }
            }
            catch (Exception ex) { string excp = "Error: Error forwarding data to WebSocket tunnel."; parent?.Debug(SoftwareManager.EventSeverity.Error, excp, ex); closecode = ex.ToString(); }
            // Close and buffer recycling run after the try block, so they happen on every exit
            // path. Dispose may already have cleared parent while the receive was pending.
            if (closecode == null) { closecode = "Unknown"; }
            parent?.Debug(SoftwareManager.EventSeverity.Information, "IIS WebSocket Closed: " + closecode);
            Close();
            MeshUtils.RecycleMemoryStream(Accumulator);
            MeshUtils.RecycleMemoryStream(Accumulator2);
        }

        // Process the initial request, used mostly to prototcol sanity check
        private bool ProcessWebRequest(Uri accessUri, NameValueCollection headers = null)
        {
            // On success it creates and registers the alert session. Each failure writes the zero
            // byte and returns false, so the constructor fails the request.
            string path = accessUri.PathAndQuery;

            // Sanity check
            // Javascript: wsocket = new WebSocket("ws://10.1.1.39:9090/alertstart?AC=" + ajaxCookieChars);
            if (path.StartsWith("/ajax/") == true) { path = path.Substring(5); } // If we come in as IIS pass, remove /ajax/ prefix

            // Get the request ajaxCookie from the websocket headers
            string AjaxCookieChars = null;
            if (headers != null)
            {
                // Each value is split on commas, and a value with exactly two parts gives its
                // trimmed second part as the cookie; a later such value replaces an earlier one.
                // Example: "chat, abc" gives abc.
                string[] protocols = headers.GetValues("Sec-WebSocket-Protocol");
                if (protocols != null)
                {
                    foreach (string protocol in protocols)
                    {
                        string[] protocolParts = protocol.Split(',');

                        if (protocolParts.Length == 2)
                        {
                            AjaxCookieChars = protocolParts[1].Trim();
                        }
                    }
                }
            }

            // If ajaxCookie header not found, try old method of passing ajaxCookie in URL (backwards compatibility)
            if (string.IsNullOrWhiteSpace(AjaxCookieChars) && (path.StartsWith("/alertstart?AC=")) && (path.StartsWith("/alertstart?AC=")))
            {
                // 15 is the length of /alertstart?AC=, so the rest of the path and query is the
                // cookie.
                AjaxCookieChars = path.Substring(15);
            }
             
            if (string.IsNullOrWhiteSpace(AjaxCookieChars))
            {
                Write(SingleZeroByte);
                errorString = "Unknown location"; parent.Debug(SoftwareManager.EventSeverity.Error, errorString);
                return false;
            }

            // Cookies starting with ~ are refused.
            if (AjaxCookieChars.StartsWith("~") == true)
            {
                Write(SingleZeroByte);
                errorString = "Coming guest login. We do not support this anymore."; parent.Debug(SoftwareManager.EventSeverity.Error, errorString);
                return false;
            }
             
            // Check if the AJAX cookie is safe before we use it
            if (InputValidation.IsAJAXCookieSafe(AjaxCookieChars) == false)
            {
                Write(SingleZeroByte);
                errorString = "Invalid AJAX cookie."; parent.Debug(SoftwareManager.EventSeverity.Error, errorString);
                return false; 
            }

            // Get the user from the database and create our normal session
            DateTime cookieExpire;
            // An empty Guid means the cookie was rejected. Each of the two settings falls back to
            // its type's default when unset, and the out value becomes this session's expiry.
            Guid userid = parent.database.CheckAjaxCookie(AjaxCookieChars, ((AjaxServerPublicSettings)parent.ServerSettings).AjaxCookieAutoRefreshRange.GetValueOrDefault(), ((AjaxServerPublicSettings)parent.ServerSettings).AjaxCookieIdleTimeout.GetValueOrDefault(), out cookieExpire);
            if (userid == Guid.Empty)
            {
                // Cookie is invalid
                Write(SingleZeroByte);
                return false;
            }
            expire = cookieExpire;

            // Check if this use is allowed to log in
            string webname = MeshDatabase.GetUsername(userid);
            // A user id with no username is refused.
            if (webname == null)
            {
                Write(SingleZeroByte);
                return false;
            }

            // Create a new alert session
            alertSession = new AjaxAlertSession(parent, AjaxCookieChars, this);
            alertSession.restrictionCookie = null;
            alertSession.restrictionCookieStr = null;
            alertSession.creation = DateTime.Now;
            alertSession.lastuse = DateTime.Now;
            alertSession.webname = webname;
            alertSession.user = userid;
            alertSession.expire = expire;

            AjaxAlertSession x = null;
            // Under the table's lock, any session stored under this cookie is disposed, the new
            // one is stored under its consoleidhex, and the table size is published as a tracking
            // value.
            lock (parent.AlertWSSessions) { x = (AjaxAlertSession)parent.AlertWSSessions[AjaxCookieChars]; if (x != null) { x.Dispose(); } parent.AlertWSSessions[alertSession.consoleidhex] = alertSession; SoftwareManager.Manager.SetTracking("WebSocketSessions", parent.AlertWSSessions.Count.ToString()); }
            parent.UpdateSessionsList();

            // Send the AJAX cookie
            byte[] ajaxCookieBin = Encoding.UTF8.GetBytes(AjaxCookieChars);
            // The first command sent after login returns the cookie to the client.
            alertSession.BrowserTerminalWriteCommand(AjaxAlertSession.AlertCommands.AjaxCookie, ajaxCookieBin, 0, ajaxCookieBin.Length);

            // The minutes left are truncated toward zero in the log line.
            if (expire == DateTime.MaxValue) parent.Debug(SoftwareManager.EventSeverity.Information, "WEBSocket login: " + webname + ", never expires."); else parent.Debug(SoftwareManager.EventSeverity.Information, "WEBSocket login: " + webname + ", expires in " + ((int)(expire.Subtract(DateTime.UtcNow).TotalMinutes)).ToString() + " minutes");
            // Also records a login event for the user in the server's event log.
            MeshDatabase.LogServerEvent(MeshDatabase.LogEventSource.AjaxServer, userid, MeshDatabase.LogEventAction.Login, 0, null, null, null, userid.ToString(), webname, MeshDatabase.LogResourceType.USER);
            return true;
        }
    }
}
