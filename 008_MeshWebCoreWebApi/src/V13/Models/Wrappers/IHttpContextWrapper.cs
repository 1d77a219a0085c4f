/*
 * Declares mapping a path to a server path through the HTTP context.
 */
namespace MeshWebCore.WebApi.V13.Models.Wrappers
{
    public interface IHttpContextWrapper
    {
        string GetServerMapPath(string path);
    }
}
