using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models.Repositories;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace MeshWebCore.WebApi.Filters
{
    /// <summary>
    /// Filter to validate whether the logged in user is authenticated by MFA on server settings
    /// </summary>
    public class MfaValidateAttribute : AuthorizeAttribute
    {
        private const string MfaRequired = "mfaRequired";

        /// <summary>
        /// Validates the user for a response
        /// </summary>
        /// <param name="actionContext">context</param>
        /// <returns>success or failure</returns>
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new ArgumentNullException(nameof(actionContext));
            }

            // The exclusion check upper-cases both sides and tests whether the path ends with an
            // entry. Entries without a leading slash therefore also match longer segment names
            // ending in the same text. A listed path gets only the base check that a user is
            // signed in.
            string requestedEndpoint = actionContext.Request.RequestUri.AbsolutePath;

            //If requested endpoint is in the given list, call base.IsAuthorized return value
            if (!String.IsNullOrEmpty(ApisToExclude.Find(delegate (string url) { return requestedEndpoint.ToUpper().EndsWith(url.ToUpper()); })))
            {
                return base.IsAuthorized(actionContext);
            }

            //Get token from the header or cookie
            var accessTokenRepository = GetService<IAccessTokenRepository>();
            // The token may come from either the Authorization header or the cookie, so both
            // sign-in styles reach the MFA check.
            string token = accessTokenRepository.GetTokenFromHeaderOrCookie(actionContext.Request.Headers, null);

            //Unprotect the ticket with token 
            var tokenMeta = MeshWebCore.Identity.Startup.OAuthOptions.AccessTokenFormat.Unprotect(token);
            if (tokenMeta == null)
            {
                return false;
            }

            //Check whether Mfa required is in the dictionary, if yes check whether it matches with the expected mfa method
            if (tokenMeta.Properties.Dictionary.ContainsKey(MfaRequired))
                return tokenMeta.Properties.Dictionary[MfaRequired].Equals(MfaMethod.None.ToString());

            // Reached when the ticket has no mfaRequired entry. Only an entry equal to the name of
            // MfaMethod.None authorizes the request.
            return false;
        }

        /// <summary>
        /// Method to handle unauthorized request and return unauthorized error code
        /// </summary>
        /// <param name="actionContext">current context</param>
        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new ArgumentNullException(nameof(actionContext));
            }

            // Replaces the base response with a bare 401 that has no body.
            actionContext.Response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }

        private static T GetService<T>()
        {
            // Throws InvalidOperationException when the resolver returns nothing or an object of
            // another type, so a missing registration fails loudly instead of producing null.
            object service = GlobalConfiguration.Configuration.DependencyResolver.GetService(typeof(T));
            if (service is T)
            {
                return (T)service;
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Gets the list of APIs that needs to be excluded from applying MFA filter
        /// </summary>
        private static List<string> ApisToExclude
        {
            get
            {
                // A new list is built on every read.
                return new List<string>()
                {
                    "/accessTokens/getCSRFToken",
                    "accessTokens/disableExistingToken",
                    "/mfa/verify",
                    "accessTokens/getUsingWindowsCredentials",
                    "/azureLogin",
                    "/emaServerInfo"
                };
            }
        }
    }
}
