// Stand-in for System.Web.Http.Owin.PassiveAuthenticationMessageHandler (package Microsoft.AspNet.WebApi.Owin).
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace System.Web.Http.Owin
{
    /// <summary>
    /// Makes Web API ignore the sign-in the OWIN middleware made for the host: each request starts
    /// anonymous (authentication filters sign it in), and a 401 is not answered by the active
    /// sign-in middleware unless a filter names one.
    /// </summary>
    public class PassiveAuthenticationMessageHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.GetRequestContext().Principal = new ClaimsPrincipal(new ClaimsIdentity());
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                IOwinContext owinContext = request.GetOwinContext();
                if (owinContext != null && owinContext.Authentication.AuthenticationResponseChallenge == null)
                {
                    owinContext.Authentication.AuthenticationResponseChallenge = new AuthenticationResponseChallenge(new string[0], new AuthenticationProperties());
                }
            }
            return response;
        }
    }
}
