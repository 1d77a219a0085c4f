/*
 * Wraps one HTTP listener context. It has setters for response length, content type, status and
 * appended headers, and readers for the request method, URL segments and local path. It also has a
 * helper that writes a GET response to a file, plus two Close overloads.
 */
using System.Net.Http;

namespace MeshServersCommon.code.HttpWrapper
{
    public interface IHttpListenerContextWrapper
    {
        void SetContentLength64(long value);
        void SetContentType(string value);
        void SetStatusCode(int value);
        string GetHttpMethod();
        string[] GetRequestUrlSegments();
        void WriteGetResponseToFile(string filePath, string fileName);
        void SetAppendHeader(string name, string value);
        string GetRequestUrlLocalPath();
        /// <summary>
        /// This overload takes the response body bytes and a willBlock flag, unlike the
        /// parameterless Close below.
        /// </summary>
        void Close(byte[] responseEntity, bool willBlock);
        void Close();
    }
}
