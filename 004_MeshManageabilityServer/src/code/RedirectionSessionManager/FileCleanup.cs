/*
 * Cleans up the USBR storage folder and its database records: expired resumable uploads, old files
 * in the Temp subfolder, and image files or tenant folders no longer listed in the database. It
 * also reports database images that are missing on disk. All methods share one root path, where a
 * "Temp" subfolder holds BodyPart_<id>.temp upload parts and the other subfolders are treated as
 * tenant ids holding that tenant's image files. Expiry compares an item's age in fractional days
 * with one retention value given to the constructor. Individual deletions are audited on success
 * and logged on failure rather than thrown, so one failing item does not stop the rest of its
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Data.SqlClient;
using MeshServersCommon.code;
using MeshServersCommon.code.FileManagement;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.code.DB.Repositories;

namespace MeshManageabilityServer.code.RedirectionSessionManager
{
	public class FileCleanup : IFileCleanup
	{
        private readonly IFileSystemUtils _fileSystemUtils;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IDBCoreWrapper _dbCoreWrapper;
        private readonly ITimeProvider _timeProvider;
        private readonly ITenantManager _tenantManager;
        /// <summary>
        /// Root folder; the Temp folder and the tenant folders sit directly under it, and every
        /// path in this class is built from it with Path.Combine.
        /// </summary>
        private readonly string _usbrFolderPath;
        /// <summary>
        /// Age limit in days; an item counts as expired only when strictly older, e.g. with 7, an
        /// item 7.5 days old is removed and one exactly 7.0 days old is kept.
        /// </summary>
        private readonly int _fileUploadRetentionPeriodInDays;
        private readonly IUsbrImageRepository _usbrImageRepository;
        private const string TempFolderName = "Temp";
        /// <summary>
        /// These constants form the resumable part file name BodyPart_&lt;ResumableId&gt;.temp
        /// inside &lt;root&gt;/Temp.
        /// </summary>
        private const string BodyPartString = "BodyPart_";
        private const string TempFileExtension = ".temp";

        public FileCleanup(IFileSystemUtils fileSystemUtils, IEmaAuditLogger emaAuditLogger, IDBCoreWrapper dbCoreWrapper, ITimeProvider timeProvider, ITenantManager tenantManager, IUsbrImageRepository usbrImageRepository, string usbrFolderPath, int fileUploadRetentionPeriodInDays)
        {
            _fileSystemUtils = fileSystemUtils;
            _emaAuditLogger = emaAuditLogger;
            _dbCoreWrapper = dbCoreWrapper;
            _timeProvider = timeProvider;
            _tenantManager = tenantManager;
            _usbrFolderPath = usbrFolderPath;
            _fileUploadRetentionPeriodInDays = fileUploadRetentionPeriodInDays;
            _usbrImageRepository = usbrImageRepository;
        }

        /// <summary>
        /// Collects all expired uploads across tenants first, then deletes the database row and
        /// then the matching part file for each. The two steps have separate try blocks, so the
        /// file is still removed when the database delete throws, and each step writes its audit
        /// entry only if it succeeds.
        /// </summary>
        public async Task DeleteExpiredResumableUploadsFromDbAndFilesystemAsync()
        {
            var expiredResumableUploads = await GetExpiredResumableUploadIdsAndFileNamesAsync();

            foreach (var resumableUpload in expiredResumableUploads)
            {
                try
                {
                    await _dbCoreWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_ResumableUpload_DeleteByResumableId]", null, new List<SqlParameter>
                        {
                            new SqlParameter("@ResumableId", resumableUpload.Key)
                        });
                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.ManageabilityServer,
                        Action = LogEventAction.UsbrTempFileDeletedFromDatabase,
                        ResourceType = LogResourceType.USBR_ORPHAN_FILE_CLEANUP,
                        ResourceId = resumableUpload.Key.ToString(),
                        ResourceName = resumableUpload.Value,
                        Event = "Expired USBR Temp file deleted from database",
                        ExecutionStartTimeUtc = _timeProvider.UtcNow(),
                        ExecutionEndTimeUtc = _timeProvider.UtcNow()
                    });
                }
                catch (Exception ex)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, "Failed trying to delete resumable upload database entry with id " + resumableUpload.Key.ToString() + " with exception: " + ex?.ToString());
                }

                // The id is written in Guid.ToString()'s default hyphenated form, so the file
                // found is <root>/Temp/BodyPart_<ResumableId>.temp.
                var tempFileName = BodyPartString + resumableUpload.Key.ToString() + TempFileExtension;
                var tempFolderPath = Path.Combine(_usbrFolderPath, TempFolderName);
                var resumableTempFilePath = Path.Combine(tempFolderPath, tempFileName);

                try
                {
                    // A missing part file is not an error: nothing is deleted and no audit entry
                    // is written.
                    if (_fileSystemUtils.FileExists(resumableTempFilePath))
                    {
                        _fileSystemUtils.DeleteFile(resumableTempFilePath);
                        await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                        {
                            Source = LogEventSource.ManageabilityServer,
                            Action = LogEventAction.UsbrTempFileDeletedFromFilesystem,
                            ResourceType = LogResourceType.USBR_ORPHAN_FILE_CLEANUP,
                            ResourceId = resumableUpload.Key.ToString(),
                            ResourceName = resumableUpload.Value,
                            Event = "Expired USBR Temp file deleted from filesystem ",
                            ExecutionStartTimeUtc = _timeProvider.UtcNow(),
                            ExecutionEndTimeUtc = _timeProvider.UtcNow()
                        });
                    }
                }
                catch (Exception ex)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, "Failed trying to delete " + resumableTempFilePath + " with exception: " + ex?.ToString());
                }
            }
        }

        /// <summary>
        /// Removes every file in the Temp folder that is older than the retention period without
        /// consulting the database, so files whose database row is already gone are deleted too.
        /// </summary>
        public async Task DeleteExpiredTempFilesNotInDbAsync()
        {
            string tempFolderPath = Path.Combine(_usbrFolderPath, TempFolderName);
            string[] files = _fileSystemUtils.GetFiles(tempFolderPath);

            foreach(string file in files)
            {
                var currentTime = _timeProvider.UtcNow();
                // The creation time is read outside the try block, so an exception from
                // GetFileCreationUtcTime ends the whole scan instead of skipping one file.
                var fileCreationTime = _fileSystemUtils.GetFileCreationUtcTime(file);

                try
                {
                    // With retention 30, a file created 30.2 days ago gives TotalDays 30.2 > 30
                    // and is deleted; one created 29.9 days ago stays.
                    if (currentTime.Subtract(fileCreationTime).TotalDays > _fileUploadRetentionPeriodInDays)
                    {
                        _fileSystemUtils.DeleteFile(file);

                        await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                        {
                            Source = LogEventSource.ManageabilityServer,
                            Action = LogEventAction.UsbrTempFileDeletedFromFilesystem,
                            ResourceType = LogResourceType.USBR_ORPHAN_FILE_CLEANUP,
                            ResourceName = Path.GetFileName(file),
                            Event = "Expired USBR Temp file deleted from filesystem",
                            ExecutionStartTimeUtc = _timeProvider.UtcNow(),
                            ExecutionEndTimeUtc = _timeProvider.UtcNow()
                        });
                    }
                }
                catch (Exception ex)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, "Failed trying to delete " + file + " with exception: " + ex?.ToString());
                }
            }
        }

        /// <summary>
        /// Queries resumable uploads tenant by tenant and keeps those whose Created value is older
        /// than the retention period, keyed by ResumableId with the file name as value. An empty
        /// tenant list gives an empty dictionary, and Dictionary.Add throws if the same ResumableId
        /// appears twice, which fails the whole call.
        /// </summary>
        private async Task<Dictionary<Guid, string>> GetExpiredResumableUploadIdsAndFileNamesAsync()
        {
            var tenants = _tenantManager.GetTenantList();
            Dictionary<Guid, string> expiredResumableUploadsIds = new Dictionary<Guid, string>();

            foreach (var tenant in tenants)
            {
                var tenantResumableUploads = await _dbCoreWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_ResumableUpload_SelectByTenantId]", null, new List<SqlParameter>
                    {
                        new SqlParameter("@TenantId", tenant.TenantId)
                    });

                foreach(DataRow row in tenantResumableUploads.Rows)
                {
                    // SpecifyKind labels the stored value as UTC without shifting it, so it is
                    // compared with UtcNow exactly as stored.
                    var rowCreationDateTime = DateTime.SpecifyKind(Convert.ToDateTime(row["Created"]), DateTimeKind.Utc);
                    if (_timeProvider.UtcNow().Subtract(rowCreationDateTime).TotalDays > _fileUploadRetentionPeriodInDays)
                    {
                        // The casts need non-null ResumableId and FileName values of these types;
                        // a DBNull value throws InvalidCastException.
                        expiredResumableUploadsIds.Add((Guid)row["ResumableId"], (string)row["FileName"]);
                    }
                }
            }

            return expiredResumableUploadsIds;
        }

        /// <summary>
        /// Compares each tenant folder under the root with the database image list. A folder with
        /// no images in the database is deleted with all its contents; otherwise only files whose
        /// names are absent from that tenant's database entries are removed. The database is read
        /// once for all tenants before the loop.
        /// </summary>
        public async Task DeleteUsbrImagesNotInDbAsync()
        {
            // Keeps folder names only and drops any name that contains "Temp" anywhere, not just
            // the Temp folder itself, so every such folder is skipped.
            string[] tenantDirectories = (from dir in _fileSystemUtils.GetDirectories(_usbrFolderPath)
                        select new DirectoryInfo(dir).Name into dir
                        where !dir.Contains(TempFolderName)
                        select dir).ToArray();

            List<UsbrImageNameAndTenantId> allUsbrImagesInDb = await _usbrImageRepository.GetUsbrImagesNameAndTenantId();

            foreach (var tenantId in tenantDirectories)
            {
                var tenantDirectoryPath = Path.Combine(_usbrFolderPath, tenantId);
                // SequenceEqual on two strings compares them character by character, which is an
                // exact, case-sensitive match between the folder name and the stored tenant id.
                List<UsbrImageNameAndTenantId> tenantUsbrImagesInDb = allUsbrImagesInDb.FindAll(x => x.TenantId.SequenceEqual(tenantId));
                // No database images for this tenant means the whole folder is deleted
                // recursively, including every file and subfolder in it.
                if (tenantUsbrImagesInDb.Count == 0)
                {
                    try
                    {
                        _fileSystemUtils.DeleteDirectory(tenantDirectoryPath, true);

                        await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                        {
                            Source = LogEventSource.ManageabilityServer,
                            Action = LogEventAction.UsbrTenantDirectoryDeletedFromFilesystem,
                            ResourceType = LogResourceType.USBR_ORPHAN_FILE_CLEANUP,
                            ResourceName = tenantDirectoryPath,
                            Event = "Expired USBR Tenant directory deleted from filesystem ",
                            ExecutionStartTimeUtc = _timeProvider.UtcNow(),
                            ExecutionEndTimeUtc = _timeProvider.UtcNow()
                        });
                    }
                    catch (Exception ex)
                    {
                        MeshLogger.Log(MeshLogger.Message.Exception, "Failed trying to delete " + tenantDirectoryPath + " with exception: " + ex?.ToString());
                    }
                }
                else
                {
                    var usbrFilesInDir = (from dir in _fileSystemUtils.GetFiles(tenantDirectoryPath)
                                             select new FileInfo(dir).Name).ToList();

                    var usbrFilesInDb = tenantUsbrImagesInDb.Select(item => item.Name).ToList();

                    // File names are compared ignoring case, so "Disk.ISO" on disk matches
                    // "disk.iso" in the database and is kept; only names with no match in any case
                    // are deleted.
                    var orphanUsbrImagesInDir = usbrFilesInDir.Except(usbrFilesInDb, StringComparer.OrdinalIgnoreCase).ToList();

                    if (orphanUsbrImagesInDir.Any())
                    {
                        await RemoveOrphanUsbrImagesFromDirectoryAsync(orphanUsbrImagesInDir, tenantDirectoryPath);
                    }
                }
            }
        }


        /// <summary>
        /// Checks each database image against &lt;root&gt;/&lt;TenantId&gt;/&lt;Name&gt; and
        /// returns one message listing every missing file, or null when all files exist or the
        /// database lists none.
        /// </summary>
        public async Task<string> ReturnErrorMessageForUsbrImagesNotOnDiskButIsInDBAsync()
        {
            List<string> listOfFileNotOnDisk = new();
            string? errMsg = null;

            var allUsbrImagesInDb = await _usbrImageRepository.GetUsbrImagesNameAndTenantId().ConfigureAwait(false);

            //check if each entry in DB has matching file on disk, if not, record to errMsg about file missing
            foreach (UsbrImageNameAndTenantId entry in allUsbrImagesInDb)
            {
                var fileFullPath = Path.Combine(Path.Combine(_usbrFolderPath, entry.TenantId), entry.Name);
                if (!_fileSystemUtils.FileExists(fileFullPath))
                {
                    listOfFileNotOnDisk.Add("File " + entry.Name + " which belongs to tenant with id " + entry.TenantId);
                }
            }

            if (listOfFileNotOnDisk.Count != 0)
            {
                // With two missing files, the result is " File(s) not present on the disk but
                // present in the database:" followed by one CRLF-separated line per file, such as
                // "File a.iso which belongs to tenant with id <TenantId>"; note the leading space.
                var fileList = string.Join("\r\n", listOfFileNotOnDisk);
                errMsg = " File(s) not present on the disk but present in the database:\r\n" + fileList;
            }

            return errMsg;
        }

        /// <summary>
        /// Deletes each named file from the directory and audits each success; a failure is logged
        /// and the loop moves on to the next file.
        /// </summary>
        private async Task RemoveOrphanUsbrImagesFromDirectoryAsync(IEnumerable<string> orphanUsbrImagesInDir, string directoryPath)
        {
            foreach(var usbrImage in orphanUsbrImagesInDir)
            {
                string usbrImagePath = Path.Combine(directoryPath, usbrImage);
                try
                {
                    _fileSystemUtils.DeleteFile(usbrImagePath);

                    await _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.ManageabilityServer,
                        Action = LogEventAction.UsbrTenantFileDeletedFromFilesystem,
                        ResourceType = LogResourceType.USBR_ORPHAN_FILE_CLEANUP,
                        ResourceName = usbrImagePath,
                        Event = "Expired USBR Tenant file deleted from filesystem ",
                        ExecutionStartTimeUtc = _timeProvider.UtcNow(),
                        ExecutionEndTimeUtc = _timeProvider.UtcNow()
                    });
                }
                catch (Exception ex)
                {
                    MeshLogger.Log(MeshLogger.Message.Exception, "Failed trying to delete " + usbrImagePath + " with exception: " + ex?.ToString());
                }
            }
        }
    }
}
