/*
 * Asks the database to generate an ajax cookie for a user, with a lifetime derived from the
 * configured access token time to live, and returns the cookie together with its expiry.
 */
using System;
using MeshServersCommon;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code;
using System.Web.Http;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class AjaxCookiesRepository : IAjaxCookiesRepository
    {
        /// <summary>
        /// Request an ajax cookie from server
        /// </summary>
        /// <returns>ajax cookie</returns>
        public AjaxCookie GetAjaxCookie(Guid userId)
        {
            string cookie = null;
            var ajaxCookie = new AjaxCookie();

            // Integer division by 60 drops any remainder, so 3600 becomes 60 and 90 becomes 1.
            int accessTokenTimeToLive = WebApiGlobalConfiguration.Singleton.AccessTokenTimeToLive / 60;
            DateTime expireTime;
            // The expiry time is produced by the database call rather than computed here.
            cookie = MeshDatabase.GenerateAjaxCookie(userId, accessTokenTimeToLive, out expireTime);

            ajaxCookie.cookie = cookie;
            ajaxCookie.expireTime = expireTime;
            return ajaxCookie;
        }
    }
}
