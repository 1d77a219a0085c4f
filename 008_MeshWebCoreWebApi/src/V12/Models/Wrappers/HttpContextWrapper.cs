/*
 * Maps a virtual path to a physical one through the current request's Server.MapPath, behind an
 * interface callers can replace.
 */
using System.Web;

namespace MeshWebCore.WebApi.V12.Models.Wrappers
{
    public class HttpContextWrapper : IHttpContextWrapper
    {
        public string GetServerMapPath(string path)
        {
            return HttpContext.Current.Server.MapPath(path);
        }
    }
}
