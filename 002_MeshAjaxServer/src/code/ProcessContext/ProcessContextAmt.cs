/*
 * Handles three steps of relaying browser requests to an endpoint through a swarm server.
 * ProcessMeshR2TxForRedirection checks an encrypted routing cookie taken from the query, stores it
 * in the MeshR2TX cookie and redirects to the server root.
 * ProcessRedirectionForLoginUnderDigestAuth saves the whole login query, Base64 encoded, in the
 * MeshR2TXAuth cookie and redirects to a path on the same host. ProcessRedirection later reads
 * both cookies, builds a Digest header from the saved query and hands the request to an HTTP
 * session on a shared or new swarm server connection.
 */
using System;
using System.Net;
using MeshAjaxServer.code.TrafficType;
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.CryptoEma;
using static MeshServersCommon.SoftwareManager;

namespace MeshAjaxServer.code.ProcessContext {
    internal class ProcessContextAmt : IProcessContextAmt {
        /// <summary>
        /// Used as a cookie name, not a header name; the cookie carries "D" followed by the Base64
        /// of a saved login PathAndQuery.
        /// </summary>
        private const string RequestHeaderName = "MeshR2TXAuth";
        private const string QueryKeyForRoutingCookie = "RC";
        private const string QueryKeyForUrl = "UR";
        /// <summary>
        /// This cookie holds the routing cookie still encrypted, exactly as received, and it is
        /// decoded again on each later request.
        /// </summary>
        private const string CookieName = "MeshR2TX";
        private const string TracingNameHttpSession = "HttpSessions";
        private const string TracingNameSwarmSession = "SwarmSessions";
        /// <summary>
        /// A Refresh header with a zero delay makes the browser navigate to the target at once.
        /// </summary>
        private const string RedirectionHeaderName = "Refresh";
        private const string RedirectionHeaderValue = "0; url=";
        private const string P3PHeaderName = "P3P";
        private const string P3PHeaderValue = "CP=\"IDC DSP COR ADM DEVi TAIi PSA LANRAVO IVAi IVDi CONi HIS OUR IND CNT\"";
        private const int CookieExpireDurationInMinutes = 60;
        private readonly IEmaUtils _emaUtils;
        private readonly IProcessContextUtility _processContextUtility;
        private readonly IRandomStringGenerator _randomStringGenerator;

        public ProcessContextAmt(IEmaUtils emaUtils, IProcessContextUtility processContextUtility, IRandomStringGenerator randomStringGenerator) {
            _emaUtils = emaUtils;
            _processContextUtility = processContextUtility;
            _randomStringGenerator = randomStringGenerator;
        }


        public void ProcessMeshR2TxForRedirection(CentralAjaxServer centralAjaxServer, HttpListenerContext context, bool hasAjaxInPath) {
            var routingCookie = context.Request.QueryString[QueryKeyForRoutingCookie];
            Guid userId;
            RoutingCookie decryptedRoutingCookie;
            // Errors use plain text (isForWsman false); on failure the utility has already failed
            // the context, so this method only returns.
            if (!_processContextUtility.CheckRoutingCookieAndUser(centralAjaxServer, context, routingCookie, false, out userId, out decryptedRoutingCookie)) return;

            // The cookie keeps the encrypted value; Secure follows the incoming connection, and
            // the cookie expires 60 minutes from now in local time.
            Cookie c = new Cookie(CookieName, routingCookie) {
                                                                 HttpOnly = true,
                                                                 Expires = DateTime.Now.AddMinutes(CookieExpireDurationInMinutes),
                                                                 Path = "/",
                                                                 Secure = context.Request.IsSecureConnection
                                                             };
            context.Response.SetCookie(c);

            var targetPort = context.Request.Url.Port;
            if (hasAjaxInPath && centralAjaxServer.ServerSettings.AjaxPort != 0) {
                targetPort = centralAjaxServer.ServerSettings.AjaxPort;
            }
            var redirection = string.Format("{0}://{1}:{2}/", context.Request.Url.Scheme, context.Request.Url.Host, targetPort);
            AddRedirectionHeader(context, redirection);
            centralAjaxServer.CloseHttpContextTracking(context);
            MeshDatabase.LogNodeEvent(decryptedRoutingCookie.nodeid, string.Empty, MeshDatabase.LogEventSource.AjaxServer, userId, MeshDatabase.LogEventAction.HttpRedirect, targetPort, decryptedRoutingCookie.nodeid, string.Empty, decryptedRoutingCookie.username);
        }

