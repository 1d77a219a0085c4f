/*
 * Stores and reads resumable upload rows through stored procedures and turns each row into a
 * ResumableResult. Every read path converts a row the same way: Created is labeled UTC, FileType
 * is unboxed to FileUploadsRepository.FileTypes and returned as its name, and Expiration is
 * Created plus the ResumableUploadValidityPeriodInDays fetched from IFileUploadsRepository.
 * Expiration is computed on each read from the setting at that moment, so changing the setting
 * moves the Expiration of existing uploads. Deletion is the one synchronous member and blocks
 * until the wrapper's task finishes.
 */
using MeshServersCommon.code.DB.Wrappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class ResumableUploadRepository : IResumableUploadRepository
    {
        /// <summary>
        /// Supplies the per-file-type, per-tenant settings whose
        /// ResumableUploadValidityPeriodInDays sets every Expiration computed in this class.
        /// </summary>
        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IDBCoreWrapper _dbCoreWrapper;

        public ResumableUploadRepository(IFileUploadsRepository fileUploadsRepository, IDBCoreWrapper dbCoreWrapper)
        {
            _fileUploadsRepository = fileUploadsRepository;
            _dbCoreWrapper = dbCoreWrapper;
        }
        
        /// <summary>
        /// Inserts the row for a new resumable upload and returns it as the procedure's result row
        /// reports it, so the returned values come from that row rather than from the input. The
        /// settings lookup runs before the insert, so if it throws, no row is written.
        /// </summary>
        public async Task<ResumableResult> RecordFirstChunk(FirstChunkMetadata firstChunkMetadata, Guid tenantId)
        {
            if (firstChunkMetadata == null) { throw new ArgumentNullException(); }

            var fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(firstChunkMetadata.FileType, tenantId);
            var expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;

            DataTable firstChunkRecordResult = null;
            firstChunkRecordResult =
                await _dbCoreWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_ResumableUpload_Insert]",
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@ResumableId",firstChunkMetadata.ResumableId),
                        new SqlParameter("@FileName",firstChunkMetadata.FileName),
                        new SqlParameter("@FileType",firstChunkMetadata.FileType),
                        new SqlParameter("@Description",firstChunkMetadata.Description),
                        new SqlParameter("@FileSize",firstChunkMetadata.FileSize),
                        new SqlParameter("@UploadedBy",firstChunkMetadata.UploadedBy),
                        new SqlParameter("@TenantId", firstChunkMetadata.TenantId),
                        new SqlParameter("@EnforceSecureBoot", firstChunkMetadata.EnforceSecureBoot)
                    }
                    );

            // An insert that yields no row throws here. GetResumableResultByIdAsync instead
            // returns null when its row is missing.
            if (firstChunkRecordResult == null || firstChunkRecordResult.Rows.Count == 0) { throw new Exception("No query result from executing [dbo].[USP_ResumableUpload_Insert]"); }

            // SpecifyKind only relabels the value read from Created as UTC without shifting it, so
            // the column must already hold UTC. Example: with a validity period of 7 days, a row
            // created at 09:00 UTC gets an Expiration of 09:00 UTC seven days later.
            DateTime createdDateTime = DateTime.SpecifyKind(Convert.ToDateTime(firstChunkRecordResult.Rows[0]["Created"]), DateTimeKind.Utc);
            // The stored FileType is unboxed straight to the enum, so the column's type must match
            // the enum's underlying type or the cast throws. The result carries the enum name, not
            // the number.
            ResumableResult resumableResult = new ResumableResult
            {
                ResumableId = (Guid)firstChunkRecordResult.Rows[0]["ResumableId"],
                FileName = firstChunkRecordResult.Rows[0]["FileName"] as string,
                FileType = ((FileUploadsRepository.FileTypes)firstChunkRecordResult.Rows[0]["FileType"]).ToString(),
                FileSize = Convert.ToInt64(firstChunkRecordResult.Rows[0]["FileSize"]),
                Expiration = createdDateTime.AddDays(expirationInDays),
                Description = firstChunkRecordResult.Rows[0]["Description"] as string,
                Created = createdDateTime,
                ResourceUri = null,
                EnforceSecureBoot= (bool)firstChunkRecordResult.Rows[0]["EnforceSecureBoot"]
            };

            return resumableResult;
        }

        /// <summary>
        /// Reads one upload by ResumableId. The procedure receives only the id, and tenantId is
        /// used only to pick the settings for Expiration. When no row comes back, null is returned
        /// and the settings lookup is skipped.
        /// </summary>
        public async Task<ResumableResult> GetResumableResultByIdAsync(Guid resumableId, Guid tenantId)
        {
            DataTable resumableResultRecord = null;
            resumableResultRecord =
                await _dbCoreWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_ResumableUpload_SelectByResumableId]",
                    null,
                    new List<SqlParameter>
                    {
                        new SqlParameter("@ResumableId",resumableId)
                    }
                    );
            if (resumableResultRecord == null || resumableResultRecord.Rows.Count == 0) { return null; };
            // Expiration uses the validity period for the FileType the row holds.
            var fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync((FileUploadsRepository.FileTypes)resumableResultRecord.Rows[0]["FileType"], tenantId);
            var expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;
            DateTime createdDateTime = DateTime.SpecifyKind(Convert.ToDateTime(resumableResultRecord.Rows[0]["Created"]), DateTimeKind.Utc);
            // Description here goes through ToString, so a DBNull becomes an empty string. The
            // other two readers use 'as string', which yields null.
            ResumableResult resumableResult = new ResumableResult
            {
                ResumableId = (Guid)resumableResultRecord.Rows[0]["ResumableId"],
                FileName = resumableResultRecord.Rows[0]["FileName"] as string,
                FileType = ((FileUploadsRepository.FileTypes)resumableResultRecord.Rows[0]["FileType"]).ToString(),
                FileSize = Convert.ToInt64(resumableResultRecord.Rows[0]["FileSize"]),
                Description = resumableResultRecord.Rows[0]["Description"].ToString(),
                Expiration = createdDateTime.AddDays(expirationInDays),
                Created = createdDateTime,
                ResourceUri = null,
                TenantId = (Guid)resumableResultRecord.Rows[0]["TenantId"],
                EnforceSecureBoot = (bool)resumableResultRecord.Rows[0]["EnforceSecureBoot"]
            };
            return resumableResult;
        }

        /// <summary>
        /// Runs synchronously and returns true only when the procedure reports exactly one affected
        /// row. Zero rows and several rows both give false.
        /// </summary>
        public bool DeleteResumableByIdAsync(Guid resumableId)
        {
            int result = 0;
            using (var sqlCommand = new SqlCommand("[dbo].[USP_ResumableUpload_DeleteByResumableId]"))
            {
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.Parameters.AddWithValue("@ResumableId", resumableId);
                using (var deleteResultTask = _dbCoreWrapper.ExecuteNonQuerySafe(sqlCommand))
                {
                    // Reading Result blocks the calling thread until ExecuteNonQuerySafe
                    // completes. A failure surfaces wrapped in an AggregateException.
                    result = deleteResultTask.Result;
                }
            }
            return result == 1;
        }

        /// <summary>
        /// Lists one tenant's uploads of a single file type. The settings are read once before the
        /// query, so every returned item uses the same validity period.
        /// </summary>
        public async Task<List<ResumableResult>> GetResumableResultCollectionAsync(FileUploadsRepository.FileTypes fileType, IFileUploadsRepository fileUploadsRepository, Guid tenantId)
        {
            if (fileUploadsRepository == null) { throw new ArgumentNullException(); }
            var fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(fileType, tenantId);
            var expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;

            List<ResumableResult> resumableResultCollection = null;

            // Rows are filtered by tenant here and by fileType below. fileType also chooses the
            // validity period used for Expiration.
            DataTable resumableResultSetTable = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
                "[dbo].[USP_ResumableUpload_SelectByTenantId]",
                null,
                new List<SqlParameter>
                    {
                        new SqlParameter("@TenantId", tenantId)
                    });

            // A null table throws, while an empty table yields an empty list.
            if (resumableResultSetTable == null) { throw new Exception("Query result is null from executing [dbo].[USP_ResumableUpload_SelectByTenantId]"); }
            resumableResultCollection = new List<ResumableResult>();
            // Example: if the tenant has three rows and one matches fileType, the list holds one
            // item. If none match, the list is empty, not null.
            foreach (DataRow row in resumableResultSetTable.Rows)
            {
                if ((FileUploadsRepository.FileTypes)row["FileType"] != fileType) { continue; }
                DateTime createdDateTime = DateTime.SpecifyKind(Convert.ToDateTime(row["Created"]), DateTimeKind.Utc);
                var resumableResult = new ResumableResult
                {
                    ResumableId = (Guid)row["ResumableId"],
                    FileName = row["FileName"] as string,
                    FileType = ((FileUploadsRepository.FileTypes)row["FileType"]).ToString(),
                    FileSize = Convert.ToInt64(row["FileSize"]),
                    Expiration = createdDateTime.AddDays(expirationInDays),
                    Description = row["Description"] as string,
                    Created = createdDateTime,
                    ResourceUri = null,
                    TenantId = (Guid)row["TenantId"],
                    EnforceSecureBoot = (bool)row["EnforceSecureBoot"]
                };
                resumableResultCollection.Add(resumableResult);
            }

            return resumableResultCollection;
        }
    }
}
