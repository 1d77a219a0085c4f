using System.Web;
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.V13.Models.Repositories {
    public class AjaxCookiesRepository : IAjaxCookiesRepository {
        public AjaxCookie GetAjaxCookie(System.Guid userId) {

            string cookie = null;
            var response = new AjaxCookie();
            //Access token time to live is in seconds, so switch to minutes as ajaxcookie time to live
            var ajaxCookieTimeToLiveMin = WebApiGlobalConfiguration.Singleton.AccessTokenTimeToLive / 60;

            // The division above is integer division: 3600 s gives 60 minutes, 90 s gives 1
            // minute, and anything under 60 s gives 0.
            cookie = MeshServersCommon.MeshDatabase.GenerateAjaxCookie(userId, ajaxCookieTimeToLiveMin, out System.DateTime expireTime);
            response.cookie = cookie;
            response.expireTime = expireTime;

            return response;
        }
    }
}
