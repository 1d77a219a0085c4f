/*
 * Declares the three redirection steps a request handler calls with the server and listener
 * context: routing cookie setup, the digest login redirect, and relaying.
 */
using System.Net;

namespace MeshAjaxServer.code.ProcessContext {
    public interface IProcessContextAmt {
        void ProcessMeshR2TxForRedirection(CentralAjaxServer centralAjaxServer, HttpListenerContext context, bool hasAjaxInPath);

        void ProcessRedirectionForLoginUnderDigestAuth(CentralAjaxServer centralAjaxServer, HttpListenerContext context);

        bool ProcessRedirection(CentralAjaxServer centralAjaxServer, HttpListenerContext context, string localPath);

    }
}