        public void ProcessRedirectionForLoginUnderDigestAuth(CentralAjaxServer centralAjaxServer, HttpListenerContext context) {
            // The UR value runs up to the next "&" and is not URL-decoded; it has to follow an
            // "&", so it cannot be the first query argument.
            var urlArgument = _processContextUtility.GetUrlArgValue(context.Request.Url.PathAndQuery, "&" + QueryKeyForUrl + "=");
            // The routing cookie only has to decode here; user and access checks happen later in
            // ProcessRedirection.
            var decryptedCookie = RoutingCookie.DecodeRoutingCookie(centralAjaxServer.ServerSettings.RoutingKey, context.Request.Cookies[CookieName]?.Value);
            if (decryptedCookie == null) {
                var errorMessage = "Failed to decode routing cookie: " + context.Request.Cookies[CookieName]?.Value;
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 401, errorMessage, false);
                return;
            }

            var redirection = string.Format("{0}://{1}:{2}{3}", context.Request.Url.Scheme, context.Request.Url.Host, context.Request.Url.Port, urlArgument);
            Uri redirectionUri;
            if (!Uri.TryCreate(redirection, UriKind.Absolute, out redirectionUri)
                || !string.IsNullOrEmpty(redirectionUri.UserInfo)
                || !string.Equals(redirectionUri.Host, context.Request.Url.Host, StringComparison.OrdinalIgnoreCase)
                || redirectionUri.Port != context.Request.Url.Port) {
                var errorMessage = "Invalid redirection target: " + urlArgument;
                centralAjaxServer.Debug(EventSeverity.Error, errorMessage);
                centralAjaxServer.FailHttpContextTracking(context, 400, errorMessage, false);
                return;
            }

