/*
 * Holds one HttpListener behind IHttpListenerWrapper and forwards prefix, start, close and
 * asynchronous accept calls to it.
 */
using System;
using System.Net;

namespace MeshServersCommon.code.HttpWrapper
{
    public class HttpListenerWrapper : IHttpListenerWrapper
    {
        private HttpListener _httpListener;

        public HttpListenerWrapper()
        {
            // IgnoreWriteExceptions keeps write failures, such as a client disconnecting
            // mid-response, from throwing into the response code.
            _httpListener = new HttpListener
            {
                IgnoreWriteExceptions = true
            };
        }

        /// <summary>
        /// Close disposes a listener, so a restart needs this fresh instance; its prefix list
        /// starts empty and must be filled again before Start.
        /// </summary>
        public void ReplaceHttpListenerInstance()
        {
            _httpListener = new HttpListener
            {
                IgnoreWriteExceptions = true
            };
        }

        public void AddToPrefixes(string uriPrefix)
        {
            _httpListener.Prefixes.Add(uriPrefix);
        }

        public void Start()
        {
            _httpListener.Start();
        }

        public void Close()
        {
            _httpListener.Close();
        }

        public IAsyncResult BeginGetContext(AsyncCallback callback, object state)
        {
            return _httpListener.BeginGetContext(callback, state);
        }

        public HttpListenerContext EndGetContext(IAsyncResult asyncResult)
        {
           return _httpListener.EndGetContext(asyncResult);
        }
    }
}
