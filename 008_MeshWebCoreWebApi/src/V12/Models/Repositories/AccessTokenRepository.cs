/*
 * Issues, stores, looks up and revokes OAuth bearer tokens, and keeps the access cookie and CSRF
 * cookies in step with them. Lookups by raw token store and query only its SHA-384 hex hash, never
 * the token itself. A token is taken from the Authorization header first and from the access
 * cookie second. Every lookup passes its record through CheckValidUserToken before returning it. A
 * refresh carries the old record's maximum expiry onto the new one and deletes the old record.
 * Cookie writes depend on per-request state in HttpContext.Current.Items and on request headers.
 */
using MeshInterface;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.Identity;
using MeshWebCore.WebApi.Loggers;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Web;
using System.Web.Helpers;
using System.Web.UI;
using DbAccessTokenRepository = MeshServersCommon.code.DB.Repositories.AccessTokenRepository;
using EMANet = MeshWebCore.WebApi.V12.Models.EntityData;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class AccessTokenRepository : IAccessTokenRepository
    {
        /// <summary>
        /// Supplies StrToHexSHA384, whose output is the database key for every token saved, found
        /// or deleted by value.
        /// </summary>
        private IEmaUtils emaUtils = new EmaUtils();

        #region IAccessTokenRepository Methods
        // This method can be used to create new access token or update (refresh) the access token
        public AccessToken GetUsingExistingToken(ClaimsIdentity oAuthIdentity, System.Web.HttpContext context, bool forceSecureCookie = false)
        {
            // One instant is captured so IssuedUtc, ExpiresUtc and expires_in all agree.
            DateTimeOffset currentUtc = DateTime.UtcNow;

            // With no context passed, oldToken stays empty, and both SaveUserToken and
            // SetSecureCookie then follow their first-login path.
            string oldToken = string.Empty;
            if (context != null)
            {
                // A context without a request or headers ends the call before any ticket is built.
                if (context.Request == null || context.Request.Headers == null)
                {
                    return null;
                }
                // Passing null for the typed headers makes the lookup use the raw Authorization
                // header, then the access cookie.
                oldToken = GetTokenFromHeaderOrCookie(null, context.Request.Headers);
            }

            if (oAuthIdentity == null)
            {
                return null;
            }

            // The same mfaRequired value, None, is reported in the returned AccessToken.
            AuthenticationProperties properties = new AuthenticationProperties(
                new Dictionary<string, string>
                {
                    {
                        "userName", oAuthIdentity.Name
                    },
                    {
                        "mfaRequired", MfaMethod.None.ToString()
                    }
                });
            AuthenticationTicket ticket = new AuthenticationTicket(oAuthIdentity, properties);
            try
            {
                // Example: with a 20 minute span and currentUtc at 10:00:00, ExpiresUtc is
                // 10:20:00 and expires_in is 1200.
                TimeSpan expiresSpan = Startup.OAuthOptions.AccessTokenExpireTimeSpan;
                ticket.Properties.IssuedUtc = currentUtc;
                ticket.Properties.ExpiresUtc = currentUtc.Add(expiresSpan);
                //from GenerateAccessTokenResponse
                DateTimeOffset issued = ticket.Properties.IssuedUtc.Value;
                DateTimeOffset expires = (DateTimeOffset)ticket.Properties.ExpiresUtc;
                long expires_in = (long)(expires - currentUtc).TotalSeconds;

                // The protected ticket is the bearer string given to the client; only its hash
                // reaches the database.
                string accessToken = Startup.OAuthOptions.AccessTokenFormat.Protect(ticket);

                // SaveUserToken returns false for an unknown or locked-out user or a failed save,
                // so no cookie is written and no token is returned in those cases.
                bool saved = SaveUserToken(ticket, accessToken, oldToken);
                if (saved) // only if the token was successfully saved, return it
                {
                    bool isNewToken = string.IsNullOrEmpty(oldToken);
                    // A refresh goes down the cookie-update path; forceSecureCookie only affects
                    // the first-login path.
                    SetSecureCookie(!isNewToken, accessToken, forceSecureCookie);

                    return new AccessToken()
                    {
                        access_token = accessToken,
                        token_type = ticket.Identity.AuthenticationType,
                        userName = ticket.Identity.Name,
                        MfaRequired = MfaMethod.None.ToString(),
                        expires_in = expires_in,
                        issued = issued.ToString("R"),
                        expires = expires.ToString("R") // R is standardized format (RFC1123) used in GenerateAccessTokenResponse
                    };
                }

                return null;

            } catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// A record that exists but fails CheckValidUserToken is reported as null, the same as a
        /// missing one.
        /// </summary>
        public JWToken GetUserTokenByToken(string accessToken)
        {
            JWToken JWToken = DbAccessTokenRepository.GetUserTokenByHash(emaUtils.StrToHexSHA384(accessToken));

            if (JWToken != null && CheckValidUserToken(JWToken))
            {
                return JWToken;
            }
            return null;
        }

        /// <summary>
        /// Extracts the token from the Authorization header or access cookie first. A missing
        /// context, headers or token returns null without a database call.
        /// </summary>
        public JWToken GetUserTokenByContext(HttpContext httpContext)
        {
            if (httpContext == null || httpContext.Request == null || httpContext.Request.Headers == null)
            {
                return null;
            }
            string accessToken = GetTokenFromHeaderOrCookie(null, httpContext.Request.Headers);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return null;
            }

            JWToken JWToken = DbAccessTokenRepository.GetUserTokenByHash(emaUtils.StrToHexSHA384(accessToken));

            if (JWToken != null && CheckValidUserToken(JWToken))
            {
                return JWToken;
            }
            return null;
        }

        /// <summary>
        /// Looks the record up by its numeric key instead of a hash, with the same validity filter.
        /// </summary>
        public JWToken GetUserTokenByKey(int jwtKey)
        {
            try
            {
                JWToken JWToken = DbAccessTokenRepository.GetUserTokenByKey(jwtKey);

                if (JWToken != null && CheckValidUserToken(JWToken))
                {
                    return JWToken;
                }
                return null;
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// The ajax cookie value is passed to the database repository as is, without hashing, then
        /// filtered by CheckValidUserToken.
        /// </summary>
        public JWToken GetUserTokenByAjaxCookie(string ajaxCookie)
        {
            JWToken JWToken = DbAccessTokenRepository.GetUserTokenByAjaxCookie(ajaxCookie);

            if (JWToken != null && CheckValidUserToken(JWToken))
            {
                return JWToken;
            }
            return null;
        }

        /// <summary>
        /// Users who are unknown, or whose LockoutEndDateUtc is now or later, are refused. A
        /// missing IssuedUtc or ExpiresUtc falls back to now, and a record saved with expiry now
        /// already fails CheckValidUserToken. The ceiling is issue time plus the TTL hours, e.g.
        /// issued 08:00 with MaxAccesstokenTTL 12 gives 20:00.
        /// </summary>
        public bool SaveUserToken(OAuthTokenEndpointResponseContext context)
        {
            try
            {
                MeshDatabase.UserAspAndInternalInfo userInfo = MeshDatabase.GetUserAspAndInternalInfo(context.Identity.Name);
                if (userInfo == null || userInfo.LockoutEndDateUtc >= DateTime.UtcNow)
                {
                    return false;
                }

                DateTime createDate = context.Properties.IssuedUtc.HasValue ? context.Properties.IssuedUtc.Value.UtcDateTime : DateTime.UtcNow;
                DateTime expireDate = context.Properties.ExpiresUtc.HasValue ? context.Properties.ExpiresUtc.Value.UtcDateTime : DateTime.UtcNow;

                if (string.IsNullOrWhiteSpace(context.AccessToken))
                {
                    return false;
                }

                string hashingAccessToken = emaUtils.StrToHexSHA384(context.AccessToken);
                int maxAccessTokenTTL = getMaxAccessTokenTTL();

                return DbAccessTokenRepository.SaveUserToken(new JWToken { accessTokenHash = hashingAccessToken, expirationDate = expireDate, originalIssuedDate = createDate, maxExpirationDate = createDate.AddHours(maxAccessTokenTTL), userId = userInfo.UserID, ASPNetUser = userInfo, cookie = null });
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Saves the record for a token built by GetUsingExistingToken. For a refresh it also
        /// replaces the record of the token being refreshed.
        /// </summary>
        public bool SaveUserToken(AuthenticationTicket ticket, string accessToken, string oldAccessToken)
        {
            try
            {
                JWToken oldToken = null;
                MeshDatabase.UserAspAndInternalInfo userInfo = MeshDatabase.GetUserAspAndInternalInfo(ticket.Identity.Name);
                if (userInfo == null || userInfo.LockoutEndDateUtc >= DateTime.UtcNow)
                {
                    return false;
                }

                DateTime createDate = ticket.Properties.IssuedUtc.HasValue ? ticket.Properties.IssuedUtc.Value.UtcDateTime : DateTime.UtcNow;
                DateTime expireDate = ticket.Properties.ExpiresUtc.HasValue ? ticket.Properties.ExpiresUtc.Value.UtcDateTime : DateTime.UtcNow;
                // The ceiling defaults to the token's own expiry. It stays that way on a refresh
                // whose old token no longer validates.
                DateTime maxExpireDate = expireDate;

                // At login the ceiling is issue time plus the TTL hours from server settings.
                if (string.IsNullOrEmpty(oldAccessToken)) // if we are logging in, get the max expire date
                {
                    maxExpireDate = createDate.AddHours(getMaxAccessTokenTTL());
                }
                else // if we are generating a new token, use the maxExpiredDate from the old token to keep the old token expiration time
                {
                    // GetUserTokenByToken returns only a still-valid record, so its ceiling is
                    // carried forward. Example: login at 08:00 with a TTL of 12 sets 20:00. A
                    // refresh at 19:50 keeps 20:00, and CheckValidUserToken rejects the new token
                    // from then on.
                    oldToken = GetUserTokenByToken(oldAccessToken);
                    if (oldToken != null)
                        maxExpireDate = oldToken.maxExpirationDate;
                }

                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    return false;
                }

                string hashingAccessToken = emaUtils.StrToHexSHA384(accessToken);
                JWToken JWToken = new JWToken();
                JWToken.accessTokenHash = hashingAccessToken;
                JWToken.expirationDate = expireDate;
                JWToken.originalIssuedDate = createDate;
                JWToken.maxExpirationDate = maxExpireDate;
                JWToken.userId = userInfo.UserID;
                JWToken.ASPNetUser = userInfo;

                // Removing the old hash before saving means the replaced token stops resolving
                // once refreshed.
                DbAccessTokenRepository.DeleteUserTokenByHash(emaUtils.StrToHexSHA384(oldAccessToken));

                return DbAccessTokenRepository.SaveUserToken(JWToken);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public bool SaveUserToken(JWToken token)
        {
            return DbAccessTokenRepository.SaveUserToken(token);
        }

        /// <summary>
        /// Logout: hashes the caller's token, abandons the session when the access cookie is
        /// present, then deletes the record. It returns false when no token can be found.
        /// </summary>
        public bool DeleteUserTokenByContext(HttpContext httpContext)
        {
            if (httpContext == null || httpContext.Request == null || httpContext.Request.Headers == null)
            {
                return false;
            }

            string accessToken = GetTokenFromHeaderOrCookie(null, httpContext.Request.Headers);

            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return false;
            }

            string hashingAccessToken = emaUtils.StrToHexSHA384(accessToken);
            AbandonSession();

            return DbAccessTokenRepository.DeleteUserTokenByHash(hashingAccessToken);
        }

        /// <summary>
        /// The caller's current token is hashed when a context carrying one is available, and
        /// passed with the user ID to the database repository.
        /// </summary>
        public bool DeleteUserTokenByUserId(Guid userId, HttpContext httpContext = null)
        {
            string curToken = string.Empty;
            if (httpContext != null && httpContext.Request != null && httpContext.Request.Headers != null)
            {
                string accessToken = GetTokenFromHeaderOrCookie(null, httpContext.Request.Headers);

                if (!string.IsNullOrWhiteSpace(accessToken))
                    curToken = emaUtils.StrToHexSHA384(accessToken);
            }

            return DbAccessTokenRepository.DeleteUserTokenByUserId(userId, curToken);
        }

        /// <summary>
        /// Needs an existing access cookie holding an API token. It reissues that cookie with the
        /// token plus a new antiforgery cookie token, and adds a separate CSRF cookie holding the
        /// matching form token. IsValidCSRFToken later checks the two against each other.
        /// </summary>
        public bool CreateCSRFTokenByContext(HttpContext httpContext)
        {
            if (httpContext == null || httpContext.Request == null || httpContext.Request.Headers == null)
            {
                return false;
            }
            HttpCookie emaAccessCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            if (emaAccessCookie == null)
            {
                return false;
            }
            string tokenFromCookie = emaAccessCookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName];
            if (string.IsNullOrEmpty(tokenFromCookie))
            {
                return false;
            }

            string cookieTokenForForm;
            string formTokenForHeader;
            // Produces the cookie-token and form-token pair that AntiForgery.Validate expects
            // together.
            AntiForgery.GetTokens("", out cookieTokenForForm, out formTokenForHeader);

            if (string.IsNullOrEmpty(cookieTokenForForm))
            {
                return false;
            }
            if (string.IsNullOrEmpty(formTokenForHeader))
            {
                return false;
            }
            HttpCookie emaNewCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, true);
            emaNewCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, tokenFromCookie);
            emaNewCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName, cookieTokenForForm);
            // Not HttpOnly, so client script can read the form token and send it back in the
            // header that IsValidCSRFToken reads.
            HttpCookie csrfCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName, false);
            csrfCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName, formTokenForHeader);

            HttpContext.Current.Response.Cookies.Add(emaNewCookie);
            HttpContext.Current.Response.Cookies.Add(csrfCookie);
            return true;
        }
        #endregion

        /// <summary>
        /// Rejects an invalid user, a passed expiry or a passed ceiling. Both dates use &lt;=, so a
        /// token expiring exactly now is already invalid.
        /// </summary>
        public bool CheckValidUserToken(JWToken JWToken)
        {
            // check for valid user
            if (!(JWToken.User.Valid))
            {
                return false;
            }
            // check if past access token's expiration date
            if (JWToken.expirationDate <= DateTime.UtcNow)
            {
                return false;
            }

            // check if we are past the max access token expiration date
            if (JWToken.maxExpirationDate <= DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the MaxAccesstokenTTL value, used by callers as hours, from the secure WebServer
        /// setting. If the setting is unavailable it returns 0, which makes the ceiling equal the
        /// issue time, so such tokens fail validation immediately. A value int.Parse cannot read
        /// throws.
        /// </summary>
        public int getMaxAccessTokenTTL()
        {
            int maxAccessTokenTTL = 0;
            // get serversettings
            string JSONSettings;
            int nSettingsEntries;
            if (ServerSettings.GetSecureSetting("WebServer", 1, out JSONSettings, out nSettingsEntries) && (JSONSettings != null))
            {
                string accessTokenTTL = ServerSettings.GetSettingKeyValue(JSONSettings, "MaxAccesstokenTTL");
                maxAccessTokenTTL = int.Parse(accessTokenTTL);
            }

            return maxAccessTokenTTL;
        }

        /// <summary>
        /// Checks in order: the typed Authorization parameter, the second space-separated part of
        /// the raw Authorization header, then the API token inside the access cookie of
        /// HttpContext.Current. It returns an empty string rather than null.
        /// </summary>
        public string GetTokenFromHeaderOrCookie(HttpRequestHeaders headers1, NameValueCollection headers2)
        {
            string token = headers1 != null && headers1.Authorization != null ? headers1.Authorization.Parameter : null;
            if (!string.IsNullOrEmpty(token))
            {
                return token;
            }
            else
            {
                // Right now we are checking the bearer token for EMA's APIs only 
                if (headers2 != null)
                {
                    // Example: "Bearer abc" yields "abc". "Bearer" alone has one part and falls
                    // through to the cookie. The scheme word itself is not checked.
                    string[] vals = headers2["Authorization"]?.Split(' ');
                    if (vals != null && vals.Length > 1)
                    {
                        token = vals[1];
                    }
                    if (!string.IsNullOrEmpty(token))
                    {
                        return token;
                    }
                }

                HttpCookie emaAccessCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
                if (emaAccessCookie != null)
                {
                    token = emaAccessCookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName];
                }
            }
            return token ?? string.Empty;
        }

        /// <summary>
        /// When updating, the access cookie is rewritten with the new token and the existing CSRF
        /// pair. When the token is new, a cookie is written only when forced or requested by
        /// header.
        /// </summary>
        public void SetSecureCookie(bool bUpdate, string token, bool forceSetup = false)
        {
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            if (bUpdate) //cookie has been set and the access token has been refreshed
            {
                // Only requests flagged by RecordUsingCookieToGetTokenPerRequest have their cookie
                // rewritten. Header-authenticated clients keep theirs.
                if (!IsUsingCookieToGetToken())
                {
                    return; // skip the update cookie process due to the token is from the header
                }

                HttpCookie emaAccessCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
                if (emaAccessCookie == null)
                {
                    return;
                }

                HttpCookie csrfCookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName];
                if (csrfCookie == null)
                {
                    return;
                }
                string cookieTokenForForm = emaAccessCookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName];
                string formTokenForHeader = csrfCookie[WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName];
                // The stored cookie token must exist, and the form token too when validation is
                // on. Otherwise the cookie is left unchanged rather than losing the pair.
                if (string.IsNullOrEmpty(cookieTokenForForm))
                {
                    return;
                }

                if (WebApiGlobalConfiguration.Singleton.Cookie.EnableCSRFTokenValidation && string.IsNullOrEmpty(formTokenForHeader))
                {
                    return;
                }

                HttpCookie emaNewCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, true);
                emaNewCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, token);
                emaNewCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName, cookieTokenForForm);

                HttpCookie emaCSRFCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CSRFCookieName, false);
                emaCSRFCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName, formTokenForHeader);
                HttpContext.Current.Response.Cookies.Add(emaNewCookie);
                HttpContext.Current.Response.Cookies.Add(emaCSRFCookie);
                return;
            }
            else //cookie is not set and the access token is generated firstly
            {
                // The first cookie holds only the API token. The CSRF values are added by
                // CreateCSRFTokenByContext.
                if (SkipSettingNewSecureCookie(forceSetup))
                {
                    return;
                }
            }

            HttpCookie newCookie = GetNewCookie(WebApiGlobalConfiguration.Singleton.Cookie.CookieName, true);
            newCookie.Values.Add(WebApiGlobalConfiguration.Singleton.Cookie.CookieAPITokenName, token);
            HttpContext.Current.Response.Cookies.Add(newCookie);
        }

        /// <summary>
        /// Passes when validation is off or no access cookie exists (header-token requests). It
        /// fails when the cookie lacks its CSRF token or the request lacks the header. Any
        /// exception from AntiForgery.Validate counts as a mismatch.
        /// </summary>
        public bool IsValidCSRFToken()
        {
            if (!WebApiGlobalConfiguration.Singleton.Cookie.EnableCSRFTokenValidation)
            {
                return true;
            }

            HttpCookie cookie = HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName];
            if (cookie == null)
            {
                return true;
            }
            string cookieTokenForForm = cookie[WebApiGlobalConfiguration.Singleton.Cookie.CookieCSRFCookieTokenName];
            if (cookieTokenForForm == null)
            {
                return false;
            }
            string formTokenForHeader = HttpContext.Current.Request.Headers[WebApiGlobalConfiguration.Singleton.Cookie.HeaderCSRFFormTokenName];
            if (formTokenForHeader == null)
            {
                return false;
            }

            try
            {
                AntiForgery.Validate(cookieTokenForForm, formTokenForHeader);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The flag lives in HttpContext.Items, so it lasts only for the current request and is set
        /// once.
        /// </summary>
        public void RecordUsingCookieToGetTokenPerRequest()
        {
            if (HttpContext.Current.Items["EMAUseCookieToGetToken"] == null)
            {
                HttpContext.Current.Items["EMAUseCookieToGetToken"] = true;
            }
        }

        /// <summary>
        /// Anything stored under the key other than boolean true reads as false.
        /// </summary>
        public bool IsUsingCookieToGetToken()
        {
            if (HttpContext.Current.Items["EMAUseCookieToGetToken"] == null)
            {
                return false;
            }
            bool? usingCookie = HttpContext.Current.Items["EMAUseCookieToGetToken"] as bool?;
            if (usingCookie.HasValue && usingCookie == true)
            {
                return true;
            }

            return false;
        }

        #region privte functions
        /// <summary>
        /// Abandons the session only for cookie-based callers; a null Session is skipped.
        /// </summary>
        private void AbandonSession()
        {
            // this code will abandon the session if cookie is used
            if (HttpContext.Current.Request.Cookies[WebApiGlobalConfiguration.Singleton.Cookie.CookieName] == null)
            {
                return;
            }
            HttpContext.Current.Session?.Abandon();
        }

        /// <summary>
        /// Only the value "true", in any letter case, enables it; absence or any other value does
        /// not.
        /// </summary>
        private bool IsSessionCookieEnabled()
        {
            // Header MeshSetSessionCookie = true will let the AddSecureCookie() to setup new cookie
            // Since only the Report Server needs to create and send back the emaAccess cookie
            // Other clients will use cookie to get the emaAccess token and update the emaAccess cookie in the above code.
            string headerMeshSetSessionCookie = HttpContext.Current.Request.Headers[WebApiGlobalConfiguration.Singleton.Cookie.HeaderSetSessionCookie];
            if (string.IsNullOrEmpty(headerMeshSetSessionCookie))
            {
                return false;
            }
            if (headerMeshSetSessionCookie.Equals("true", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cookies are always Secure, so they travel only over HTTPS. Domain and path are set only
        /// when configured. No Expires is set, so these are browser-session cookies.
        /// </summary>
        private HttpCookie GetNewCookie(string cookieName, bool httpOnly)
        {
            HttpCookie newCookie = new HttpCookie(cookieName);
            if (!string.IsNullOrEmpty(WebApiGlobalConfiguration.Singleton.Cookie.CookieDomain))
            {
                newCookie.Domain = WebApiGlobalConfiguration.Singleton.Cookie.CookieDomain;
            }
            if (!string.IsNullOrEmpty(WebApiGlobalConfiguration.Singleton.Cookie.CookiePath))
            {
                newCookie.Path = WebApiGlobalConfiguration.Singleton.Cookie.CookiePath;
            }
            newCookie.HttpOnly = httpOnly;
            newCookie.Secure = true;
            return newCookie;
        }

        /// <summary>
        /// A new cookie is written only if forceSetup is true or the session-cookie header is
        /// "true".
        /// </summary>
        private bool SkipSettingNewSecureCookie(bool forceSetup)
        {
            return !forceSetup && !IsSessionCookieEnabled();
        }
        #endregion
    }
}
