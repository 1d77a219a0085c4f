using System.Net;

namespace MeshWebCore.WebApi.V13.Models
{
    /// <summary>
    /// The V13 API's TOTP result: an access token given to a valid result is its Result.
    /// </summary>
    public class TotpOperationResult : MeshWebCore.WebApi.Models.TotpOperationResult
    {
        public TotpOperationResult(bool isValid, HttpStatusCode httpStatusCode, string message = "", AccessToken accessToken = null)
            : base(isValid, httpStatusCode, message, accessToken)
        {
        }
    }
}
