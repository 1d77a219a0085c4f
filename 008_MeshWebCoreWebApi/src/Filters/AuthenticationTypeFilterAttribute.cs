using MeshWebCore.WebApi.Helpers;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace MeshWebCore.WebApi.Filters
    {
        /// <summary>
        /// Filter to validate authentication type on server settings
        /// </summary>
        public class AuthenticationTypeFilterAttribute : AuthorizeAttribute
        {
            protected IAuthenticationTools AuthTools;
            public MeshServersCommon.code.ServerSettings.AuthType[] AuthTypes {get;}

            /// <summary>
            /// Instantiate constructor with the expected authentication type
            /// </summary>
            /// <param name="authTypes">expected authentication type</param>
            public AuthenticationTypeFilterAttribute(params MeshServersCommon.code.ServerSettings.AuthType[] authTypes)
            {
                this.AuthTypes = authTypes;
            }

            /// <summary>
            /// Validates the user for a response
            /// </summary>
            /// <param name="actionContext">context</param>
            /// <returns>success or failure</returns>
            protected override bool IsAuthorized(HttpActionContext actionContext)
            {
                // The resolved tools are kept on the attribute instance and reused on later calls.
                // A null context or an unresolved service leaves the request unauthorized.
                if (this.AuthTools == null && actionContext != null)
                {
                    this.AuthTools = actionContext.RequestContext.Configuration.DependencyResolver.GetService(typeof(IAuthenticationTools)) as IAuthenticationTools;
                }
                // Authorized only when the server's current auth type is one of AuthTypes.
                return this.AuthTools != null && AuthTypes.Contains(this.AuthTools.GetAuthType());
            }

            /// <summary>
            /// Method to handle unauthenticated request and return method not allowed 405 error
            /// </summary>
            /// <param name="actionContext">current context</param>
            protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
            {
                if (actionContext != null)
                {
                    // Answers 405 instead of the base 401, so a client can tell an operation
                    // unavailable under this sign-in type apart from a missing or bad login. A
                    // null context produces no response at all.
                    actionContext.Response = new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
                }
                return;
            }
        }
    }
