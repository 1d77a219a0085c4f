using System;
using System.Collections.Generic;
using MeshServersCommon.code;
using MeshServersCommon;
using System.Collections.Specialized;
using System.Net.Http.Headers;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using static MeshWebCore.Identity.Startup;
using System.Security.Claims;
using System.Web;
using System.Web.Helpers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.DB;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Models; // Required for using the MfaMethod enum.

namespace MeshWebCore.WebApi.Models.Repositories
{
    /// <summary>
    /// This class is used to manage Access Tokens
    /// <remarks>
    /// This is a Data Model Layer
    /// </remarks>
    /// </summary>
    public class AccessTokenRepository : IAccessTokenRepository
    {
        /// <summary>
        /// Tokens are saved, looked up and deleted by the SHA-384 hex hash this helper produces,
        /// not by the raw string.
        /// </summary>
        IEmaUtils emaUtils = new EmaUtils();

        /// <summary>
        /// Get Access Token using existing identity when the user sent a request to gets a new access token.
        /// </summary>
        /// <param name="oAuthIdentity">The ClaimsIdentity of user</param>
        /// <param name="context">Http context</param>
        /// <param name="forceSecureCookie">Whether the caller want to ensure the returned access token is set as a session cookie.</param>
        /// <returns>Access Token Response</returns>
        public AccessToken GetUsingExistingToken(ClaimsIdentity oAuthIdentity, HttpContext context, bool forceSecureCookie = false)
        {
            // Issues a replacement token for an identity that is already authenticated. A token
            // found in the request makes this a refresh that replaces it. With no context, or no
            // token, it is treated as a login.
            var currentUtc = DateTimeOffset.UtcNow;
            string originalAccessToken = string.Empty;
            if (context != null)
            {
                // A context without Request or Headers returns null before anything is issued.
                if (context.Request == null || context.Request.Headers == null)
                {
                    return null;
                }
        
                // This lookup also falls back to the API cookie on HttpContext.Current, so a
                // cookie-only client still counts as a refresh.
                originalAccessToken = GetTokenFromHeaderOrCookie(headers1: null, headers2: context.Request.Headers);
            }

            if (oAuthIdentity == null)
            {
                return null;
            }
            // The reissued token always reports that no MFA is required.
            var properties = new AuthenticationProperties(new Dictionary<string, string>
            {
                { "userName", oAuthIdentity.Name },
                { "mfaRequired" , MfaMethod.None.ToString() }
            });

            var ticket = new AuthenticationTicket(oAuthIdentity, properties);

            try
            {
                TimeSpan accessTokenExpireTimeSpan = OAuthOptions.AccessTokenExpireTimeSpan;

                // Issue and expiry come from the same instant: a 20-minute span issued at 10:00:00
                // expires at 10:20:00.
                ticket.Properties.IssuedUtc = currentUtc;
                ticket.Properties.ExpiresUtc = currentUtc.Add(accessTokenExpireTimeSpan);

                var issued = ticket.Properties.IssuedUtc.Value;
                var expires = ticket.Properties.ExpiresUtc.Value;
                var expiresIn = new System.TimeSpan((expires - currentUtc).Ticks);
                // Whole seconds between expiry and issue, so this equals the configured span
                // truncated; 20 minutes gives 1200.
                long expires_in = (long)expiresIn.TotalSeconds;

                // The protected string is the bearer token handed to the client. Only its hash is
                // persisted.
                string newAccessToken = OAuthOptions.AccessTokenFormat.Protect(ticket);
                // A false save (unknown or locked-out user, or an empty token) returns null and
                // sets no cookie.
                if (SaveUserToken(ticket, newAccessToken, originalAccessToken))
                {
                    // bUpdate is true only when the request carried a token. A refresh therefore
                    // rewrites the existing cookie pair, and a login writes a new API cookie.
                    var isUsingCookie = string.IsNullOrEmpty(originalAccessToken);
                    SetSecureCookie(!isUsingCookie, newAccessToken, forceSetup: forceSecureCookie);

                    // "R" formats the dates in RFC 1123 form.
                    var accessToken = new AccessToken
                    {
                        access_token = newAccessToken,
                        token_type = ticket.Identity.AuthenticationType,
                        userName = ticket.Identity.Name,
                        mfaRequired = MfaMethod.None.ToString(),
                        expires_in = expires_in,
                        issued = issued.ToString("R"),
                        expires = expires.ToString("R")
                    };

                    return accessToken;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get user's token information by the given access token, and check if the token is valid
        /// </summary>
        /// <param name="accessToken">Access Token</param>
        /// <returns>The information about current token if the token validation is passed, otherwise null</returns>
        public JWToken GetUserTokenByToken(string accessToken)
        {
            // A found token that fails CheckValidUserToken comes back as null. Otherwise the
            // lookup result is returned unchanged.
            string newHexAccessToken = emaUtils.StrToHexSHA384(accessToken);

            /*************************************************
                Validate the authentication information
            *************************************************/
            JWToken JWToken = MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByHash(newHexAccessToken);

            if (JWToken != null)
            { 
                if (!CheckValidUserToken(JWToken))
                {
                    return null;
                }
            }

            return JWToken;
        }
        
        /// <summary>
        /// Get user's token information from header of the current HTTP request, and check if the token is valid
        /// </summary>
        /// <param name="httpContext">The Authorization header of the HTTP request</param>
        /// <returns>The information about current token if the token validation is passed, otherwise null</returns>
        public JWToken GetUserTokenByContext(HttpContext httpContext)
        {
            if (httpContext == null ||
                httpContext.Request == null ||
                httpContext.Request.Headers == null)
            {
                return null;
            }
            
            string accessToken = GetTokenFromHeaderOrCookie(headers1: null, headers2: httpContext.Request.Headers);
            // A blank token returns null without a database lookup.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return null;
            }

            string newHexAccessToken = emaUtils.StrToHexSHA384(accessToken);

            /*************************************************
                Validate the authentication information
            *************************************************/
            JWToken JWToken = MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByHash(newHexAccessToken);

            if (JWToken != null)
            {
                if (!CheckValidUserToken(JWToken))
                {
                    return null;
                }
            }

            return JWToken;
        }


        /// <summary>
        /// Get user's token information from the database by key, and check if the token is valid
        /// </summary>
        /// <param name="jwtKey">The key of the token in the database</param>
        /// <returns>The information about current token if the token validation is passed, otherwise null</returns>
        public JWToken GetUserTokenByKey(int jwtKey)
        {
            try
            {
                JWToken _token = MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByKey(jwtKey);

                /*************************************************
                    Validate the authentication information
                *************************************************/

                if (_token != null)
                {
                    if (!CheckValidUserToken(_token))
                    {
                        return null;
                    }
                }

                return _token;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get user's token information by the given ajax cookie, and check if the token is valid
        /// </summary>
        /// <param name="ajaxCookie">The ajax cookie for token</param>
        /// <returns>The information about current token if the token validation is passed, otherwise null</returns>
        public JWToken GetUserTokenByAjaxCookie(string ajaxCookie)
        {
            /*************************************************
                Validate the authentication information
            *************************************************/
            JWToken JWToken = MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByAjaxCookie(ajaxCookie);

            // The lookup above matches the ajax cookie value as given, without hashing it first.
            if (JWToken != null)
            {
                if (!CheckValidUserToken(JWToken))
                {
                    return null;
                }
            }

            return JWToken;
        }

        /// <summary>
        /// Save user's access token information
        /// </summary>
        /// <param name="context">OAuthTokenEndpointResponseContext object contains information about user of the generated token</param>
        /// <returns>True if save operation is successful</returns>
        public bool SaveUserToken(OAuthTokenEndpointResponseContext context)
        {
            // For tokens from the OAuth token endpoint. There is no older token to inherit a limit
            // from, so maxExpirationDate is the issue time plus the configured TTL, or the latest
            // date when the TTL is not used.
            try
            {
                /*************************************************
                    Get user information
                *************************************************/
                MeshDatabase.UserAspAndInternalInfo UserAspAndInternalInfo = MeshDatabase.GetUserAspAndInternalInfo(context.Identity.Name);

                // Prevent user who is locked out from getting API token.
                if (UserAspAndInternalInfo == null || UserAspAndInternalInfo.LockoutEndDateUtc >= DateTime.UtcNow)
                {
                    // Users who are not found, or whose lockout end is now or later, get no token.
                    return false;
                }

                // A missing IssuedUtc or ExpiresUtc falls back to now. A token saved without
                // ExpiresUtc is therefore already expired under CheckValidUserToken.
                DateTime issuedDateTime = context.Properties.IssuedUtc.HasValue ? context.Properties.IssuedUtc.Value.UtcDateTime : DateTime.UtcNow;
                DateTime expirationDateTime = context.Properties.ExpiresUtc.HasValue ? context.Properties.ExpiresUtc.Value.UtcDateTime : DateTime.UtcNow;

                /*************************************************
                    Calculate the expire time for token
                *************************************************/

                if (string.IsNullOrWhiteSpace(context.AccessToken))
                {
                    return false;
                }

                string newAccessToken = emaUtils.StrToHexSHA384(context.AccessToken);

                // TTL is in hours. Issued at 10:00 with a setting of 8, the hard limit is 18:00.
                int AccessTokenMaxTTL = this.getMaxAccessTokenTTL();

                /*************************************************
                    Save the authentication information
                *************************************************/

                return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.SaveUserToken(new JWToken()
                {
                    accessTokenHash = newAccessToken,
                    expirationDate = expirationDateTime,
                    originalIssuedDate = issuedDateTime,
                    maxExpirationDate = AccessTokenMaxTTL > 0 ? issuedDateTime.AddHours(AccessTokenMaxTTL) : DateTime.MaxValue.Date,
                    userId = UserAspAndInternalInfo.UserID,
                    ASPNetUser = UserAspAndInternalInfo,
					cookie = null
                });
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Save user's access token information
        /// </summary>
        /// <param name="ticket">AuthenticationTicket object contains information about user of the generated token</param>
        /// <param name="accessToken">Access Token</param>
        /// <param name="oldAccessToken">The original access token being replaced; empty if there is none</param>
        /// <returns>True if save operation is successful</returns>
        public bool SaveUserToken(AuthenticationTicket ticket, string accessToken, string oldAccessToken)
        {
            // Handles both login and refresh. It persists the hash of the new token with a hard
            // limit and removes the hash of the token it replaces.
            try
            {
                JWToken _token = null;
                /*************************************************
                    Get user information
                *************************************************/
                MeshDatabase.UserAspAndInternalInfo UserAspAndInternalInfo = MeshDatabase.GetUserAspAndInternalInfo(ticket.Identity.Name);

                // Prevent user who is locked out from getting API token.
                if (UserAspAndInternalInfo == null || UserAspAndInternalInfo.LockoutEndDateUtc >= DateTime.UtcNow)
                {
                    return false;
                }

                DateTime issuedDateTime = ticket.Properties.IssuedUtc.HasValue ? ticket.Properties.IssuedUtc.Value.UtcDateTime : DateTime.UtcNow;
                DateTime expirationDateTime = ticket.Properties.ExpiresUtc.HasValue ? ticket.Properties.ExpiresUtc.Value.UtcDateTime : DateTime.UtcNow;
                /*************************************************
                    Calculate the expire time for token
                *************************************************/

                DateTime maxExpiredTime = expirationDateTime;
                // A login sets the hard limit from the TTL setting, and a refresh inherits the old
                // token's limit, so renewals never move it later. Example: login at 10:00 with TTL
                // 8 caps at 18:00. A refresh at 17:50 with a 30-minute span expires at 18:20, yet
                // the token is rejected from 18:00.
                if (string.IsNullOrEmpty(oldAccessToken))
                {
                    // This is a login case.
                    int maxTTL = getMaxAccessTokenTTL();
                    maxExpiredTime = maxTTL > 0 ? issuedDateTime.AddHours(maxTTL) : DateTime.MaxValue.Date;
                }
                else
                {
                    // The token is refreshed from an existuing token
                    _token = GetUserTokenByToken(oldAccessToken);
                    // If the old token is unknown or already invalid, the limit falls back to the
                    // new token's own expiry.
                    if (_token != null)
                    {
                        maxExpiredTime = _token.maxExpirationDate;
                    }
                }

                // This check comes before the delete below, so an empty new token returns false
                // without removing anything.
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    return false;
                }

                string newAccessToken = emaUtils.StrToHexSHA384(accessToken);

                /*************************************************
                    Save the authentication information
                *************************************************/

                JWToken newToken = new JWToken();
                newToken.accessTokenHash = newAccessToken;
                newToken.expirationDate = expirationDateTime;
                newToken.originalIssuedDate = issuedDateTime;
                newToken.maxExpirationDate = maxExpiredTime;
                newToken.userId = UserAspAndInternalInfo.UserID;
                newToken.ASPNetUser = UserAspAndInternalInfo;

                // Remove the old token.
                MeshServersCommon.code.DB.Repositories.AccessTokenRepository.DeleteUserTokenByHash(emaUtils.StrToHexSHA384(oldAccessToken));

                // The old token's row is deleted before the new one is saved, so the old token
                // stops working even when this save returns false.
                return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.SaveUserToken(newToken);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Save user's access token information
        /// </summary>
        /// <param name="token">JWToken object contains information about user of the generated token</param>
        /// <returns>True if save operation is successful</returns>
        public bool SaveUserToken(JWToken token)
        {
            return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.SaveUserToken(token);
        }

        /// <summary>
        /// Delete user's access token information from token
        /// </summary>
        /// <param name="httpContext">HTTP Context</param>
        /// <returns>True if delete operation is successful</returns>
        public bool DeleteUserTokenByContext(HttpContext httpContext)
        {
            if (httpContext == null || httpContext.Request == null || httpContext.Request.Headers == null)
            {
                return false;
            }

            // Only the token sent with this request is removed. Other tokens of the same user stay
            // valid.
            string accessToken = GetTokenFromHeaderOrCookie(headers1: null, headers2: httpContext.Request.Headers);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return false;
            }
            
            string newHexAccessToken = emaUtils.StrToHexSHA384(accessToken);

            // The session is abandoned before the token row is deleted, and only when the API
            // cookie is present.
            AbandonSession();

            return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.DeleteUserTokenByHash(newHexAccessToken);
        }

        /// <summary>
        /// Delete user's access token information from token
        /// </summary>
        /// <param name="userId">userId</param>
        /// <param name="httpContext">HTTP Context</param>
        /// <returns>True if delete operation is successful</returns>
        public bool DeleteUserTokenByUserId(Guid userId, HttpContext httpContext = null)
        {
            // The hash stays empty when the request carries no token. It is passed with the user
            // id to the database delete either way.
            string newHexAccessToken = string.Empty;
            if (httpContext != null && httpContext.Request != null && httpContext.Request.Headers != null)
            {
                string accessToken = GetTokenFromHeaderOrCookie(headers1: null, headers2: httpContext.Request.Headers);
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    newHexAccessToken = emaUtils.StrToHexSHA384(accessToken);
                }
            }

            return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.DeleteUserTokenByUserId(userId, newHexAccessToken);
        }

        /// <summary>
        /// Create CSRF tokens to protect against CSRF attacks
        /// </summary>
        /// <param name="httpContext">HTTP Context</param>
        public bool CreateCSRFTokenByContext(HttpContext httpContext)
        {
            // The httpContext argument is only null-checked. Cookies are read from and written to
            // HttpContext.Current.
            if (httpContext == null || httpContext.Request == null || httpContext.Request.Headers == null)
            {
                return false;
            }

            var httpCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            // A CSRF pair is only issued to a client that already holds an API token cookie.
            if (httpCookie == null)
            {
                return false;
            }

            var APIToken = httpCookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName];
            if (String.IsNullOrEmpty(APIToken))
            {
                return false;
            }

            String cookieToken, formToken;
            // An empty old cookie token makes AntiForgery issue a new cookie token together with
            // its matching form token.
            AntiForgery.GetTokens("", out cookieToken, out formToken);
            if (String.IsNullOrEmpty(cookieToken))
            {
                return false;
            }

            if (String.IsNullOrEmpty(formToken))
            {
                return false;
            }

            // This httpOnly cookie replaces the existing one of the same name. The API token is
            // therefore copied across alongside the new CSRF cookie token.
            var CSRFCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, httpOnly: true);
            CSRFCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, APIToken);
            CSRFCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName, cookieToken);

            // The form token goes into a cookie that script can read, so the client can echo it in
            // the header that IsValidCSRFToken checks.
            var CSRFFormCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName, httpOnly: false);
            CSRFFormCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName, formToken);

