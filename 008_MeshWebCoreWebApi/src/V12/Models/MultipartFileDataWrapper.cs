using MeshWebCore.WebApi.V12.Models.Repositories;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// An immutable pair of the client-supplied file name and the path the upload was stored at.
    /// </summary>
    public class MultipartFileDataWrapper : IMultipartFileDataWrapper
    {
        private readonly string fileName;
        private readonly string localFileName;

        public MultipartFileDataWrapper(string fileName, string localFileName)
        {
            this.fileName = fileName;
            this.localFileName = localFileName;
        }

        public string FileName { get { return fileName; } }

        public string LocalFileName { get { return localFileName; } }
    }
}
