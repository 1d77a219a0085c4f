/*
 * Declares a file system facade over string paths. It covers existence checks, create, move, copy,
 * delete, listing, reading, writing, hashing, size, times and version info, so callers can go
 * through an interface instead of calling System.IO directly. AppendFile and
 * WriteStringArrayToFile are the only members that return a Task.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MeshServersCommon.code.FileManagement.Wrappers;

namespace MeshServersCommon.code.FileManagement
{
    public interface IFileSystemUtils
    {
        bool DirectoryExists(string directoryPath);
        void CreateDirectory(string directoryPath);
        bool FileExists(string filePath);
        void MoveFile(string sourceFilePath, string destinationFilePath);
        void CopyFile(string sourceFilePath, string destinationFilePath);
        void SetPermissionsToInherit(string destinationFilePath);
        byte[] ComputeFileHash(string filePath);
        long GetFileSize(string filePath);
        Task AppendFile(string sourceFilePath, string destinationFilePath);
        bool IsFileNameValid(string fileName);
        void DeleteFile(string filePath);
        /// <summary>
        /// recursive defaults to true, so pass false explicitly when only that setting is wanted.
        /// </summary>
        void DeleteDirectory(string directoryPath, bool recursive = true);
        /// <summary>
        /// Returns a bool where DeleteFile returns nothing, so callers can branch on the outcome.
        /// </summary>
        bool TryDeleteFile(string filePath);
        string[] GetFiles(string directoryPath);
        /// <summary>
        /// This GetFiles overload adds a search pattern to the directory path.
        /// </summary>
        string[] GetFiles(string directoryPath, string searchPattern);
        DateTime GetFileCreationUtcTime(string filePath);
        string[] GetDirectories(string directoryPath);
        string ReadAllTextFromFile(string filePath);
        void WriteAllText(string path, string contents);
        /// <summary>
        /// The returned FileStream is IDisposable, so the caller has to dispose it.
        /// </summary>
        FileStream FileOpenRead(string filePath);
        string[] ReadAllLines(string filePath);
        Task WriteStringArrayToFile(string targetFilePath, string[] arrayToWrite);
        string GetFileExtension(string filePath);
        IFileInfoWrapper GetFileInfo(string filePath);
        /// <summary>
        /// Returns a System.Version object rather than a version string.
        /// </summary>
        Version GetFileVersionInfo(string filePath);
        byte[] ReadAllBytes(string fullName);
    }
}
