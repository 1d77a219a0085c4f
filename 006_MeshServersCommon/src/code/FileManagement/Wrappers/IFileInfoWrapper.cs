/*
 * Wraps a FileInfo behind an interface: Name and FullName are get-only here, while the FileInfo
 * itself can also be set.
 */
using System;
using System.IO;

namespace MeshServersCommon.code.FileManagement.Wrappers
{
    public interface IFileInfoWrapper
    {
        String Name { get; }
        String FullName { get; }
        FileInfo FileInfo { get; set; }
    }
}
