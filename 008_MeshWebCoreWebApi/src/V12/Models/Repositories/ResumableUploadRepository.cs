/*
 * Stores and reads resumable upload records through stored procedures, and maps each result row
 * into a ResumableResult. Each ResumableResult's Expiration is the row's Created time plus a
 * validity period in days, taken from the tenant's file upload settings. Every method that returns
 * results looks up the settings before it queries, so a failing settings lookup stops the database
 * call. The delete runs its procedure through the database wrapper and waits on the row count.
 */
using MeshServersCommon.code.DB;
using MeshServersCommon.code.DB.Wrappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;


namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// Uses the database wrapper for every stored procedure call and the file uploads repository
    /// only for the validity period.
    /// </summary>
    public class ResumableUploadRepository : IResumableUploadRepository
    {
        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IDBCoreWrapper _dbCoreWrapper;

        public ResumableUploadRepository(IFileUploadsRepository fileUploadsRepository, IDBCoreWrapper dbCoreWrapper)
        {
            _fileUploadsRepository = fileUploadsRepository;
            _dbCoreWrapper = dbCoreWrapper;
        }

        /// <summary>
        /// Throws ArgumentNullException for null metadata before any settings or database call. The
        /// returned values come from the row the insert procedure returns, not from the metadata
        /// passed in, so the result shows what was stored.
        /// </summary>
        public async Task<ResumableResult> RecordFirstChunk(FirstChunkMetadata firstChunkMetadata, Guid tenantId)
        {
            if (firstChunkMetadata == null)
            {
                throw new ArgumentNullException();
            }

            // Settings are looked up by the metadata's file type for the tenantId argument, and
            // only the validity period is used.
            var fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(
                firstChunkMetadata.FileType, tenantId);
            int expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;

            // Call insert stored procedure to insert chunk metadata into [ResumableUpload] table
            DataTable dataFromSqlResult = null;
            dataFromSqlResult = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
                "[dbo].[USP_ResumableUpload_Insert]",
                commandTimeout: null,
                new List<SqlParameter>()
                {
                    new SqlParameter("@ResumableId", firstChunkMetadata.ResumableId),
                    new SqlParameter("@FileName", firstChunkMetadata.FileName),
                    new SqlParameter("@FileType", firstChunkMetadata.FileType),
                    new SqlParameter("@Description", firstChunkMetadata.Description),
                    new SqlParameter("@FileSize", firstChunkMetadata.FileSize),
                    new SqlParameter("@UploadedBy", firstChunkMetadata.UploadedBy),
                    new SqlParameter("@TenantId", firstChunkMetadata.TenantId),
                    new SqlParameter("@EnforceSecureBoot", firstChunkMetadata.EnforceSecureBoot)
                }
            );

            // The insert procedure must return the inserted row. A null table or an empty one is
            // raised as a plain Exception, not as a null result.
            if (dataFromSqlResult == null || dataFromSqlResult.Rows.Count == 0)
            {
                throw new Exception("No query result from executing [dbo].[USP_ResumableUpload_Insert]");
            }

            // The stored value is marked UTC without shifting it. With a validity period of 7,
            // Expiration is Created plus 7 days at the same time of day.
            var created = DateTime.SpecifyKind(Convert.ToDateTime(dataFromSqlResult.Rows[0]["Created"]), DateTimeKind.Utc);

            return new ResumableResult()
            {
                ResumableId = (Guid)dataFromSqlResult.Rows[0]["ResumableId"],
                FileName = dataFromSqlResult.Rows[0]["FileName"] as string,
                FileType = ((FileUploadsRepository.FileTypes)dataFromSqlResult.Rows[0]["FileType"]).ToString(),
                FileSize = Convert.ToInt64(dataFromSqlResult.Rows[0]["FileSize"]),
                Expiration = created.AddDays(expirationInDays),
                Description = dataFromSqlResult.Rows[0]["Description"] as string,
                Created = created,
                ResourceUri = null,
                EnforceSecureBoot = (bool)dataFromSqlResult.Rows[0]["EnforceSecureBoot"] // True or False
            };
        }

        /// <summary>
        /// Returns null when no row comes back, and reads only the first row otherwise. Unlike
        /// RecordFirstChunk, it also fills TenantId from the row. The validity period comes from
        /// the settings for FileTypes.Usbr, whatever type the row holds.
        /// </summary>
        public async Task<ResumableResult> GetResumableResultByIdAsync(Guid resumableId, Guid tenantId)
        {
            var fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(
                FileUploadsRepository.FileTypes.Usbr, tenantId);
            int expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;

            DataTable dataFromSqlResult = null;
            dataFromSqlResult = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
                "[dbo].[USP_ResumableUpload_SelectByResumableId]",
                null,
                new List<SqlParameter>()
                {
                    new SqlParameter("@ResumableId", resumableId)
                });

            if (dataFromSqlResult == null || dataFromSqlResult.Rows.Count == 0)
            {
                return null;
            }

            var created = DateTime.SpecifyKind(Convert.ToDateTime(dataFromSqlResult.Rows[0]["Created"]), DateTimeKind.Utc);

            return new ResumableResult()
            {
                ResumableId = (Guid?)dataFromSqlResult.Rows[0]["ResumableId"],
                FileName = dataFromSqlResult.Rows[0]["FileName"] as string,
                FileType = ((FileUploadsRepository.FileTypes)dataFromSqlResult.Rows[0]["FileType"]).ToString(),
                FileSize = Convert.ToInt64(dataFromSqlResult.Rows[0]["FileSize"]),
                Description = dataFromSqlResult.Rows[0]["Description"].ToString(),
                Expiration = created.AddDays(expirationInDays),
                Created = created,
                ResourceUri = null,
                TenantId = (Guid)dataFromSqlResult.Rows[0]["TenantId"],
                EnforceSecureBoot = (bool)dataFromSqlResult.Rows[0]["EnforceSecureBoot"]
            };
        }

        /// <summary>
        /// Blocks the calling thread on the task's Result, so a failure in the command surfaces
        /// wrapped in an AggregateException. Returns true only when exactly one row is reported
        /// deleted. A missing id, which gives 0, returns false, and so does any higher count.
        /// </summary>
        public bool DeleteResumableByIdAsync(Guid resumableId)
        {
            int delRowCount = 0;
            using (SqlCommand uspResumableUploadDELETEByResUploaded = new SqlCommand("[dbo].[USP_ResumableUpload_DeleteByResumableId]"))
            {
                uspResumableUploadDELETEByResUploaded.CommandType = CommandType.StoredProcedure;
                uspResumableUploadDELETEByResUploaded.Parameters.AddWithValue("@ResumableId", resumableId);

                using (Task<int> task = _dbCoreWrapper.ExecuteNonQuerySafe(uspResumableUploadDELETEByResUploaded))
                {
                    delRowCount = task.Result;
                }
            }

            return delRowCount == 1;
        }

        /// <summary>
        /// A null table throws, and an empty one gives an empty list. The validity period for the
        /// fileType argument is applied to every row, whatever each row's own FileType is.
        /// </summary>
        public async Task<List<ResumableResult>> GetResumableResultCollectionAsync(
            FileUploadsRepository.FileTypes fileType,
            IFileUploadsRepository fileUploadsRepository, Guid tenantId)
        {
            if (fileUploadsRepository == null)
            {
                throw new ArgumentNullException();
            }

            var fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(
                fileType, tenantId);
            int expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;

            List<ResumableResult> resumeResultCollection = null;
            DataTable dataFromSqlResult = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
                "[dbo].[USP_ResumableUpload_SelectByTenantId]",
                null,
                new List<SqlParameter>()
                {
                    new SqlParameter("@TenantId", tenantId)
                });

            if (dataFromSqlResult == null)
            {
                throw new Exception("Query result is null from executing [dbo].[USP_ResumableUpload_SelectByTenantId]");
            }

            resumeResultCollection = new List<ResumableResult>();

            foreach (DataRow row in dataFromSqlResult.Rows)
            {
                // Same UTC marking and expiration rule as the single-row reads, applied to each
                // row.
                var created = DateTime.SpecifyKind(Convert.ToDateTime(row["Created"]), DateTimeKind.Utc);

                ResumableResult resumeResult = new ResumableResult()
                {
                    ResumableId = (Guid?)row["ResumableId"],
                    FileName = row["FileName"] as string,
                    FileType = ((FileUploadsRepository.FileTypes)row["FileType"]).ToString(),
                    FileSize = Convert.ToInt64(row["FileSize"]),
                    Expiration = created.AddDays(expirationInDays),
                    Description = row["Description"] as string,
                    Created = created,
                    ResourceUri = null,
                    TenantId = (Guid)row["TenantId"],
                    EnforceSecureBoot = (bool)row["EnforceSecureBoot"]
                };

                resumeResultCollection.Add(resumeResult);
            }

            return resumeResultCollection;
        }
    }
}
