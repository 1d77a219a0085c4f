/*
 * Declares bool checks per IP for pre-authentication and HTTP connections and a void
 * post-authentication check. It also has start and stop calls for a cleanup timer.
 */
using System.Net.Http;

namespace MeshServersCommon.code.DoSMitigation
{
    public interface IRateLimitingService
    {
         bool IsPreAuthConnectionAcceptedFromIp(string clientIp);
         bool IsHttpConnectionAcceptedFromIp(string clientIp);
         void CheckPostAuthRequestFromIp(string clientIp);
         void StartCleanupTimer();
         void StopCleanupTimer();
    }
}
