/*
 * Maps a virtual path to a physical one through the HttpContext of the current request.
 */
using System.Web;

namespace MeshWebCore.WebApi.Models.Wrappers
{
    public class HttpContextWrapper : IHttpContextWrapper
    {
        public string GetServerMapPath(string path)
        {
            return HttpContext.Current.Server.MapPath(path);
        }
    }
}
