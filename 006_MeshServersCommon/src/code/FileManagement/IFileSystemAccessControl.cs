/*
 * Declares applying an access control list to a file or directory path and checking whether a
 * directory's list matches.
 */
namespace MeshServersCommon.code.FileManagement
{
    public interface IFileSystemAccessControl
    {
        void SetFileAcl(string path);
        void SetDirectoryAcl(string path);
        bool DoesDirectoryAclMatch(string path);
    }
}
