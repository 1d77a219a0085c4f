/*
 * Exposes a FileInfo's name and full path through IFileInfoWrapper, giving empty strings while
 * FileInfo is unset.
 */
using System.IO;

namespace MeshServersCommon.code.FileManagement.Wrappers
{
    public class FileInfoWrapper : IFileInfoWrapper
    {
        public FileInfo FileInfo { get; set; }
        public string Name => FileInfo == null ? string.Empty : FileInfo.Name;
        public string FullName => FileInfo == null ? string.Empty : FileInfo.FullName;
    }
}
