using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace MeshWebCore.WebApi
{
    /// <summary>
    /// An error answer with any status code and a message, usually an ExtendedError, in the body.
    /// </summary>
    public class ExtendedHttpActionResult : IHttpActionResult
    {
        private readonly HttpRequestMessage _request;
        private readonly HttpStatusCode _statusCode;
        private readonly string _message;

        public ExtendedHttpActionResult(HttpRequestMessage request, HttpStatusCode statusCode, string message)
        {
            _request = request;
            _statusCode = statusCode;
            _message = message;
        }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(_request.CreateErrorResponse(_statusCode, _message));
        }
    }
}
