/*
 * Wraps an HTTP rate limiting service. When the service refuses a client IP, the request is
 * answered with 429 Too Many Requests through the response tracker, and the caller is told to
 * stop.
 */
using static MeshServersCommon.SoftwareManager;
using System.Net;

namespace MeshServersCommon.code.DoSMitigation
{
    public class HttpServerRateLimiter : IHttpServerRateLimiter
    {
        private readonly IRateLimitingService _rateLimitingHttpService;

        public HttpServerRateLimiter(IRateLimitingService rateLimitingHttpService)
        {
            _rateLimitingHttpService = rateLimitingHttpService;
        }


        /// <summary>
        /// Returns true when the limit is hit; by then the response has already been written and
        /// closed, so the caller must not use it again.
        /// </summary>
        public bool HasReachedRateLimit(string clientIp, HttpListenerResponse response, IHttpResponseTracker httpResponseTracker)
        {
            if (_rateLimitingHttpService.IsHttpConnectionAcceptedFromIp(clientIp))
            {
                return false;
            }

            httpResponseTracker.SetResponse(response, 429, "Too Many Requests");
            MeshLogger.Trace(
                "Connection rejected. Client IP: " + clientIp,
                EventSeverity.Console);
            return true;
        }
    }
}