            // The entire PathAndQuery is saved, not just UR, so that ProcessRedirection can parse
            // the digest arguments in it (UN, RL, NO, QO, HA, OP) on later requests.
            Cookie cookie = new Cookie(RequestHeaderName, DigestAuthInfo.DigestFlag + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(context.Request.Url.PathAndQuery))) {
                                                                                                                                                                                HttpOnly = true,
                                                                                                                                                                                Secure = context.Request.IsSecureConnection,
                                                                                                                                                                                Expires = DateTime.Now.AddMinutes(CookieExpireDurationInMinutes),
                                                                                                                                                                                Path = "/"
                                                                                                                                                                            };
            context.Response.SetCookie(cookie);
            AddRedirectionHeader(context, redirection);
            centralAjaxServer.CloseHttpContextTracking(context);
        }

        public bool ProcessRedirection(CentralAjaxServer centralAjaxServer, HttpListenerContext context, string localPath) {
            Guid userId;
            RoutingCookie routingCookie;
            // Errors use the JSON format; false means a utility check has already failed the
            // context.
            if (!_processContextUtility.CheckRoutingCookieAndUser(centralAjaxServer, context, context.Request.Cookies[CookieName]?.Value, true, out userId, out routingCookie)) return false;
            PolicyInfoBlock endpointGroupInfo;
            ushort swarmServerId;
            if (!_processContextUtility.FindSwarmServerAndCheckPolicy(centralAjaxServer, context, userId, routingCookie, out endpointGroupInfo, out swarmServerId)) return false;
            centralAjaxServer.Debug(EventSeverity.Information, routingCookie.username + " sent routing request: " + context.Request.Url.PathAndQuery + ".");
            // Example: host name "*dev.local", port 16993 and path "/index.htm?a=1" give
            // "dev.local:16993/index.htm?a=1"; every "*" in the host name is removed.
            var targetArgument = string.Format("{0}:{1}{2}", routingCookie.hostname.Replace("*", ""), routingCookie.port, context.Request.Url.PathAndQuery);

            Uri targetUri;
            if (routingCookie.tls) {
                targetUri = new Uri("https://" + targetArgument);
            }
            else {
                targetUri = new Uri("http://" + targetArgument);
            }
            // The header stays empty when the MeshR2TXAuth cookie is missing, lacks the "D" prefix
            // or holds invalid Base64; bad Base64 is only logged as a warning.
            var authHeader = string.Empty;
            if (context.Request.Cookies[RequestHeaderName] != null) {
                var v = context.Request.Cookies[RequestHeaderName].Value;
                if (v.StartsWith(DigestAuthInfo.DigestFlag)) {
                    string decodedCookie = null;
                    try {
                        decodedCookie = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(v.Substring(DigestAuthInfo.DigestFlag.Length)));
                    } catch (FormatException e) {
                        MeshLogger.Trace(String.Format("Process_redirection fails. {0}", e), EventSeverity.Warning, "", "", null);
                    }
                    if (decodedCookie != null) {
                        var digestAuthInfo = new DigestAuthInfo(_processContextUtility, _randomStringGenerator);
                        // The saved query starts with the user name right after "?", hence
                        // isUserNameFirstQuery. The digest uri is LocalPath, without the query. HA
                        // is used as stored because no credentials are given. A qop of auth-int
                        // alone throws out of this method.
                        digestAuthInfo.ParseRequestQueryInString(decodedCookie, context.Request.Url.LocalPath, context.Request.HttpMethod, null, null, false, true);
                        authHeader = digestAuthInfo.CreateAuthHeader();
                    }
                }
            }
            // Simple auth args and IE error escape are both off for this path; the session's
            // secure flag follows the incoming request.
            CreateHttpSessionAndConnectToSwarm(centralAjaxServer, context, userId, routingCookie, targetUri, authHeader, null, swarmServerId, context.Request.IsSecureConnection, false, false);
            return true;
        }

        private void AddRedirectionHeader(HttpListenerContext context, string redirection) {
            // Refresh is added outside the try, so a failure there propagates; only a failed P3P
            // header is tolerated, and it is logged.
            context.Response.Headers.Add(RedirectionHeaderName, RedirectionHeaderValue + redirection);
            try {
                context.Response.Headers.Add(P3PHeaderName, P3PHeaderValue);
            }
            catch (Exception e) {
                MeshLogger.Trace(String.Format("Add custom response headers failed. {0}", e), EventSeverity.Warning, "", "", null);
            }
        }

        private void CreateHttpSessionAndConnectToSwarm(CentralAjaxServer centralAjaxServer, HttpListenerContext context, Guid userId, RoutingCookie routingCookie, Uri targetUrl, string authHeader, PolicyInfoBlock endpointGroupInfo, ushort swarmServerId, bool isRequestSecureConnection, bool isUsingSimpleAuthArgs, bool isUsingIeErrorEscape) {
            var session = new AjaxHttpSession {
                                                  ajaxserver = centralAjaxServer,
                                                  userid = userId,
                                                  username = routingCookie.username,
                                                  targeturl = targetUrl,
                                                  targetport = routingCookie.port,
                                                  targetaddress = routingCookie.address,
                                                  nodeidhex = _emaUtils.ByteArrayToHex(routingCookie.nodeid),
                                                  mi = endpointGroupInfo,
                                                  TerminateTls = routingCookie.tls,
                                                  UseOob = routingCookie.oob,
                                                  context = context,
                                                  authheader = authHeader,
                                                  simpleAuthArgs = isUsingSimpleAuthArgs,
                                                  IeErrorEscape = isUsingIeErrorEscape,
                                                  RequestIsSecureConnection = isRequestSecureConnection
                                              };
            var needToCheckSwarmSession = false;
            var sessionsObj = centralAjaxServer.SwarmSessions;
            // One lock on the swarm table covers the lookup, the replacement and the Connect or
            // StartTunnel call, so two requests for the same key cannot both create a connection.
            lock (sessionsObj) {
                // The key combines server id and user name, so id 7 and "alice" give "7|alice";
                // connections are kept per user and per server.
                var swarmServer = (LocalSwarmServer)centralAjaxServer.SwarmSessions[swarmServerId + "|" + routingCookie.username];
                // A known but disconnected relay is replaced, and the new connection is stored in
                // the table in place of the stale entry.
                if (swarmServer == null || swarmServer.CurrentState != LocalSwarmServer.State.Connected) { //connect to swarm server
                    // For a new connection the session subscribes to its state changes instead of
                    // starting a tunnel now, and the swarm count is published again below.
                    needToCheckSwarmSession = true;
                    session.server = new LocalSwarmServer(routingCookie.username, swarmServerId);
                    centralAjaxServer.SwarmSessions[swarmServerId + "|" + routingCookie.username] = session.server;
                    session.server.OnConnectionStateChanged += session.server_OnConnectionStateChanged;
                    session.server.Connect();
                }
                else { //reuse swarm server
                    // A connected server is shared: LastUse is refreshed and the tunnel starts
                    // right away.
                    swarmServer.LastUse = DateTime.Now;
                    session.server = swarmServer;
                    session.StartTunnel();
                }
            }

            var httpSessions = centralAjaxServer.HttpSessions;
            lock (httpSessions) {
                // The HTTP session list has its own lock, taken only after the swarm lock is
                // released.
                centralAjaxServer.HttpSessions.Add(session);
            }
            // The published counts are read outside the locks, so they are snapshots.
            MeshServersCommon.SoftwareManager.Manager.SetTracking(TracingNameHttpSession, centralAjaxServer.HttpSessions.Count.ToString());
            if (needToCheckSwarmSession) {
                MeshServersCommon.SoftwareManager.Manager.SetTracking(TracingNameSwarmSession, centralAjaxServer.SwarmSessions.Count.ToString());
            }
        }
    }
}
