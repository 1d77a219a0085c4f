using System;
using System.Collections;
using System.Net;
using System.Text;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code.ServerSettings;

namespace MeshAjaxServer.code
{
    /// <summary>
    /// The plain HTTP requests of the web console, routed here by CentralAjaxServer.ProcessContext:
    /// an alert session opened with an AJAX cookie, fetched by long polling, fed by posts and
    /// closed again, the routing cookie a browser needs to reach a device, and the general page.
    /// Each handler answers or fails the request itself; the alert handlers return true when the
    /// sessions list changed.
    /// </summary>
    public static class AjaxProcessContextHelper
    {
        // Starts an alert session for the browser's AJAX cookie, with the same checks as a web socket login.
        public static bool Process_alertstart(CentralAjaxServer server, HttpListenerContext context, string ajaxCookie)
        {
            // Cookies starting with "~" are guest logins, which are no longer supported.
            if (string.IsNullOrWhiteSpace(ajaxCookie) || ajaxCookie.StartsWith("~") || (InputValidation.IsAJAXCookieSafe(ajaxCookie) == false))
            {
                server.Debug(SoftwareManager.EventSeverity.Error, "Invalid AJAX cookie.");
                server.FailHttpContextTracking(context, 400, "Invalid AJAX cookie.");
                return false;
            }

            var settings = (AjaxServerPublicSettings)server.ServerSettings;
            Guid userid = server.database.CheckAjaxCookie(ajaxCookie, settings.AjaxCookieAutoRefreshRange.GetValueOrDefault(), settings.AjaxCookieIdleTimeout.GetValueOrDefault(), out DateTime expire);
            string webname = (userid == Guid.Empty) ? null : MeshServersCommon.MeshDatabase.GetUsername(userid);
            if (webname == null)
            {
                server.FailHttpContextTracking(context, 401, "Unknown AJAX cookie.");
                return false;
            }

            // A new start with the same cookie replaces the session it had.
            var old = (AjaxAlertSession)server.AlertSessionsCookies[ajaxCookie];
            if (old != null) { RemoveSession(server, old); old.Dispose(); }

            // The constructor queues the console id; the cookie follows it, and both are this request's answer.
            var session = new AjaxAlertSession(server, ajaxCookie)
            {
                creation = DateTime.Now,
                lastuse = DateTime.Now,
                webname = webname,
                user = userid,
                expire = expire
            };
            byte[] ajaxCookieBin = Encoding.UTF8.GetBytes(ajaxCookie);
            session.BrowserTerminalWriteCommand(AjaxAlertSession.AlertCommands.AjaxCookie, ajaxCookieBin, 0, ajaxCookieBin.Length);
            server.AlertSessions[session.consoleidhex] = session;
            server.AlertSessionsCookies[ajaxCookie] = session;
            SoftwareManager.Manager.SetTracking("AjaxSessions", server.AlertSessions.Count.ToString());
            SendPending(server, session, context);

            if (expire == DateTime.MaxValue) server.Debug(SoftwareManager.EventSeverity.Information, "AJAX login: " + webname + ", never expires."); else server.Debug(SoftwareManager.EventSeverity.Information, "AJAX login: " + webname + ", expires in " + ((int)(expire.Subtract(DateTime.UtcNow).TotalMinutes)).ToString() + " minutes");
            MeshServersCommon.MeshDatabase.LogServerEvent(MeshServersCommon.MeshDatabase.LogEventSource.AjaxServer, userid, MeshServersCommon.MeshDatabase.LogEventAction.Login, 0, null, null, null, userid.ToString(), webname, MeshServersCommon.MeshDatabase.LogResourceType.USER);
            return true;
        }

        // Long poll: answers at once with what is queued for the browser, or keeps the request until BrowserRawWrite has something.
        public static bool Process_alertfetch(CentralAjaxServer server, HttpListenerContext context, string ajaxCookie)
        {
            AjaxAlertSession session = FindSession(server, context, ajaxCookie);
            if (session == null) return false;

            if (session.IsSessionExpired())
            {
                // The expire error is the last answer this session gives.
                session.BrowserTerminalWriteError(AjaxAlertSession.ErrorCodes.Expire);
                SendPending(server, session, context);
                RemoveSession(server, session);
                session.Dispose();
                return true;
            }

            session.lastuse = DateTime.Now;
            HttpListenerContext previous = null;
            bool queued;
            lock (session.contextlock)
            {
                queued = (session.pending != null) && (session.pending.Length > 0);
                if (queued == false) { previous = session.context; session.context = context; }
            }
            // An older poll still waiting is answered empty, the browser keeps only one open.
            if (previous != null) { server.CloseHttpContextTracking(previous); }
            if (queued) { SendPending(server, session, context); }
            return false;
        }

        // Ends the alert session of this cookie.
        public static bool Process_alertstop(CentralAjaxServer server, HttpListenerContext context, string ajaxCookie)
        {
            AjaxAlertSession session = FindSession(server, context, ajaxCookie);
            if (session == null) return false;

            RemoveSession(server, session);
            var timespan = DateTime.Now.Subtract(session.creation);
            server.Debug(SoftwareManager.EventSeverity.Information, "AJAX logout: " + session.webname + " (" + ((int)timespan.TotalSeconds).ToString() + " seconds)");
            session.Dispose();
            server.CloseHttpContextTracking(context);
            return true;
        }

