using MeshWebCore.WebApi.V13.Models.Repositories;

namespace MeshWebCore.WebApi.V13.Models
{
    /// <summary>
    /// The client's name of an uploaded file and the path where it was stored.
    /// </summary>
    public class MultipartFileDataWrapper : IMultipartFileDataWrapper
    {
        public MultipartFileDataWrapper(string fileName, string localFileName)
        {
            FileName = fileName;
            LocalFileName = localFileName;
        }

        public string FileName { get; }

        public string LocalFileName { get; }
    }
}
