/*
 * Writes a final status code and a UTF-8 text body to an HttpListenerResponse and closes it.
 * Failures while doing so are swallowed and traced only when tracing is on, so a broken client
 * connection does not reach the caller.
 */
using static MeshServersCommon.SoftwareManager;
using System;
using System.Net;
using System.Text;

namespace MeshServersCommon.code.DoSMitigation
{
    public class HttpResponseTracker : IHttpResponseTracker
    {
        /// <summary>
        /// With the default flag, code 429 and the message "Too Many Requests" produce the body
        /// "Error 429, Too Many Requests"; passing false sends the message alone.
        /// </summary>
        public void SetResponse(HttpListenerResponse response, int code, string message, bool includeErrorCodeInResponseText = true)
        {
            if (response == null)
            {
                // A null response throws before the try block, so it is the only failure that
                // reaches the caller.
                throw new ArgumentNullException(nameof(response));
            }
            try
            {
                response.StatusCode = code;
                response.Close(
                    !includeErrorCodeInResponseText
                        ? Encoding.UTF8.GetBytes(message)
                        : Encoding.UTF8.GetBytes("Error " + code + ", " + message),
                    false);
            }
            catch (Exception e)
            {
                if (MeshLogger.Tracing)
                {
                    MeshLogger.Trace(e.ToString(), EventSeverity.Console);
                }
            }
        }
    }
}
