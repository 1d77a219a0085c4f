using System;
using System.Web;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

using MeshWebCore.WebApi.Models.Repositories;


namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Authorizes requests whose identity was authenticated with a bearer token. Unauthorized requests get a 
    /// http 401 Unauthorized.
    /// </summary>
    class OAuthBearerFilter : AuthorizeAttribute
    {

        public OAuthBearerFilter(){
        }

        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            // Passes on an exact, case-sensitive "Bearer" authentication type. Unlike
            // JWTValidFilter, the token itself is not looked up.
            return "Bearer".Equals(System.Web.HttpContext.Current.User.Identity.AuthenticationType);
        }

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            // Every refusal gets a plain 401.
            actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }
    }
}
