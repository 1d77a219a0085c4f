/*
 * Extends OperationResult with an HTTP status code; the constructor sets success, status, message
 * (empty by default) and result (null by default).
 */
using MeshServersCommon.code;
using System.Net;

namespace MeshWebCore.WebApi.Models
{
    public class TotpOperationResult : OperationResult
    {
        public HttpStatusCode StatusCode { get; set; }

        public TotpOperationResult(bool isSuccess, HttpStatusCode statusCode, string message = "", object result = null)
        {
            Message = message;
            StatusCode = statusCode;
            Result = result;
            Success = isSuccess;
        }
    }
}
