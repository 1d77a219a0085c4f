/*
 * Pairs a per-IP admission check with a decrement, both keyed by the same client IP string.
 */
using System.Net.Http;

namespace MeshServersCommon.code.DoSMitigation
{
    public interface IConnectionCountCheckingService
    {
        bool IsConnectionAcceptedFromIp(string clientIp);
        void DecrementConnectionCountForIp(string clientIp);
    }
}
