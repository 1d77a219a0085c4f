namespace MeshWebCore.WebApi.V13.Models.Wrappers
{
    /// <summary>
    /// The V13 API's server path mapping, done by the current API's wrapper.
    /// </summary>
    public class HttpContextWrapper : MeshWebCore.WebApi.Models.Wrappers.HttpContextWrapper, IHttpContextWrapper
    {
    }
}
