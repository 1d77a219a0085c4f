/*
 * Stores USBR image metadata per tenant through stored procedures and maps result rows to
 * UsbrImageMetadata. Two private readers return dynamic so one query can serve both list and
 * single-item callers. They return a list when no id or name is given, the single item when
 * exactly one row matches, and null when none does. The public getters await them and let the
 * dynamic value convert to their declared return type at runtime. Update and delete treat a
 * DbReturn column in the result as a database error and throw its ErrorMessage. Storage use adds
 * the tenant's image bytes to its resumable upload bytes for one file type.
 */
using MeshServersCommon.code.DataCast;
using MeshServersCommon.code.DB.Wrappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using TaldaVel.MeshAgent;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class UsbrManagementRepository : IUsbrManagementRepository
    {
        // sp names
        private const string UspInsertMetadata = "USP_InsertUsbrImages";
        private const string UspGetMetadata = "USP_GetUsbrImages";
        private const string UspGetMetadataByName = "USP_GetUsbrImageByName";
        private const string UspUpdateMetadata = "USP_UpdateUsbrImages";
        private const string UspDeleteMetadata = "USP_DeleteUsbrImages";
        private const string UspValidateUsbrFileNameUniqueness = "USP_ValidateUsbrFileNameUniquenessByFileNameTenantId";
        private const string UspGetStorageUsed = "USP_GetUsbrImagesBytesByTenantId";
        private const string UspGetResumableUploadBytesByTenantId = "USP_GetResumableUploadBytesByTenantId";

        private readonly IDBCoreWrapper _dbCoreWrapper;
        /// <summary>
        /// Converts the LastUpdate column value on every read path in this class.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();

        public UsbrManagementRepository(IDBCoreWrapper dbCoreWrapper)
        {
            _dbCoreWrapper = dbCoreWrapper;
        }

        /// <summary>
        /// Inserts one image's metadata and returns the stored row, which adds UsbrImageId and
        /// LastUpdate from the database.
        /// </summary>
        public async Task<UsbrImageMetadata> RegisterAsync(UsbrImageMetadata metadata)
        {
            // Stays null unless the procedure returns exactly one row. @Bytes and @FileHash get
            // explicit types so the long is sent as bigint and the hash as varbinary.
            UsbrImageMetadata metadataReturn = null;

            // execute
            var result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
                UspInsertMetadata, null,
                new List<SqlParameter>
                {
                    new SqlParameter("@FileName", metadata.FileName),
                    new SqlParameter("@Description", metadata.FileDescription),
                    new SqlParameter("@Bytes", metadata.FileBytes) { SqlDbType = SqlDbType.BigInt },
                    new SqlParameter("@FileHash", metadata.FileHash) { SqlDbType = SqlDbType.VarBinary },
                    new SqlParameter("@TenantId", metadata.TenantId),
                    new SqlParameter("@EnforceSecureBoot", metadata.EnforceSecureBoot)
                });

            // get what we inserted and we have to pull usbrImageId and lastUpdate
            if (result.Rows.Count == 1)
            {
                // This result keeps the raw FileHash bytes. The readers below fill FileHashString
                // with hex instead.
                metadataReturn = new UsbrImageMetadata
                {
                    UsbrImageId = (int)result.Rows[0]["UsbrImageId"],
                    FileName = result.Rows[0]["FileName"].ToString(),
                    FileDescription = result.Rows[0]["Description"].ToString(),
                    FileBytes = (long)result.Rows[0]["Bytes"],
                    FileHash = (byte[])result.Rows[0]["FileHash"],
                    LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(result.Rows[0]["LastUpdate"]),
                    TenantId = (Guid)result.Rows[0]["TenantId"],
                    EnforceSecureBoot = (bool)result.Rows[0]["EnforceSecureBoot"]
                };
            }

            return metadataReturn;
        }

        /// <summary>
        /// Reads all of a tenant's images, or one image when usbrImageId is set. With usbrImageId
        /// null the result is always a List, even when empty. With an id it is null for no row, the
        /// item itself for one row, and the List if several rows come back.
        /// </summary>
        private async Task<dynamic> GetUsbrImageMetadataAsync(Guid tenantId, int? usbrImageId = null)
        {
            var metadataReturn = new List<UsbrImageMetadata>();

            // @UsbrImageId is sent even when it is null, which is the list-all case.
            var result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
            UspGetMetadata, null,
            new List<SqlParameter>
             {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@UsbrImageId", usbrImageId) { SqlDbType = SqlDbType.Int }
             });

            for (var index = 0; index < result.Rows.Count; index++)
            {
                DataRow row = result.Rows[index];

                // FileHash is converted to a hex string and FileHash itself is not filled.
                // TenantId comes from the argument, not the row.
                metadataReturn.Add(new UsbrImageMetadata
                {
                    UsbrImageId = (int)row["UsbrImageId"],
                    FileName = row["FileName"].ToString(),
                    FileDescription = row["Description"].ToString(),
                    FileBytes = (long)row["Bytes"],
                    FileHashString = MeshUtils.BytesToHex((byte[])row["FileHash"]),
                    LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["LastUpdate"]),
                    TenantId = tenantId,
                    EnforceSecureBoot = (bool)row["EnforceSecureBoot"]
                });
            }

            // if not tied to a specific ID, always return a list
            if (result.Rows.Count == 0 && usbrImageId != null)
            {
                return null;
            }

            if (result.Rows.Count == 1 && usbrImageId != null)
            {
                return metadataReturn[0];
            }

            return metadataReturn;
        }

        /// <summary>
        /// Same shape as GetUsbrImageMetadataAsync but matched by name. The null-name branch is the
        /// list case, although the only public caller always passes a name.
        /// </summary>
        private async Task<dynamic> GetUsbrImageMetadataByNameAsync(Guid tenantId, string usbrImageName = null)
        {
            var metadataReturn = new List<UsbrImageMetadata>();

            var result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
            UspGetMetadataByName, null,
            new List<SqlParameter>
            {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@UsbrImageName", usbrImageName) { SqlDbType = SqlDbType.NVarChar }
            });

            for (var index = 0; index < result.Rows.Count; index++)
            {
                DataRow row = result.Rows[index];

                metadataReturn.Add(new UsbrImageMetadata
                {
                    UsbrImageId = (int)row["UsbrImageId"],
                    FileName = row["FileName"].ToString(),
                    FileDescription = row["Description"].ToString(),
                    FileBytes = (long)row["Bytes"],
                    FileHashString = MeshUtils.BytesToHex((byte[])row["FileHash"]),
                    LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(row["LastUpdate"]),
                    TenantId = tenantId,
                    EnforceSecureBoot = (bool)row["EnforceSecureBoot"]
                });
            }

            // if not tied to a specific ID, always return a list
            if (result.Rows.Count == 0 && usbrImageName != null)
            {
                return null;
            }

            if (result.Rows.Count == 1 && usbrImageName != null)
            {
                return metadataReturn[0];
            }

            return metadataReturn;
        }

        /// <summary>
        /// usbrImageId is left out, so the helper returns a List and the dynamic-to-List conversion
        /// holds.
        /// </summary>
        public async Task<List<UsbrImageMetadata>> GetImageMetadataAsync(Guid tenantId)
        {
            return await GetUsbrImageMetadataAsync(tenantId);
        }

        /// <summary>
        /// The dynamic result converts to UsbrImageMetadata only when the helper returns null or
        /// one item. Several rows for one id would make the runtime conversion throw.
        /// </summary>
        public async Task<UsbrImageMetadata> GetImageMetadataByIdAsync(Guid tenantId, int usbrImageId)
        {
            return await GetUsbrImageMetadataAsync(tenantId, usbrImageId);
        }

        /// <summary>
        /// Same one-row rule as the by-id getter, applied to names within the tenant.
        /// </summary>
        public async Task<UsbrImageMetadata> GetImageMetadataByNameAsync(Guid tenantId, string usbrImageName)
        {
            return await GetUsbrImageMetadataByNameAsync(tenantId, usbrImageName);
        }

        /// <summary>
        /// Updates name, description and the secure-boot flag, then overwrites the passed object
        /// with the row the procedure returns and hands back that same instance.
        /// </summary>
        public async Task<UsbrImageMetadata> UpdateImageMetadataByIdAsync(Guid tenantId, UsbrImageMetadata imageMetadata)
        {
            var result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
                UspUpdateMetadata, null,
                new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@UsbrImageId", imageMetadata.UsbrImageId) { SqlDbType = SqlDbType.Int },
                    new SqlParameter("@FileName", imageMetadata.FileName),
                    new SqlParameter("@Description", imageMetadata.FileDescription),
                    new SqlParameter("@EnforceSecureBoot",imageMetadata.EnforceSecureBoot)
                });

            // The row-count check runs before the DbReturn check, so an error result throws only
            // when it has exactly one row.
            if (result.Rows.Count != 1)
            {
                // not found
                return null;
            }

            // DbReturn exist in the columns a sql error occurred
            if (result.Columns.Contains("DbReturn"))
            {
                throw new Exception((string)result.Rows[0]["ErrorMessage"]);
            }

            // regenerate full metadata as it could have changed due to a binary resource update
            imageMetadata.UsbrImageId = (int)result.Rows[0]["UsbrImageId"];
            // FileBytes, FileHashString and LastUpdated are refreshed from the row as well, so
            // fields the caller did not set are filled on return.
            imageMetadata.FileName = result.Rows[0]["FileName"].ToString();
            imageMetadata.FileDescription = result.Rows[0]["Description"].ToString();
            imageMetadata.FileBytes = (long)result.Rows[0]["Bytes"];
            imageMetadata.FileHashString = MeshUtils.BytesToHex((byte[])result.Rows[0]["FileHash"]);
            imageMetadata.LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(result.Rows[0]["LastUpdate"]);
            imageMetadata.TenantId = tenantId;
            imageMetadata.EnforceSecureBoot = (bool)result.Rows[0]["EnforceSecureBoot"];

            return imageMetadata;
        }

        /// <summary>
        /// Deletes one image of the tenant.
        /// </summary>
        public async Task<bool> DeleteImageMetadataByIdAsync(Guid tenantId, int usbrImageId)
        {
            var result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
                UspDeleteMetadata, null,
                new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@UsbrImageId", usbrImageId) { SqlDbType = SqlDbType.Int }
                });

            // DbReturn exist in the columns a sql error occurred
            if (result.Columns.Contains("DbReturn"))
            {
                throw new Exception((string)result.Rows[0]["ErrorMessage"]);
            }

            // Changes is unboxed to int, so the column must be int. Exactly 1 gives true; 0 or any
            // other count gives false.
            return (int)result.Rows[0]["Changes"] == 1;
        }

        /// <summary>
        /// Runs the full by-id read and only tests it for null, so it follows that method's one-row
        /// rule.
        /// </summary>
        public async Task<bool> ImageIdAndTenantExistAsync(Guid tenantId, int usbrImageId)
        {
            return await GetImageMetadataByIdAsync(tenantId, usbrImageId) != null;
        }

        public async Task<bool> IsFileNameUniquePerTenantAsync(Guid tenantId, string fileName)
        {
            var spReturn = await _dbCoreWrapper.ExecuteDataTableSqlAsync(
            UspValidateUsbrFileNameUniqueness, null,
            new List<SqlParameter>
            {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@FileName", fileName)
            });

            // The procedure returns an int flag, and Convert.ToBoolean maps 0 to false and any
            // other value to true. Example: 1 gives true.
            return Convert.ToBoolean(spReturn.Rows[0].Field<int>("isFileNameUnique"));
        }

        /// <summary>
        /// Sums two totals for the tenant: all USBR image bytes regardless of fileType, plus
        /// resumable upload bytes for the given fileType only.
        /// </summary>
        public async Task<long> GetStorageUsedByTenantAsync(Guid tenantId, FileUploadsRepository.FileTypes fileType)
        {
            var usbrImagesBytes = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetStorageUsed,null, new List<SqlParameter>
            {
                new SqlParameter("@TenantId", tenantId)
            });

            var resumableUploadBytes = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetResumableUploadBytesByTenantId, null, new List<SqlParameter>
            {
                new SqlParameter("@TenantId", tenantId),
                new SqlParameter("@FileType",(int)fileType)
            });
            long usbrImageBytesOnTable=0;
            long resumableUploadBytesOnResumableTable=0;
            // A DBNull StorageUsed counts as 0. Example: images totalling 5000 bytes with a DBNull
            // resumable total give 5000.
            if (!(usbrImagesBytes.Rows[0]["StorageUsed"] is System.DBNull))
            {
                // Unboxed straight to long, so StorageUsed must come back as bigint or the cast
                // throws.
                usbrImageBytesOnTable = (long)usbrImagesBytes.Rows[0]["StorageUsed"];
            }
            if (!(resumableUploadBytes.Rows[0]["StorageUsed"] is System.DBNull))
            {
                resumableUploadBytesOnResumableTable = (long)resumableUploadBytes.Rows[0]["StorageUsed"];
            }
            return (usbrImageBytesOnTable + resumableUploadBytesOnResumableTable);
        }
    }
}
