/*
 * Issues, stores, looks up and removes access tokens for the web API, and keeps the token and
 * anti-forgery cookies in step with them. Lookups take a raw token from the Authorization header
 * or from the configured cookie and hash it with StrToHexSHA384. They then fetch the stored
 * JWToken from the common database repository and pass it through CheckValidUserToken, which
 * rejects invalid users and tokens past either expiration date. At login, GetUsingExistingToken
 * builds and protects a ticket, SaveUserToken replaces the earlier token's row while carrying over
 * its maximum expiration, and SetSecureCookie writes the new token into the response cookies.
 * State shared between calls lives in HttpContext.Current: request cookies, headers and the
 * per-request Items flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Repositories;
using MeshWebCore.Identity;
using Microsoft.Owin.Security;
using MeshServersCommon.code.DB.Models;
using System.Web.Http.Owin;
using Owin;
using MeshServersCommon.UserRoleSystem.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    /// <summary>
    /// Instances hold no per-user state. Every method works from its arguments or from
    /// HttpContext.Current, so the methods that read HttpContext.Current need a live ASP.NET
    /// request.
    /// </summary>
    public class AccessTokenRepository : IAccessTokenRepository
    {
        /// <summary>
        /// Saves, lookups and deletes all turn the raw token into its storage key through
        /// StrToHexSHA384, so they agree on which row a token maps to.
        /// </summary>
        private IEmaUtils emaUtils = new EmaUtils();

        /// <summary>
        /// This is used on Login request to get and save token needed for the response.
        /// </summary>
        public AccessToken GetUsingExistingToken(System.Security.Claims.ClaimsIdentity oAuthIdentity, HttpContext context, bool forceSecureCookie = false)
        {
            // One timestamp is taken up front so issued, expires and expires_in are all computed
            // from the same instant.
            DateTimeOffset currentUtc = DateTime.UtcNow;
            string token = string.Empty;

            // With no context there is no earlier token, so token stays empty. SaveUserToken then
            // computes a fresh maximum expiration, and SetSecureCookie takes its create path
            // rather than its update path.
            if (context != null)
            {
                // A context without request or headers ends the login with null before any ticket
                // is built.
                if (context.Request == null || context.Request.Headers == null)
                    return null;

                // headers1 is null, so the lookup falls through to the Authorization entry of the
                // NameValueCollection and then to the cookie. The value found is the client's
                // previous token, if any.
                token = GetTokenFromHeaderOrCookie(headers1: null, context.Request.Headers);
            }

            if (oAuthIdentity == null)
                return null;

            // mfaRequired is fixed to MfaMethod.None, matching the mfaRequired field of the
            // response built below.
            AuthenticationProperties props = new AuthenticationProperties(new Dictionary<string, string>
                {
                    {
                        "userName", oAuthIdentity.Name
                    },
                    {
                        "mfaRequired", MfaMethod.None.ToString()
                    }
                });

            var ticket = new AuthenticationTicket(oAuthIdentity, props);
            try
            {
                // The lifetime comes from the shared OAuth options. For example, a 20-minute span
                // issued at 10:00:00 gives ExpiresUtc 10:20:00 and expires_in 1200.
                TimeSpan accessTokenExpiration = MeshWebCore.Identity.Startup.OAuthOptions.AccessTokenExpireTimeSpan;
                ticket.Properties.IssuedUtc = currentUtc;
                ticket.Properties.ExpiresUtc = currentUtc.Add(accessTokenExpiration);
                DateTimeOffset issuedUtc = ticket.Properties.IssuedUtc.Value;
                DateTimeOffset expiresUtc = ticket.Properties.ExpiresUtc.Value;
                // ExpiresUtc was just set to currentUtc plus the span, so this difference equals
                // the configured span; the cast to long drops any fractional second.
                var tokenExpiration = ticket.Properties.ExpiresUtc.Value - currentUtc;
                long expires_in = (long)tokenExpiration.TotalSeconds;

                // Protect serializes the ticket with the configured AccessTokenFormat; the
                // resulting string is what the client receives and what gets hashed for storage.
                string accessToken = MeshWebCore.Identity.Startup.OAuthOptions.AccessTokenFormat.Protect(ticket);

                // Save token
                if (SaveUserToken(ticket, accessToken, token))
                {
                    //Get token from http context. This method will do 1 of 2 " Don't create anything if the token is already there, and update the token if it's there..
                    var skipCreateCookie = string.IsNullOrEmpty(token);
                    // This runs only after the database save succeeded, so this method sets no
                    // cookie for a token whose row failed to save.
                    SetSecureCookie(!skipCreateCookie, accessToken, forceSecureCookie);
                    // Create response
                    var tokenResponse = new AccessToken() { access_token = accessToken, token_type = ticket.Identity.AuthenticationType, userName = ticket.Identity.Name, mfaRequired = MfaMethod.None.ToString(), expires_in = expires_in, issued = issuedUtc.ToString("R"), expires = expiresUtc.ToString("R") };
                    // The response above formats issued and expires with the "R" (RFC1123)
                    // pattern, while expires_in is in whole seconds.
                    return tokenResponse;
                }
                // A failed save, including an unknown or locked-out user inside SaveUserToken,
                // yields null so the caller can reject the login.
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// This is used by token middleware to get the token.
        /// </summary>
        public MeshServersCommon.code.DB.JWToken GetUserTokenByToken(string accessToken)
        {
            // Client must send a back a valid bearer access token in the request header
            // save web call time, just lookup token in the database
            JWToken userToken = MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByHash(this.emaUtils.StrToHexSHA384(accessToken));
            // A stored row counts only if CheckValidUserToken passes. To callers, an expired or
            // invalid-user token looks the same as an unknown one: null.
            if (userToken != null && CheckValidUserToken(userToken))
                return (userToken);
            return null;
        }

        /// <summary>
        /// Resolves the caller's token from the request headers or cookie, then applies the same
        /// hash lookup and validity check as GetUserTokenByToken.
        /// </summary>
        public JWToken GetUserTokenByContext(HttpContext httpContext)
        {
            if (httpContext == null || httpContext.Request == null || httpContext.Request.Headers == null)
                return null;

            string accessToken = GetTokenFromHeaderOrCookie(headers1: null, headers2: httpContext.Request.Headers);
            // GetTokenFromHeaderOrCookie returns an empty string when it finds nothing, and that
            // case skips the database call.
            if (string.IsNullOrWhiteSpace(accessToken))
                return null;
            JWToken userToken = MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByHash(this.emaUtils.StrToHexSHA384(accessToken));
            if (userToken != null && CheckValidUserToken(userToken))
                return (userToken);

            return null;
        }

        /// <summary>
        /// Looks a token up by its numeric key instead of by hash. The validity check still
        /// applies, so an expired row returns null.
        /// </summary>
        public JWToken GetUserTokenByKey(int jwtKey)
        {
            try
            {
                JWToken userToken = MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByKey(jwtKey);
                if (userToken != null && CheckValidUserToken(userToken))
                    return (userToken);
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Looks a token up by the ajax cookie value, with the same validity check as the other
        /// lookups.
        /// </summary>
        public JWToken GetUserTokenByAjaxCookie(string ajaxCookie)
        {
            JWToken userToken = MeshServersCommon.code.DB.Repositories.AccessTokenRepository.GetUserTokenByAjaxCookie(ajaxCookie);
            if (userToken != null && CheckValidUserToken(userToken))
                return (userToken);
            return null;
        }

        /// <summary>
        /// Saves the token issued by the OAuth token endpoint. Unlike the ticket overload it has no
        /// previous token, so the maximum expiration starts from the issue time and cookie is
        /// stored as null.
        /// </summary>
        public bool SaveUserToken(Microsoft.Owin.Security.OAuth.OAuthTokenEndpointResponseContext context)
        {
            try
            {
                var aspNetUser = MeshDatabase.GetUserAspAndInternalInfo(context.Identity.Name);

                // Only an existing user whose LockoutEndDateUtc is earlier than now gets a row; a
                // lockout end still in the future returns false.
                if ((aspNetUser != null) && (aspNetUser.LockoutEndDateUtc < DateTime.UtcNow))
                {
                    // Missing issue or expiry times fall back to now. A missing ExpiresUtc
                    // therefore produces a row that CheckValidUserToken already treats as expired.
                    DateTime issuedUtc = context.Properties.IssuedUtc.HasValue ? context.Properties.IssuedUtc.Value.UtcDateTime : DateTime.UtcNow;
                    DateTime expiresUtc = context.Properties.ExpiresUtc.HasValue ? context.Properties.ExpiresUtc.Value.UtcDateTime : DateTime.UtcNow;
                    if (!string.IsNullOrWhiteSpace(context.AccessToken))
                    {
                        //ASP uses SHA256 for hash. Use SHA384 for cleaner code
                        string hash = this.emaUtils.StrToHexSHA384(context.AccessToken);

                        // Maximum TTL for extended token
                        int accessTokenMaximumTTLHr = getMaxAccessTokenTTL();
                        // maxExpirationDate is the hard limit for the token. With
                        // MaxAccesstokenTTL set to 8 and issue at 09:00, it becomes 17:00. If the
                        // setting is missing, getMaxAccessTokenTTL returns 0 and the limit equals
                        // the issue time.
                        JWToken userToken = new JWToken
                        {
                            accessTokenHash = hash,
                            expirationDate = expiresUtc,
                            originalIssuedDate = issuedUtc,
                            maxExpirationDate = issuedUtc.AddHours(accessTokenMaximumTTLHr),
                            userId = aspNetUser.UserID,
                            ASPNetUser = aspNetUser,
                            cookie = null
                        };
                        // Returns whatever the database repository reports for the insert.
                        return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.SaveUserToken(userToken);
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves the login token built by GetUsingExistingToken and retires the previous one. When
        /// oldAccessToken still resolves to a valid row, the new row inherits that row's
        /// maxExpirationDate, so refreshes keep the hard limit set when the chain began.
        /// </summary>
        public bool SaveUserToken(Microsoft.Owin.Security.AuthenticationTicket ticket, string accessToken, string oldAccessToken)
        {
            try
            {
                JWToken currentUserToken = null;
                var aspNetUser = MeshDatabase.GetUserAspAndInternalInfo(ticket.Identity.Name);

                // Same lockout rule as the endpoint overload: an unknown user or a lockout end not
                // yet passed returns false.
                if ((aspNetUser != null) && (aspNetUser.LockoutEndDateUtc < DateTime.UtcNow))
                {
                    DateTime issuedUtc = ticket.Properties.IssuedUtc.HasValue ? ticket.Properties.IssuedUtc.Value.UtcDateTime : DateTime.UtcNow;
                    DateTime expiresUtc = ticket.Properties.ExpiresUtc.HasValue ? ticket.Properties.ExpiresUtc.Value.UtcDateTime : DateTime.UtcNow;

                    //Default to expiresUtc if this is password change or whatever, since oldAccessToken is null.
                    //It will be overridden below if it's not null.
                    DateTime maxExpiresUtc = expiresUtc;

                    // With no previous token, a new chain starts whose hard limit is the issue
                    // time plus the configured hours. If a previous token no longer passes
                    // validation, maxExpiresUtc stays at expiresUtc, so the new token's hard limit
                    // coincides with its normal expiry.
                    if (string.IsNullOrEmpty(oldAccessToken))
                        maxExpiresUtc = issuedUtc.AddHours(getMaxAccessTokenTTL());
                    else
                    {
                        // GetUserTokenByToken applies CheckValidUserToken, so an expired old token
                        // returns null and its limit is not inherited.
                        currentUserToken = GetUserTokenByToken(oldAccessToken);
                        if (currentUserToken != null)
                        {
                            //We keep the old last access time to preserve the hard expire
                            maxExpiresUtc = currentUserToken.maxExpirationDate;
                        }

                    }
                    // This check comes after the old-token lookup but before any delete, so an
                    // empty new token leaves the old row in place.
                    if (string.IsNullOrWhiteSpace(accessToken))
                        return false;

                    //ASP uses SHA256 for hash. Use SHA384 for cleaner code
                    string hash = this.emaUtils.StrToHexSHA384(accessToken);

                    // The old row is deleted just before the insert, so the previous token stops
                    // resolving once the new one is saved. The delete's result is not checked, so
                    // the insert proceeds either way.
                    JWToken userToken = new JWToken
                    {
                        accessTokenHash = hash,
                        expirationDate = expiresUtc,
                        originalIssuedDate = issuedUtc,
                        maxExpirationDate = maxExpiresUtc,
                        userId = aspNetUser.UserID,
                        ASPNetUser = aspNetUser
                    };

                    // Delete existing token
                    MeshServersCommon.code.DB.Repositories.AccessTokenRepository.DeleteUserTokenByHash(this.emaUtils.StrToHexSHA384(oldAccessToken));

                    // Insert new token
                    return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.SaveUserToken(userToken);
                }
                // Unknown or locked-out users get false, which makes GetUsingExistingToken return
                // null.
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Passes an already built JWToken straight to the database repository, with no user or
        /// lockout check.
        /// </summary>
        public bool SaveUserToken(JWToken token)
        {
            return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.SaveUserToken(token);
        }

        /// <summary>
        /// Logs the caller out by deleting the row for the token found in the request headers or
        /// cookie.
        /// </summary>
        public bool DeleteUserTokenByContext(HttpContext httpContext)
        {
            if (httpContext == null || httpContext.Request == null || httpContext.Request.Headers == null)
                return false;

            string accessToken = GetTokenFromHeaderOrCookie(headers1: null, httpContext.Request.Headers);

            if (string.IsNullOrWhiteSpace(accessToken))
                return false;

            string accessTokenHash = this.emaUtils.StrToHexSHA384(accessToken);

            // The session is abandoned before the delete, whether or not the delete finds a row.
            // AbandonSession acts only when the token cookie is present.
            AbandonSession();

            return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.DeleteUserTokenByHash(accessTokenHash);
        }

        /// <summary>
        /// Removes tokens by user id through the database repository, passing along the hash of the
        /// token in the current request. With no usable request or token, that hash stays empty.
        /// </summary>
        public bool DeleteUserTokenByUserId(Guid userId, HttpContext httpContext)
        {
            string currentHash = string.Empty;
            if (httpContext != null && httpContext.Request != null && httpContext.Request.Headers != null)
            {
                string accessToken = GetTokenFromHeaderOrCookie(headers1: null, httpContext.Request.Headers);
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    currentHash = this.emaUtils.StrToHexSHA384(accessToken);
                }
            }

            return MeshServersCommon.code.DB.Repositories.AccessTokenRepository.DeleteUserTokenByUserId(userId, currentHash);
        }

        /// <summary>
        /// Issues a fresh anti-forgery pair for a client that already holds the token cookie. The
        /// cookie half goes into the HttpOnly token cookie beside the existing API token, and the
        /// form half goes into a separate cookie that is not HttpOnly.
        /// </summary>
        public bool CreateCSRFTokenByContext(HttpContext httpContext)
        {
            if (httpContext == null || httpContext.Request == null || httpContext.Request.Headers == null)
                return false;

            // Without the token cookie, or with no API token in it, there is nothing to attach
            // CSRF data to, and false is returned.
            HttpCookie cookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            if (cookie == null)
            {
                return false;
            }

            string apiToken = cookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName];
            if (string.IsNullOrEmpty(apiToken))
            {
                return false;
            }

            string cookieToken, formToken;
            // GetTokens with an empty old cookie token produces a new matching cookie token and
            // form token. Both must be non-empty for the pair to be written.
            System.Web.Helpers.AntiForgery.GetTokens("", out cookieToken, out formToken);
            if (string.IsNullOrEmpty(cookieToken))
            {
                return false;
            }
            if (string.IsNullOrEmpty(formToken))
            {
                return false;
            }

            //Both forms and cookies need to return any old cookie data since the outgoing data doesn't keep old cookie data.
            //   Actually this is not needed for big cookie. But Ajax cookie needs to do this. Just do it anyway for both.
            HttpCookie newCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, true);
            newCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, apiToken);
            newCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName, cookieToken);

            HttpCookie newAjaxCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName, false);
            newAjaxCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName, formToken);

            // Both cookies are added to the response only after every check has passed, so a false
            // result leaves the client's cookies untouched.
            System.Web.HttpContext.Current.Response.Cookies.Add(newCookie);
            System.Web.HttpContext.Current.Response.Cookies.Add(newAjaxCookie);
            return true;

        }

        /// <summary>
        /// A token passes only if its user is valid and both expirationDate and maxExpirationDate
        /// are later than the current UTC time. A value equal to now already fails.
        /// </summary>
        public Boolean CheckValidUserToken(JWToken JWToken)
        {
            var aspUser = JWToken.User;
            if (!(aspUser.Valid))
                return false;

            // Make sure the hard expiration is still valid.
            if (JWToken.expirationDate <= DateTime.UtcNow)
            {
                return false;
            }

            // Are we past max time that extended token can be used?
            if (JWToken.maxExpirationDate <= DateTime.UtcNow)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads MaxAccesstokenTTL, in hours, from the WebServer secure setting under policy value
        /// 1. It returns 0 when the setting or its text is missing, and a value int.Parse cannot
        /// read throws instead.
        /// </summary>
        public int getMaxAccessTokenTTL()
        {
            string webConfigInfo;
            int securityPolicy = 1;
            int settingID;

            if (ServerSettings.GetSecureSetting("WebServer", securityPolicy, out webConfigInfo, out settingID))
            {
                if (webConfigInfo != null)
                {
                    string maxAccessTokenTTLStr = ServerSettings.GetSettingKeyValue(webConfigInfo, "MaxAccesstokenTTL");
                    return int.Parse(maxAccessTokenTTLStr);
                }
            }
            return 0;
        }

        /// <summary>
        /// Client must send a back a valid bearer access token in the request header
        /// </summary>
        public string GetTokenFromHeaderOrCookie(System.Net.Http.Headers.HttpRequestHeaders headers1, System.Collections.Specialized.NameValueCollection headers2)
        {
            // First check if token is found in header (instead of cookie)
            string accessToken = headers1?.Authorization?.Parameter;

            // A non-empty Authorization parameter from the typed headers takes priority over every
            // other source.
            if (!string.IsNullOrEmpty(accessToken))
                return accessToken;

            //Microsoft namevalue collection
            if (headers2 != null)
            {
                // The raw header is split on spaces and the second part taken, so "Bearer abc123"
                // yields "abc123". A header with no space yields nothing from this source.
                string[] headerValues = headers2["Authorization"]?.Split(' ');
                //the bearer that begins a standard auth header (we need only the second part)
                if (headerValues != null && (headerValues.Length > 1))
                {
                    accessToken = headerValues[1];
                }

                if (!string.IsNullOrEmpty(accessToken))
                    return accessToken;

            }

            //Handle our cookie here. First notice bad get request has no headers. Handle it.
            System.Web.HttpCookie cookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            // As a last resort, the API-token entry of the configured cookie is read from
            // HttpContext.Current. If nothing is found anywhere, the result is an empty string
            // rather than null.
            if (cookie != null)
            {
                accessToken = cookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName];
            }

            return accessToken ?? string.Empty;
        }

        /// <summary>
        /// Writes the token into the response cookies. With bUpdate, an existing cookie session is
        /// refreshed while keeping the CSRF values from the request. Without it, a new token cookie
        /// is created only when forced or when the client asked for a session cookie.
        /// </summary>
        public void SetSecureCookie(bool bUpdate, string token, bool forceSetup = false)
        {
            if (string.IsNullOrEmpty(token))
                return;

            if (bUpdate)
            {
                // Updating happens only when this request recorded, through
                // RecordUsingCookieToGetTokenPerRequest, that its token came from the cookie.
                bool bChangeCookie = IsUsingCookieToGetToken();
                if (!bChangeCookie)
                    return;  //Someone isn't interested in honoring our token cookie. So don't mess with it.

                HttpCookie cookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
                if (cookie == null)
                    return;  //This really shouldn't happen. But why pop the token again on someone who didn't ask for that.

                HttpCookie csrfCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName];
                if (csrfCookie == null)
                    return;

                // The request's CSRF values are copied forward. A missing cookie token stops the
                // update, while a missing form token stops it only when CSRF validation is
                // enabled; otherwise a null form token is copied as it stands.
                string cookieToken = cookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName];
                string formToken = csrfCookie[WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName];
                if (string.IsNullOrEmpty(cookieToken))
                    return;
                if (WebApiGlobalConfiguration.Singleton.Cookie.EnableCSRFTokenValidation && string.IsNullOrEmpty(formToken))
                    return;

                //Both forms and cookies need to return any old cookie data since the outgoing data doesn't keep old cookie data.
                //   Actually this is not needed for big cookie. But Ajax cookie needs to do this. Just do it anyway for both.
                HttpCookie newCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, true);
                newCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, token);
                newCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName, cookieToken);

                HttpCookie newAjaxCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName, false);
                newAjaxCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName, formToken);

                HttpContext.Current.Response.Cookies.Add(newCookie);
                HttpContext.Current.Response.Cookies.Add(newAjaxCookie);
            }
            else
            {
                // The new-cookie path writes only the API token, with no CSRF values;
                // CreateCSRFTokenByContext is the method here that adds those.
                if (SkipSettingNewSecureCookie(forceSetup))
                    return;

                HttpCookie newCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, true);
                newCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, token);
                HttpContext.Current.Response.Cookies.Add(newCookie);
            }
        }

        /// <summary>
        /// Validation passes outright when CSRF checking is disabled or when the request has no
        /// token cookie. Otherwise both the cookie token and the header form token must be present
        /// and accepted by AntiForgery.Validate, and any exception it throws becomes false.
        /// </summary>
        public bool IsValidCSRFToken()
        {
            if (WebApiGlobalConfiguration.Singleton.Cookie.EnableCSRFTokenValidation == false)
                return true;

            HttpCookie cookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            if (cookie == null)
                return true;

            string cookieToken = cookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName];
            if (cookieToken == null)
                return false;

            string formToken = HttpContext.Current.Request.Headers[WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName];
            if (formToken == null)
                return false;

            try
            {
                System.Web.Helpers.AntiForgery.Validate(cookieToken, formToken);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the current request as one whose token came from the cookie. The flag lives in
        /// HttpContext.Current.Items, so it lasts only for this request, and an existing entry is
        /// left as it is.
        /// </summary>
        public void RecordUsingCookieToGetTokenPerRequest()
        {
            if (HttpContext.Current.Items["EMAUseCookieToGetToken"] == null)
            {
                HttpContext.Current.Items["EMAUseCookieToGetToken"] = true;
            }
        }

        public bool IsUsingCookieToGetToken()
        {
            if (HttpContext.Current.Items["EMAUseCookieToGetToken"] == null)
            {
                return false;
            }

            // Only a stored boolean true counts; any other value under the key reads as false.
            if (HttpContext.Current.Items["EMAUseCookieToGetToken"] is bool isUsingCookieToken && isUsingCookieToken == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ends the ASP.NET session only for clients sending the token cookie. The null-conditional
        /// call skips requests that have no session state.
        /// </summary>
        private void AbandonSession()
        {
            if (HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName] == null)
                return;

            HttpContext.Current.Session?.Abandon();
        }

        //If session has a cookie. Let's set the new one again.
        private bool IsSessionCookieEnabled()
        {
            // A client opts in by sending the configured header with the value true in any letter
            // case, such as "TRUE". Anything else, including a missing header, counts as no.
            string setSessionCookie = HttpContext.Current.Request.Headers[WebApiGlobalConfiguration.Singleton.Cookie.HeaderSetSessionCookie];
            if (string.IsNullOrEmpty(setSessionCookie))
                return false;

            if (setSessionCookie.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Setup the cookie. (Passing domain path for WebServices and Web Server)
        /// </summary>
        private HttpCookie GetNewCookie(string cookieName, bool httpOnly)
        {
            HttpCookie newCookie = new HttpCookie(cookieName);
            if (string.IsNullOrEmpty(WebApiGlobalConfiguration.Singleton.Cookie.CookieDomain) == false)
            {
                newCookie.Domain = WebApiGlobalConfiguration.Singleton.Cookie.CookieDomain;
            }
            if (string.IsNullOrEmpty(WebApiGlobalConfiguration.Singleton.Cookie.CookiePath) == false)
            {
                newCookie.Path = WebApiGlobalConfiguration.Singleton.Cookie.CookiePath;
            }

            newCookie.HttpOnly = httpOnly;
            newCookie.Secure = true;    //https only.
            return newCookie;
        }

        /// <summary>
        /// Returns true, meaning skip, only when setup is not forced and the request did not ask
        /// for a session cookie.
        /// </summary>
        private bool SkipSettingNewSecureCookie(bool forceSetup)
        {
            //No session cookie, no force to getting cookie, let's not set this new secure cookie for this warm connection.
            return (forceSetup == false && IsSessionCookieEnabled() == false);
        }
    }
}
