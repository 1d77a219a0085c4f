/*
 * Stores and reads resumable-upload records through stored procedures run by the DB wrapper, and
 * maps each returned row to a ResumableResult. The insert, the single select and the tenant list
 * each take the validity period in days from the file-upload settings for a file type and tenant.
 * They compute Expiration as the row's Created time plus that many days; no expiration is stored
 * in or read from the row. Deletion goes through a separate command and reports success only when
 * exactly one row is removed. Every mapped result has ResourceUri set to null.
 */
using MeshServersCommon.code.DB.Wrappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class ResumableUploadRepository : IResumableUploadRepository
    {
        /// <summary>
        /// Used only to fetch per-file-type settings, from which the validity period in days is
        /// read.
        /// </summary>
        private readonly IFileUploadsRepository _fileUploadsRepository;
        private readonly IDBCoreWrapper _dbCoreWrapper;

        public ResumableUploadRepository(IFileUploadsRepository fileUploadsRepository, IDBCoreWrapper dbCoreWrapper)
        {
            _fileUploadsRepository = fileUploadsRepository;
            _dbCoreWrapper = dbCoreWrapper;
        }

        /// <summary>
        /// Insert a record later used to keep track of upload status for all chunks and also store the external file name, e.g. Image Builder ImageName so we can query on it later
        /// </summary>
        /// <param name="firstChunkMetadata">the files metadata</param>
        public async Task<ResumableResult> RecordFirstChunk(FirstChunkMetadata firstChunkMetadata, Guid tenantId)
        {
            // Checked first, so a null argument never reaches the settings lookup or the database.
            if (firstChunkMetadata == null)
            {
                throw new ArgumentNullException();
            }

            // The settings are chosen with the tenantId argument, while the row is inserted with
            // firstChunkMetadata.TenantId; the two are separate inputs.
            FileUploadsSettings fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(firstChunkMetadata.FileType, tenantId);

            int expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;

            DataTable queryResult = null;

            // The procedure's returned row, not the input metadata, fills the result, so Created,
            // which the metadata does not carry, comes from the database.
            queryResult = await _dbCoreWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_ResumableUpload_Insert]", commandTimeout: null, new List<SqlParameter>
            {
                new SqlParameter("@ResumableId", firstChunkMetadata.ResumableId),
                new SqlParameter("@FileName",  firstChunkMetadata.FileName),
                new SqlParameter("@FileType",  firstChunkMetadata.FileType),
                new SqlParameter("@Description", firstChunkMetadata.Description),
                new SqlParameter("@FileSize", firstChunkMetadata.FileSize),
                new SqlParameter("@UploadedBy", firstChunkMetadata.UploadedBy),
                new SqlParameter("@TenantId", firstChunkMetadata.TenantId),
                new SqlParameter("@EnforceSecureBoot", firstChunkMetadata.EnforceSecureBoot)
            });

            // An insert that yields no row is treated as a failure and throws, unlike the single
            // select below, which returns null for a missing row.
            if (queryResult == null || queryResult.Rows.Count == 0)
            {
                throw new Exception($"No query result from executing [dbo].[USP_ResumableUpload_Insert]");
            }

            // SpecifyKind labels the stored time as UTC without shifting it. Example: with a 7-day
            // validity period, a row created at 10:00 gets an Expiration of 10:00 seven days
            // later.
            DateTime created = DateTime.SpecifyKind(Convert.ToDateTime(queryResult.Rows[0]["Created"]), DateTimeKind.Utc);

            // The casts to Guid, bool and the enum throw on a DBNull column; the enum cast
            // unboxes, so the column's stored type must match the enum's underlying type. FileType
            // is returned as the enum value's ToString text.
            ResumableResult result = new ResumableResult
            {
                ResumableId = (Guid)queryResult.Rows[0]["ResumableId"],
                FileName = queryResult.Rows[0]["FileName"] as string,
                FileType = ((FileUploadsRepository.FileTypes)queryResult.Rows[0]["FileType"]).ToString(),
                FileSize = Convert.ToInt64(queryResult.Rows[0]["FileSize"]),
                Expiration = created.AddDays(expirationInDays),
                Description = queryResult.Rows[0]["Description"] as string,
                Created = created,
                ResourceUri = null,
                EnforceSecureBoot = (bool)queryResult.Rows[0]["EnforceSecureBoot"]
            };

            return result;
        }

        /// <summary>
        /// Looks the upload up by id only; tenantId is used just to choose the settings for the
        /// expiration, and the row's own TenantId is copied into the result.
        /// </summary>
        public async Task<ResumableResult> GetResumableResultByIdAsync(Guid resumableId, Guid tenantId)
        {
            DataTable queryResult = null;

            queryResult = await _dbCoreWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_ResumableUpload_SelectByResumableId]", commandTimeout: null, new List<SqlParameter>
            {
                new SqlParameter("@ResumableId", resumableId)
            });

            // A missing id returns null rather than throwing, and the settings are then not
            // fetched.
            if (queryResult == null || queryResult.Rows.Count == 0)
            {
                return null;
            }

            // Expiration here uses the settings for the FileType the row holds.
            FileUploadsSettings fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync((FileUploadsRepository.FileTypes)queryResult.Rows[0]["FileType"], tenantId);

            int expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;

            DateTime created = DateTime.SpecifyKind(Convert.ToDateTime(queryResult.Rows[0]["Created"]), DateTimeKind.Utc);

            // Description uses ToString here, so a DBNull description becomes an empty string,
            // whereas the other mappings in this class use as string and give null.
            ResumableResult result = new ResumableResult
            {
                ResumableId = (Guid)queryResult.Rows[0]["ResumableId"],
                FileName = queryResult.Rows[0]["FileName"] as string,
                FileType = ((FileUploadsRepository.FileTypes)queryResult.Rows[0]["FileType"]).ToString(),
                FileSize = Convert.ToInt64(queryResult.Rows[0]["FileSize"]),
                Description = queryResult.Rows[0]["Description"].ToString(),
                Expiration = created.AddDays(expirationInDays),
                Created = created,
                ResourceUri = null,
                TenantId = (Guid)queryResult.Rows[0]["TenantId"],
                EnforceSecureBoot = (bool)queryResult.Rows[0]["EnforceSecureBoot"]
            };

            return result;
        }

        /// <summary>
        /// Blocks on the wrapper's task through Result, so the calling thread waits for the delete,
        /// and a faulted task surfaces as an AggregateException.
        /// </summary>
        public bool DeleteResumableByIdAsync(Guid resumableId)
        {
            int resultCount = 0;

            using (SqlCommand cmd = new SqlCommand("[dbo].[USP_ResumableUpload_DeleteByResumableId]"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@ResumableId", resumableId);

                using (var task = _dbCoreWrapper.ExecuteNonQuerySafe(cmd))
                {
                    resultCount = task.Result;
                }
            }

            // True only when exactly one row was affected; an unknown id (0 rows) or a count above
            // one gives false.
            return (resultCount == 1);
        }

        /// <summary>
        /// Lists every upload of the tenant; fileType selects only the settings for the validity
        /// period, which is then applied to every row whatever the row's own FileType.
        /// </summary>
        public async Task<List<ResumableResult>> GetResumableResultCollectionAsync(FileUploadsRepository.FileTypes fileType, IFileUploadsRepository fileUploadsRepository, Guid tenantId)
        {
            if (fileUploadsRepository == null)
            {
                throw new ArgumentNullException();
            }

            FileUploadsSettings fileUploadsSettings = await _fileUploadsRepository.GetFileUploadsSettingsAsync(fileType, tenantId);

            int expirationInDays = fileUploadsSettings.ResumableUploadValidityPeriodInDays;

            List<ResumableResult> resultCollection = null;

            DataTable queryResult = await _dbCoreWrapper.ExecuteDataTableSqlAsync("[dbo].[USP_ResumableUpload_SelectByTenantId]", commandTimeout: null, new List<SqlParameter>
            {
                new SqlParameter("@TenantId", tenantId)
            });

            // A null table throws, but an empty table yields an empty list.
            if (queryResult == null)
            {
                throw new Exception($"Query result is null from executing [dbo].[USP_ResumableUpload_SelectByTenantId]");
            }

            resultCollection = new List<ResumableResult>();

            // Each row is mapped as in the single select except for Description, which stays null
            // for DBNull here.
            foreach (DataRow row in queryResult.Rows)
            {
                DateTime created = DateTime.SpecifyKind(Convert.ToDateTime(row["Created"]), DateTimeKind.Utc);

                ResumableResult result = new ResumableResult
                {
                    ResumableId = (Guid)row["ResumableId"],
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

                resultCollection.Add(result);
            }

            return resultCollection;
        }
    }
}
