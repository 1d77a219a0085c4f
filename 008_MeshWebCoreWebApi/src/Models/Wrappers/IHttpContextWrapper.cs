namespace MeshWebCore.WebApi.Models.Wrappers
{
    /// <summary>
    /// Helper enabling to wrap HttpContextWrapper for Unit Testing.
    /// </summary>
    public interface IHttpContextWrapper
    {
        /// <summary>
        /// Maps a virtual path onto the server's physical file path.
        /// </summary>
        string GetServerMapPath(string path);
    }
}
