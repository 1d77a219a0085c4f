/*
 * Declares a wrapper that maps a path through the server context and returns the mapped string.
 */
using System.Web;

namespace MeshWebCore.WebApi.V12.Models.Wrappers
{
    public interface IHttpContextWrapper
    {
        string GetServerMapPath(string path);
    }
}
