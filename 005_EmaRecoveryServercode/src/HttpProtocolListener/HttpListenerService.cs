/*
 * Serves the recovery server's HTTPS endpoint. Start builds rate-limiting services from the
 * settings, binds a wildcard-host prefix on the recovery port and arms an asynchronous accept
 * loop, and Stop takes these down again. Each accepted request goes through GetContext, which
 * re-arms the loop, then CheckRateLimit, then SetContext, which adds security headers and routes
 * by path. Requests for paths ending in .iso go to the one-click recovery service, which handles
 * successful HEAD and GET responses itself; every other outcome is finished by ResponseToClient.
 * OCR data arriving from the BLAST service is passed straight to the same recovery service.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DoSMitigation;
using MeshServersCommon.code.HttpWrapper;
using MeshServersCommon.code.Logging;
using MeshServersCommon.code.Logging.Wrappers;
using MeshServersCommon.code.ServerSettings;
using static MeshServersCommon.MeshDatabase;
using EmaRecoveryServer.code.OneClickRecovery;
using static MeshServersCommon.SoftwareManager;

namespace EmaRecoveryServer.code.HttpProtocolListener
{
    public class HttpListenerService : IHttpListenerService
    {
        private readonly IEmaLogger _emaLogger;
        /// <summary>
        /// One tracker is shared by every request and is handed to the rate limiter on each check.
        /// </summary>
        private readonly HttpResponseTracker _httpResponseTracker = new HttpResponseTracker();
        private readonly IOneClickRecoveryService _oneClickRecoveryService;
        private readonly IHttpListenerWrapper _httpListenerWrapper;
        private readonly IServerSettingManager _serverSettingManager;
        private readonly ITimeProvider _timeProvider;

        /// <summary>
        /// Both stay null until Start builds them, and Stop allows for a null DoS service. The rate
        /// limiter is only assigned after the listener has started.
        /// </summary>
        private DoSMitigationServices _doSMitigationServices;
        private HttpServerRateLimiter _serverRateLimiter;

        /// <summary>
        /// Leaves the settings manager null, so Start uses the settings objects passed to it
        /// instead of building its own.
        /// </summary>
        public HttpListenerService(IOneClickRecoveryService oneClickRecoveryService)
        {
            _timeProvider = new TimeProvider();
            _serverSettingManager = null;
            _emaLogger = new EmaLoggerWrapper();

            _httpListenerWrapper = new HttpListenerWrapper();
            _oneClickRecoveryService = oneClickRecoveryService;
        }

        /// <summary>
        /// Accepts every collaborator. A non-null settings manager makes Start rebuild both
        /// settings objects from it and ignore the ones passed in.
        /// </summary>
        public HttpListenerService(ITimeProvider timeProvider, IServerSettingManager serverSettingManager,
            IEmaLogger emaLogger, IHttpListenerWrapper httpListenerWrapper,
            IOneClickRecoveryService oneClickRecoveryService)
        {
            _timeProvider = timeProvider;
            _serverSettingManager = serverSettingManager;
            _emaLogger = emaLogger;
            _httpListenerWrapper = httpListenerWrapper;
            _oneClickRecoveryService = oneClickRecoveryService;
        }

        #region Public Methods

        /// <summary>
        /// Start HTTP listening HTTP for client requests.
        /// </summary>
        public void Start(RecoveryServerSettings serverSettings, SecuritySettings securitySettings, IEmaAuditLogger emaAuditLogger)
        {
            var recoverySettings = GetRecoveryServerSettingsObject(serverSettings);
            var settings = GetSecuritySettingsObject(securitySettings);

            // A missing recovery port becomes 0 through GetValueOrDefault, and is then cast to
            // ushort for the DoS services.
            _doSMitigationServices = new DoSMitigationServices(_timeProvider, emaAuditLogger, settings,
                LogEventSource.RecoveryServer, LogEventResourceName.Recovery,
                (ushort)recoverySettings.RecoveryPort.GetValueOrDefault());
            // The wrapper is asked for a new listener instance before the prefix is added and the
            // listener started.
            _httpListenerWrapper.ReplaceHttpListenerInstance();

            var httpPrefix = $"{Uri.UriSchemeHttps}://+:{recoverySettings.RecoveryPort}/";

            _httpListenerWrapper.AddToPrefixes(httpPrefix);
            // If the listener fails to start, the failure is logged and Start returns early, so
            // the cleanup timer, rate limiter, OCR service and accept loop are never set up.
            try
            {
                _httpListenerWrapper.Start();
            }
            catch (HttpListenerException ex)
            {
                _emaLogger.LogToFile(($"Error starting HTTP listener."), EventSeverity.Error, ex, StackTraceFrame.Index2);
                return;
            }

            // These steps run only once the listener is up. The rate limiter must exist before the
            // first BeginGetContext, because GetContext uses it for every request.
            _doSMitigationServices.RateLimitingHttpService.StartCleanupTimer();
            _serverRateLimiter = new HttpServerRateLimiter(_doSMitigationServices.RateLimitingHttpService);
            _oneClickRecoveryService.Start();
            // Arms the first asynchronous accept; each completion re-arms the next one in
            // GetContext.
            _httpListenerWrapper.BeginGetContext(GetContext, this);
        }

        /// <summary>
        /// Stop HTTP listener.
        /// </summary>
        public void Stop()
        {
            // The OCR service is stopped first and the listener closed next. The cleanup timer is
            // null-conditional because a failed or missing Start leaves the DoS services unset.
            _oneClickRecoveryService.Stop();
            _httpListenerWrapper.Close();
            _doSMitigationServices?.RateLimitingHttpService.StopCleanupTimer();

        }

        /// <summary>
        /// Receives OCR Data from BLAST Service.
        /// </summary>
        /// <param name="ocrData">OCR Data.</param>
        public void ReceiveOcrBlastMessage(OcrStartData ocrData)
        {
            // Passed on unchanged; the recovery service itself ignores null data and duplicate
            // OTPs.
            _oneClickRecoveryService.SetOcrDataOnTable(ocrData);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Re-arms BeginGetContext before handling this request, so further clients can be accepted
        /// while this one is processed. An ObjectDisposedException at this point means the listener
        /// is gone, and the current request is dropped without calling EndGetContext.
        /// </summary>
        private void GetContext(IAsyncResult asyncResult)
        {
            try
            {
                _httpListenerWrapper.BeginGetContext(GetContext, this);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (Exception e)
            {
                _emaLogger.LogToFile(($"Error beginning GetContext."), EventSeverity.Error, e, StackTraceFrame.Index2);
            }

            HttpListenerContext context = null;
            try
            {
                // A failed EndGetContext is logged and leaves context null, which ends handling
                // just below.
                context = _httpListenerWrapper.EndGetContext(asyncResult);
            }
            catch (Exception e)
            {
                _emaLogger.LogToFile(($"Error ending GetContext."), EventSeverity.Error, e, StackTraceFrame.Index2);
            }

            if (context == null)
            {
                return;
            }

            // Any exception from rate limiting or routing is logged with the request URL and
            // answered with status 500, whose body becomes 'Error 500: InternalServerError'.
            try
            {
                // When the limit is reached, the limiter has already been given the response and
                // the tracker, and nothing more is written here.
                if (!CheckRateLimit(context))
                {
                    return;
                }

                SetContext(context);
            }
            catch (Exception e)
            {
                var faultMessage = e.Message + " -- " + context.Request.Url;
                _emaLogger.LogToFile(faultMessage, EventSeverity.Error, e, StackTraceFrame.Index2);
                ResponseToClient(context, HttpStatusCode.InternalServerError, "Internal Server Error");
            }
        }

        private bool CheckRateLimit(HttpListenerContext context)
        {
            if (context.Request.RemoteEndPoint == null)
            {
                return true;
            }

            var IpAddress = context.Request.RemoteEndPoint.Address.ToString();
            return !_serverRateLimiter.HasReachedRateLimit(IpAddress, context.Response, _httpResponseTracker);
        }

        /// <summary>
        /// Appends the same security and caching headers to every routed response, then dispatches
        /// on the URL's local path. The root path gets a small HTML page showing the server id and
        /// assembly version; paths ending in .iso go to the recovery service; anything else is 404.
        /// </summary>
        private void SetContext(HttpListenerContext context)
        {
            // Standard Security Headers
            context.Response.AppendHeader("content-security-policy", "default-src 'self';");
            context.Response.AppendHeader("expect-ct", "max-age=86400, enforce");
            context.Response.AppendHeader("feature-policy",
                "payment 'none'; microphone 'none'; geolocation 'none';");
            context.Response.AppendHeader("referrer-policy", "strict-origin");
            context.Response.AppendHeader("strict-transport-security", "max-age=31536000; includeSubDomains");
            context.Response.AppendHeader("x-content-type-options", "nosniff");
            context.Response.AppendHeader("x-frame-options", "SAMEORIGIN");
            context.Response.AppendHeader("x-robots-tag", "noindex, nofollow");
            context.Response.AppendHeader("x-xss-protection", "1; mode=block");

            // Optional Security Headers
            context.Response.AppendHeader("Connection", "keep-alive");
            context.Response.AppendHeader("Cache-Control", "no-cache");
            // Echoes the request's Host header back on the response.
            context.Response.AppendHeader("Host", context.Request.Headers.Get("host"));

            // Response Default values
            var path = context.Request.Url.LocalPath;
            var html = string.Empty;

            _emaLogger.Trace("SetContext, received request " + context.Request.HttpMethod + " for LocalPath " + path);

            HttpStatusCode statusCode;
            switch (path)
            {
                case "/":
                    html =
                        $"<html>EMA Recovery Server #{DBCore.ServerId}<br /><small style='color:gray'>v\r\n                    {Assembly.GetExecutingAssembly().GetName().Version}</small></html>";
                    statusCode = HttpStatusCode.OK;
                    break;
                default:
                    // The suffix match ignores case, so /AB12.ISO qualifies just as /ab12.iso
                    // does.
                    if (path != null && path.EndsWith(".iso", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var contextWrapper = new HttpListenerContextWrapper(context);
                        statusCode = _oneClickRecoveryService.ProcessHttpMethod(contextWrapper);
                        // On OK, the recovery service has already closed a HEAD response or
                        // written the file for a GET, so nothing more is sent here. Any other
                        // status falls through to ResponseToClient, which writes the error body.
                        if (statusCode == HttpStatusCode.OK) return;
                    }
                    else
                    {
                        statusCode = HttpStatusCode.NotFound;
                    }
                    break;
            }
            ResponseToClient(context, statusCode, html);
        }

        /// <summary>
        /// The message is used only for 200; any other code replaces it with generic text, e.g. 404
        /// gives 'Error 404: NotFound'. HEAD requests get status and headers but no body. Close
        /// with willBlock false does not wait for the send to finish, and any exception here is
        /// swallowed.
        /// </summary>
        private static void ResponseToClient(HttpListenerContext context, HttpStatusCode code, string message)
        {
            var buffer = Encoding.UTF8.GetBytes(code != HttpStatusCode.OK
                ? "Error " + (int)code + ": " + code
                : message);

            try
            {
                context.Response.AppendHeader("Content-Type", "text/html; charset=utf-8");
                context.Response.StatusCode = (int)code;

                if (context.Request.HttpMethod == "HEAD")
                {
                    context.Response.Close();
                }
                else
                {
                    context.Response.Close(buffer, false);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Retrieve the RecoveryServerSettings object.
        /// </summary>
        /// <param name="serverSettings">RecoveryServerSettings object.</param>
        /// <returns>RecoveryServerSettings object.</returns>
        private RecoveryServerSettings GetRecoveryServerSettingsObject(RecoveryServerSettings serverSettings)
        {
            // When a settings manager is configured, a new settings object is built from it;
            // otherwise the caller's object is returned as is.
            return _serverSettingManager != null ? new RecoveryServerSettings(_serverSettingManager) : serverSettings;
        }

        /// <summary>
        /// Retrieve the GetSecuritySettingsObject object.
        /// </summary>
        /// <param name="securitySettings">SecuritySettings object.</param>
        /// <returns>SecuritySettings object.</returns>
        private SecuritySettings GetSecuritySettingsObject(SecuritySettings securitySettings)
        {
            // Same rule as for the recovery settings: the manager, when present, takes precedence
            // over the passed object.
            return _serverSettingManager != null ? new SecuritySettings(_serverSettingManager) : securitySettings;
        }
        #endregion
    }
}
