/*
 * Declares one setter that writes a status code and message onto an HttpListenerResponse, with a
 * flag for including the code in the text.
 */
using System.Net;
using System.Net.Http;

namespace MeshServersCommon.code.DoSMitigation
{
    public interface IHttpResponseTracker
    {
        void SetResponse(HttpListenerResponse response, int code, string message, bool includeErrorCodeInResponseText = true);
    }
}
