/*
 * Copies the name and authentication type of the current HTTP request's user into a new
 * CurrentIdentityInfo.
 */
using System.Web;

namespace MeshWebCore.WebApi.V12
{
  public class CurrentIdentityInfo : ICurrentIdentityHelper
  {
    public string authMode = null;
    public string name = null;

    public CurrentIdentityInfo GetCurrentIdentityInfo()
    {
      // Builds a fresh instance; the fields of the instance this is called on are neither read nor
      // changed.
      return new CurrentIdentityInfo
      {
        name = HttpContext.Current.User.Identity.Name,
        authMode = HttpContext.Current.User.Identity.AuthenticationType
      };
    }
  }
}
