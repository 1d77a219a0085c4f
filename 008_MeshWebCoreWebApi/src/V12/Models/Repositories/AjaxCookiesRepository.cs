/*
 * Generates an ajax cookie through MeshDatabase and returns its value with the expiry it reports.
 * The lifetime passed is AccessTokenTimeToLive divided by 60 with integer division, e.g. 3600
 * gives 60 and 59 gives 0.
 */
using MeshInterface;
using MeshServersCommon.code.DB.Repositories;
using System;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class AjaxCookiesRepository : IAjaxCookiesRepository
    {
        public AjaxCookie GetAjaxCookie(Guid userId)
        {
            string cookie = null;
            AjaxCookie ajaxCookie = new AjaxCookie();
            int cookieDurationToLive = WebApiGlobalConfiguration.Singleton.AccessTokenTimeToLive / 60;
            DateTime cookieExpire;
            cookie = MeshServersCommon.MeshDatabase.GenerateAjaxCookie(userId, cookieDurationToLive, out cookieExpire);
            ajaxCookie.cookie = cookie;
            ajaxCookie.expireTime = cookieExpire;

            return ajaxCookie;
        }
    }
}
