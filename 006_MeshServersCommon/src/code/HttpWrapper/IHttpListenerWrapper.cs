/*
 * Wraps an HttpListener, with a call to replace the wrapped instance. Contexts are accepted
 * through the Begin/End async pattern, where the IAsyncResult given to the callback goes into
 * EndGetContext to yield the HttpListenerContext.
 */
using System;
using System.Net;
using System.Net.Http;

namespace MeshServersCommon.code.HttpWrapper
{
    public interface IHttpListenerWrapper
    {
        void ReplaceHttpListenerInstance();
        void AddToPrefixes(string uriPrefix);
        void Start();
        void Close();
        IAsyncResult BeginGetContext(AsyncCallback callback, object state);
        HttpListenerContext EndGetContext(IAsyncResult asyncResult);
    }
}