        // The browser's commands arrive as the body of a post, in base64 when the B64 argument is given.
        public static void Process_msgpost(CentralAjaxServer server, HttpListenerContext context, string ajaxCookie)
        {
            AjaxAlertSession session = FindSession(server, context, ajaxCookie);
            if (session == null) return;

            byte[] data = server.ReadEntireStream(context.Request.InputStream);
            if ((data != null) && (context.Request.QueryString["B64"] != null))
            {
                try { data = Convert.FromBase64String(Encoding.ASCII.GetString(data)); } catch (FormatException) { data = null; }
            }
            if (data == null)
            {
                server.FailHttpContextTracking(context, 400, "Bad message.");
                return;
            }

            if (session.IsSessionExpired())
            {
                session.BrowserTerminalWriteError(AjaxAlertSession.ErrorCodes.Expire);
            }
            else
            {
                session.lastuse = DateTime.Now;
                // A post carries whole commands; ProcessData leaves out a command cut short.
                session.ProcessData(data, data.Length, ajaxCookie);
            }
            server.CloseHttpContextTracking(context);
        }

        /// <summary>
        /// Answers with an encrypted routing cookie for a device the session's user may manage. The
        /// query names the device (NodeID, 64 hex characters) and the target port (Port), and may ask
        /// for TLS (TLS=1), the out of band route (OOB=1) and a host name (Host); parms receives the
        /// query arguments by lower case name.
        /// </summary>
        public static void Process_getroutingcookie(CentralAjaxServer server, HttpListenerContext context, string ajaxCookie, Hashtable parms)
        {
            AjaxAlertSession session = FindSession(server, context, ajaxCookie);
            if (session == null) return;

            foreach (string key in context.Request.QueryString.AllKeys)
            {
                if (key != null) { parms[key.ToLower()] = context.Request.QueryString[key]; }
            }

            byte[] nodeid = (parms["nodeid"] == null) ? null : MeshUtils.HexToBytes((string)parms["nodeid"]);
            ushort port;
            if ((nodeid == null) || (nodeid.Length != 32) || (ushort.TryParse((string)parms["port"], out port) == false))
            {
                server.FailHttpContextTracking(context, 400, "Bad routing cookie request.");
                return;
            }
            if (server.ProcessContextUtility.IsRoutingCookieAllowed(session.user, nodeid) == false)
            {
                string ee = session.webname + " has no valid access to " + MeshUtils.BytesToHex(nodeid) + ".";
                server.Debug(SoftwareManager.EventSeverity.Error, ee);
                server.FailHttpContextTracking(context, 403, ee);
                return;
            }

            var cookie = new RoutingCookie
            {
                version = 1,
                nodeid = nodeid,
                port = port,
                tls = ((string)parms["tls"] == "1"),
                oob = ((string)parms["oob"] == "1"),
                username = session.webname,
                hostname = (string)parms["host"] ?? context.Request.Url.Host
            };
            string encoded = RoutingCookie.EncodeRoutingCookie(server.ServerSettings.RoutingKey, cookie, ajaxCookie);
            if (encoded == null)
            {
                server.FailHttpContextTracking(context, 500, "Unable to create routing cookie.");
                return;
            }

            MeshServersCommon.MeshDatabase.LogNodeEvent(nodeid, string.Empty, MeshServersCommon.MeshDatabase.LogEventSource.AjaxServer, session.user, MeshServersCommon.MeshDatabase.LogEventAction.CreateRoutingCookie, port, nodeid, string.Empty, session.webname);
            WriteAndClose(server, context, "text/plain", Encoding.UTF8.GetBytes(encoded));
        }

        // The root page names this server and its version.
        public static void Process_general(CentralAjaxServer server, HttpListenerContext context, string version)
        {
            string html = "<html>EMA AJAX Server #" + DBCore.ServerId + "<br /><small style='color:gray'>v" + version + "</small></html>";
            WriteAndClose(server, context, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
        }

        // The alert session of this cookie; without one the request is failed and null is returned.
        private static AjaxAlertSession FindSession(CentralAjaxServer server, HttpListenerContext context, string ajaxCookie)
        {
            AjaxAlertSession session = (ajaxCookie == null) ? null : (AjaxAlertSession)server.AlertSessionsCookies[ajaxCookie];
            if (session == null) { server.FailHttpContextTracking(context, 401, "No AJAX session for this cookie."); }
            return session;
        }

        private static void RemoveSession(CentralAjaxServer server, AjaxAlertSession session)
        {
            server.AlertSessions.Remove(session.consoleidhex);
            server.AlertSessionsCookies.Remove(session.ajaxcookie);
            SoftwareManager.Manager.SetTracking("AjaxSessions", server.AlertSessions.Count.ToString());
        }

        // Answers with what the session has queued, in base64 when the B64 argument is given, as BrowserRawWrite does.
        private static void SendPending(CentralAjaxServer server, AjaxAlertSession session, HttpListenerContext context)
        {
            byte[] data = new byte[0];
            lock (session.contextlock)
            {
                if (session.pending != null) { data = session.pending.ToArray(); session.pending.SetLength(0); }
            }
            if (context.Request.QueryString["B64"] != null)
            {
                WriteAndClose(server, context, "text/txt", Encoding.UTF8.GetBytes(Convert.ToBase64String(data)));
            }
            else
            {
                WriteAndClose(server, context, "application/octet-stream", data);
            }
        }

        private static void WriteAndClose(CentralAjaxServer server, HttpListenerContext context, string contentType, byte[] data)
        {
            try
            {
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                server.CloseHttpContextTracking(context);
            }
            catch (Exception ex) { server.FailHttpContextTracking(context, 500, "Got exception while trying to write HTTP response\r\n\r\n" + ex.ToString(), false); }
        }
    }
}