            HttpContext.Current.Response.Cookies.Add(CSRFCookie);
            HttpContext.Current.Response.Cookies.Add(CSRFFormCookie);
            return true;
        }

        /// <summary>
        /// Checks if a JWToken is valid
        /// </summary>
        public bool CheckValidUserToken(JWToken JWToken)
        {
            /*
            If the user's status is Invalid, they do not have a valid token.
            */
            if (!JWToken.User.Valid)
            {
                return false;
            }

            /*
            If the expiration time of that token reaches, then the token is not valid.
            */
            if (JWToken.expirationDate <= DateTime.UtcNow)
            {
                // An expiry equal to the current time already counts as expired. The hard limit
                // below follows the same rule, and all three checks must pass.
                return false;
            }

            /*
            If the max expiration time reaches, then the token is not valid.
            */
            if (JWToken.maxExpirationDate <= DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get the maximum access token TTL for a user from the ManageabilityServer
        /// </summary>
        /// <returns>The maximum TTL for an access token. 0 means TTL is not used.</returns>
        public int getMaxAccessTokenTTL()
        {
            string settingTableName;

            int maxAccessTokenTTL = 0; //0 means TTL is not used

            int userID;
            // The setting is in hours. int.Parse throws on a non-numeric value. When no secure
            // WebServer setting table is found, the result stays 0.
            if (ServerSettings.GetSecureSetting("WebServer", 1, out settingTableName, out userID))
            {
                if (settingTableName != null)
                {
                    maxAccessTokenTTL = int.Parse(ServerSettings.GetSettingKeyValue(settingTableName,
                        "MaxAccesstokenTTL"));
                }
            }
            return maxAccessTokenTTL;
        }

        /// <summary>
        /// Retrieves the oAuth token from the header or cookie in the given request if it is present.
        /// Retrieve the cookie or header value if it exists.  Cookie overwrites header even the cookie is empty.
        /// </summary>
        /// <param name="headers1">request header object</param>
        /// <param name="headers2">request NameValueCollection object</param>
        /// <returns>token string(empty string if not found)</returns>
        public string GetTokenFromHeaderOrCookie(HttpRequestHeaders headers1, NameValueCollection headers2 = null)
        {
            // Lookup order is the typed Authorization header, then the raw Authorization header,
            // then the API cookie. The first non-empty value wins, so a header token takes
            // precedence over the cookie.
            string token = headers1?.Authorization?.Parameter;
            if (!string.IsNullOrEmpty(token))
            {
                return token;
            }

            if (headers2 != null)
            {
                // "Bearer abc" splits into two parts and yields "abc". A value without a space is
                // ignored, and the scheme word is not checked.
                var values = headers2["Authorization"]?.Split(' ');
                if (values != null && values.Length > 1)
                {
                    token = values[1];
                }

                if (!string.IsNullOrEmpty(token))
                {
                    return token;
                }
            }

            // Cannot find from headers, trying cookies.
            var httpCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            // This reads HttpContext.Current whatever headers were passed, so it needs a live
            // request context.
            if (httpCookie != null)
            {
                token = httpCookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName];
            }

            // Never returns null. A token missing from all three places gives an empty string.
            return token ?? string.Empty;
        }

        /// <summary>
        /// Setup secure cookies for api token.
        /// </summary>
        /// <param name="bUpdate">
        /// true - use the current API cookie and CSRF cookie if exists.
        /// false - create new cookies.
        /// </param>
        /// <param name="token">API token</param>
        /// <param name="forceSetup"> True to ensure the cookie is set on the server regardless of requesting header. </param>
        public void SetSecureCookie(bool bUpdate, string token, bool forceSetup = false)
        {
            // An empty token leaves all cookies untouched.
            if (String.IsNullOrEmpty(token))
            {
                return;
            }

            if (bUpdate)
            {
                // Updates apply only when this request was flagged as authenticating by cookie.
                // Clients that send a header get no cookies here.
                if (!IsUsingCookieToGetToken())
                    return;

                var currentHttpCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
                if (currentHttpCookie == null)
                    return;

                var currentCSRFFormCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName];
                if (currentCSRFFormCookie == null)
                    return;

                // The existing CSRF cookie token is kept and only the API token is replaced, so
                // the client's form token stays valid.
                var cookieToken = currentHttpCookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName];
                var formToken = currentCSRFFormCookie[WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName];
                if (String.IsNullOrEmpty(cookieToken))
                    return;

                // The form token is required only while CSRF validation is enabled. Otherwise a
                // missing one is written back as it is.
                if (WebApiGlobalConfiguration.Singleton.Cookie.EnableCSRFTokenValidation && String.IsNullOrEmpty(formToken))
                    return;

                var newCSRFCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, httpOnly: true);
                newCSRFCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, token);
                newCSRFCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName, cookieToken);

                var newCSRFFormCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName, httpOnly: false);
                newCSRFFormCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName, formToken);

                HttpContext.Current.Response.Cookies.Add(newCSRFCookie);
                HttpContext.Current.Response.Cookies.Add(newCSRFFormCookie);
            }
            else
            {
                // A new cookie is written only when forceSetup is set or the client sent the
                // session-cookie header as true. It holds no CSRF token until
                // CreateCSRFTokenByContext runs.
                if (SkipSettingNewSecureCookie(forceSetup)) return;
                var cookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, httpOnly: true);
                cookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, token);
                HttpContext.Current.Response.Cookies.Add(cookie);
            }
        }

        /// <summary>
        /// Check if current CSRF token is valid
        /// </summary>
        public bool IsValidCSRFToken()
        {
            // With validation turned off, every request passes.
            if (!WebApiGlobalConfiguration.Singleton.Cookie.EnableCSRFTokenValidation)
                return true;

            var httpCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            // Requests without the API cookie pass here, so only cookie-carrying requests are
            // checked.
            if (httpCookie == null)
                return true;

            var cookieToken = httpCookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName];
            // An API cookie lacking a CSRF cookie token fails, as does a request without the
            // form-token header below.
            if (cookieToken == null)
            {

                return false;
            }

            var formToken = HttpContext.Current.Request.Headers[WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName];
            if (formToken == null)
            {

                return false;
            }

            try
            {
                // Validate throws on a missing, malformed or mismatched pair, and that is turned
                // into false.
                AntiForgery.Validate(cookieToken, formToken);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Record using cookie to get token
        /// </summary>
        public void RecordUsingCookieToGetTokenPerRequest()
        {
            // HttpContext.Items lives for one request, so the flag must be set on every request
            // that authenticates by cookie.
            if (HttpContext.Current.Items["EMAUseCookieToGetToken"] == null)
            {
                HttpContext.Current.Items["EMAUseCookieToGetToken"] = true;
            }
        }

        /// <summary>
        /// Check user is using cookie to get token or not
        /// </summary>
        /// <returns>
        /// true, if user is using cookie.
        /// flase, if user is not using cookie.
        /// </returns>
        public bool IsUsingCookieToGetToken()
        {
            if (HttpContext.Current.Items["EMAUseCookieToGetToken"] == null)
                return false;

            // Only a boxed true counts. False or any other type reads as not using a cookie.
            var currentCredentialType = HttpContext.Current.Items["EMAUseCookieToGetToken"] as Boolean?;
            if (currentCredentialType != null)
            {
                if (currentCredentialType == true)
                {
                    return true;
                }
            }
            return false;
        }

        private void AbandonSession()
        {
            if (HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName] == null)
                return;

            // Session is null when session state is off for the request.
            HttpContext.Current.Session?.Abandon();
        }

        private bool IsSessionCookieEnabled()
        {
            var value = HttpContext.Current.Request.Headers[WebApiGlobalConfiguration.Singleton.Cookie.HeaderSetSessionCookie];
            if (string.IsNullOrEmpty(value))
                return false;

            // Only "true", compared case-insensitively, enables it.
            if (value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Domain and path are applied only when configured. No Expires is set, so browsers keep
        /// these as session cookies.
        /// </summary>
        private HttpCookie GetNewCookie(string cookieName, bool httpOnly)
        {
            var cookie = new HttpCookie(cookieName);
            if (!string.IsNullOrEmpty(WebApiGlobalConfiguration.Singleton.Cookie.CookieDomain))
            {
                cookie.Domain = WebApiGlobalConfiguration.Singleton.Cookie.CookieDomain;
            }
            if (!string.IsNullOrEmpty(WebApiGlobalConfiguration.Singleton.Cookie.CookiePath))
            {
                cookie.Path = WebApiGlobalConfiguration.Singleton.Cookie.CookiePath;
            }
            cookie.HttpOnly = httpOnly;
            // Browsers send these cookies back only over HTTPS.
            cookie.Secure = true;
            return cookie;
        }

        // Failed : forceSetup = false, Request.Headers = false 
        // Pass   : forceSetup = false, Request.Headers = true
        //          forceSetup = true,  Request.Headers = false or true 
        /// <summary>
        /// Check if skip setting secure cookie or not.
        /// </summary>
        /// <param name="forceSetup">True to ensure the cookie is set on the server regardless of requesting header.</param>
        /// <returns>
        /// True, skip setting secure cookie.
        /// False, don't skip setting secure cookie.
        /// </returns>
        private bool SkipSettingNewSecureCookie(bool forceSetup)
        {
            return !forceSetup && !IsSessionCookieEnabled();
        }
    }
}
