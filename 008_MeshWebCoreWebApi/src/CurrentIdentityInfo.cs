/*
 * Reads the name and authentication type of the current request's user from HttpContext.Current
 * into a new instance, so it only works while a request is running.
 */
using System.Web;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi
{
    public class CurrentIdentityInfo : ICurrentIdentityHelper
    {
        public string authMode;
        public string name;

        public CurrentIdentityInfo GetCurrentIdentityInfo()
        {
            return new CurrentIdentityInfo
            {
                name = HttpContext.Current.User.Identity.Name,
                authMode = HttpContext.Current.User.Identity.AuthenticationType
            };
        }
    }
}
