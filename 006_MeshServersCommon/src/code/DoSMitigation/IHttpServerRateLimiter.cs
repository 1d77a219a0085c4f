/*
 * Declares a per-IP rate check that also receives the response and an IHttpResponseTracker it can
 * answer through.
 */
using System.Net;
using System.Net.Http;

namespace MeshServersCommon.code.DoSMitigation
{
    public interface IHttpServerRateLimiter
    {
        bool HasReachedRateLimit(string clientIp, HttpListenerResponse response, IHttpResponseTracker httpResponseTracker);
    }
}
