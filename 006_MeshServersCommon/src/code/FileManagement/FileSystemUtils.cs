/*
 * Puts System.IO file and directory calls behind the IFileSystemUtils interface, with most methods
 * forwarding straight to File, Directory or FileInfo. A few add behavior of their own. MoveFile
 * creates a missing target folder and overwrites an existing target. The listing methods return
 * empty arrays for a missing directory instead of throwing, and the delete methods skip missing
 * paths. WriteStringArrayToFile checks its argument before starting the asynchronous write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MeshServersCommon.code.FileManagement.Wrappers;
using static MeshServersCommon.SoftwareManager;

namespace MeshServersCommon.code.FileManagement
{
    public class FileSystemUtils : IFileSystemUtils
    {
        public bool DirectoryExists(string directoryPath)
        {
            return Directory.Exists(directoryPath);
        }

        public void CreateDirectory(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);
        }
        public bool FileExists(string filePath)
        {
            return File.Exists(filePath);
        }

        public void MoveFile(string sourceFilePath, string destinationFilePath)
        {
            
            // For C:\data\out\a.bin this gives C:\data\out; when that folder is absent it is
            // created and set to inherit its parent's permissions before the move.
            var destinationFolder = Path.GetDirectoryName(destinationFilePath);
            if (!Directory.Exists(destinationFolder))
            {
                CreateDirectory(destinationFolder);
                SetPermissionsToInherit(destinationFolder);
            }

            // File.Delete does nothing for a missing file, so deleting first turns File.Move,
            // which refuses an existing target, into an overwrite.
            File.Delete(destinationFilePath);
            File.Move(sourceFilePath, destinationFilePath);
        }

        public void CopyFile(string sourceFilePath, string destinationFilePath)
        {
            // Copy without the overwrite flag throws when the destination already exists.
            File.Copy(sourceFilePath, destinationFilePath);
        }

        public void SetPermissionsToInherit(string destinationFilePath)
        {
            // Access rules of their own are kept on files and folders on Windows only; elsewhere
            // (Mono) a new one has none to drop.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }
            var accessControl = File.GetAccessControl(destinationFilePath);
            // Turning protection off makes the path take inherited rules from its parent again;
            // the second argument only matters when protection is on.
            accessControl.SetAccessRuleProtection(false, false);
            File.SetAccessControl(destinationFilePath, accessControl);
        }

        public byte[] ComputeFileHash(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                // SHA-256 over the whole stream gives a 32-byte digest whatever the file size; the
                // stream and the algorithm are both disposed as the bytes are returned.
                using (HashAlgorithm hashAlgorithm = new SHA256CryptoServiceProvider())
                {
                    return hashAlgorithm.ComputeHash(stream);
                }
            }
        }

        public long GetFileSize(string filePath)
        {
            return new FileInfo(filePath).Length;
        }

        public string GetFileExtension(string filePath)
        {
            return new FileInfo(filePath).Extension;
        }

        public IFileInfoWrapper GetFileInfo(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            var fileInfoWrapper = new FileInfoWrapper
            {
                FileInfo = fileInfo
            };

            return fileInfoWrapper;
        }

        public async Task AppendFile(string sourceFilePath, string destinationFilePath)
        {
            using (var sourceStream = File.OpenRead(sourceFilePath))
            {
                // FileMode.Append creates the destination when it is missing and writes at its
                // end, so the source bytes follow any existing content.
                using (var destinationStream = File.Open(destinationFilePath, FileMode.Append))
                {
                    await sourceStream.CopyToAsync(destinationStream);
                }
            }
        }

        public Task WriteStringArrayToFile(string targetFilePath, string[] arrayToWrite)
        {
            // The null check sits outside the async method, so the exception reaches the caller
            // directly instead of being stored in the returned task.
            if (arrayToWrite == null)
                throw new ArgumentNullException(@"arrayToWrite");

            return InternalWriteStringArrayToFile(targetFilePath, arrayToWrite);
        }

        public bool IsFileNameValid(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            // The invalid characters are escaped into one regex character class, so any one of
            // them anywhere in the name fails the check; on Windows, a/b.txt is rejected for the
            // slash.
            var invalidCharacters = new string(Path.GetInvalidFileNameChars());
            var regex = new System.Text.RegularExpressions.Regex($@"[{System.Text.RegularExpressions.Regex.Escape(invalidCharacters)}]");

            return !regex.IsMatch(fileName);
        }

        public void DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        public void DeleteDirectory(string directoryPath, bool recursive = true)
        {
            if (Directory.Exists(directoryPath))
            {
                Directory.Delete(directoryPath, recursive);
            }
        }

        /// <summary>
        /// A missing file counts as success, so true means the file is gone afterwards; any
        /// exception from the delete is swallowed and reported as false.
        /// </summary>
        public bool TryDeleteFile(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return true;
            }

            try
            {
                File.Delete(filePath);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing directory yields an empty array rather than an exception; only top-level files
        /// are listed.
        /// </summary>
        public string[] GetFiles(string directoryPath)
        {
            if (!DirectoryExists(directoryPath))
            {
                return new string[0];
            }

            return Directory.GetFiles(directoryPath);
        }

        public string[] GetFiles(string directoryPath, string searchPattern)
        {
            if (!DirectoryExists(directoryPath))
            {
                return new string[0];
            }

            return Directory.GetFiles(directoryPath, searchPattern);
        }

        public DateTime GetFileCreationUtcTime(string filePath)
        {
            return File.GetCreationTimeUtc(filePath);
        }

        public string[] GetDirectories(string directoryPath)
        {
            if (!DirectoryExists(directoryPath))
            {
                return new string[0];
            }

            return Directory.GetDirectories(directoryPath);
        }

        public string ReadAllTextFromFile(string filePath)
        {
            return File.ReadAllText(filePath);
        }

        public void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }

        public FileStream FileOpenRead(string filePath)
        {
            return File.OpenRead(filePath);
        }

        public string[] ReadAllLines(string filePath)
        {
            return File.ReadAllLines(filePath);
        }

        public Version GetFileVersionInfo(string filePath)
        {
            var info = FileVersionInfo.GetVersionInfo(filePath);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        private async Task InternalWriteStringArrayToFile(string targetFilePath, string[] arrayToWrite)
        {
            // StreamWriter on a path creates or overwrites the file, and each array element
            // becomes one line; ConfigureAwait(false) lets the writes resume off the caller's
            // context.
            using (var file = new StreamWriter(targetFilePath))
            {
                foreach (var line in arrayToWrite)
                {
                    await file.WriteLineAsync(line).ConfigureAwait(false);
                }
            }
        }

        public byte[] ReadAllBytes(string fullName)
        {
            return File.ReadAllBytes(fullName);
        }
    }
}
