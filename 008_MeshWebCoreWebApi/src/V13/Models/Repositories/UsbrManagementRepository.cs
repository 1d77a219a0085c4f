/*
 * Manages the metadata of USB-redirection images for each tenant through stored procedures,
 * covering register, lookup by id or name, update, delete, name-uniqueness checks and storage
 * totals. Each operation sends its parameters through _dbCoreWrapper and maps the returned
 * DataTable rows into UsbrImageMetadata objects. Two private lookups return dynamic: null, a
 * single object, or a list, depending on the row count and whether a filter was given. The public
 * wrappers then rely on runtime conversion of that dynamic result to their declared return types.
 * Update and delete report procedure failures through a DbReturn column, which is turned into an
 * exception.
 */
using TaldaVel.MeshAgent;
using MeshServersCommon.code.DataCast;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class UsbrManagementRepository : IUsbrManagementRepository
    {
        // Procedure names
        const string UspInsertMetadata = "USP_InsertUsbrImages";
        /// <summary>
        /// Procedure names carry no schema prefix, unlike the TOTP procedures, so they resolve
        /// under the connection's default schema.
        /// </summary>
        const string UspGetMetadata = "USP_GetUsbrImages";
        const string UspGetMetadataByName = "USP_GetUsbrImageByName";
        const string UspUpdateMetadata = "USP_UpdateUsbrImages";
        const string UspDeleteMetadata = "USP_DeleteUsbrImages";
        const string UspValidateUsbrFileNameUniqueness = "USP_ValidateUsbrFileNameUniquenessByFileNameTenantId";
        const string UspGetStorageUsed = "USP_GetUsbrImagesBytesByTenantId";
        const string UspGetResumableUploadBytesByTenantId = "USP_GetResumableUploadBytesByTenantId";



        // DBContext
        private readonly MeshServersCommon.code.DB.Wrappers.IDBCoreWrapper _dbCoreWrapper;
        // DataCastUtils
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();


        /// <summary>
        /// The only dependency injected is the database wrapper; _dataCastUtils is created directly
        /// on the field.
        /// </summary>
        public UsbrManagementRepository(MeshServersCommon.code.DB.Wrappers.IDBCoreWrapper dbCoreWrapper)
        {
            _dbCoreWrapper = dbCoreWrapper;
        }


        // Register metadata
        public async Task<UsbrImageMetadata> RegisterAsync(UsbrImageMetadata metadata)
        {
            // Stays null unless the insert procedure returns exactly one row, so callers must
            // handle null as a failed registration.
            UsbrImageMetadata metadataReturn = null;

            // Store the image metadata in DB
            using DataTable dataTable = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspInsertMetadata,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@FileName", metadata.FileName),
                    new SqlParameter("@Description", metadata.FileDescription),
                    new SqlParameter("@Bytes", metadata.FileBytes){ SqlDbType = SqlDbType.BigInt},
                    new SqlParameter("@FileHash", metadata.FileHash){ SqlDbType = SqlDbType.VarBinary},
                    new SqlParameter("@TenantId", metadata.TenantId),
                    new SqlParameter("@EnforceSecureBoot", metadata.EnforceSecureBoot)
                }
            );

            if (dataTable.Rows.Count == 1)
            {
                // Here the hash is kept as the raw byte[] in FileHash, while the read methods fill
                // FileHashString through MeshUtils.BytesToHex instead.
                metadataReturn = new UsbrImageMetadata()
                {
                    UsbrImageId = (int)dataTable.Rows[0]["UsbrImageId"],
                    FileName = dataTable.Rows[0]["FileName"].ToString(),
                    FileDescription = dataTable.Rows[0]["Description"].ToString(),
                    FileBytes = (long)dataTable.Rows[0]["Bytes"],
                    FileHash = (byte[])dataTable.Rows[0]["FileHash"],
                    LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataTable.Rows[0]["LastUpdate"]),
                    TenantId = (Guid)dataTable.Rows[0]["TenantId"],
                    EnforceSecureBoot = (bool)dataTable.Rows[0]["EnforceSecureBoot"]
                };
            }

            return metadataReturn;
        }

        // Get metadata
        private async Task<dynamic> GetUsbrImageMetadataAsync(Guid tenantId, int? usbrImageId = null)
        {
            // The list is always filled first; the checks after the loop decide whether to return
            // it, its only element, or null.
            List<UsbrImageMetadata> metadataReturn = new List<UsbrImageMetadata>();

            using DataTable dataTable = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetMetadata,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@UsbrImageId", usbrImageId){ SqlDbType = SqlDbType.Int}
                }
            );

            // TenantId is taken from the argument rather than the row, since the procedure is
            // called for that one tenant.
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                DataRow row = dataTable.Rows[i];
                metadataReturn.Add(new UsbrImageMetadata()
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

            // Check response, if there's no results and fileId was specified, means a wrong fileId was provided
            if (dataTable.Rows.Count == 0 && usbrImageId != null) { return null; }

            // Check response, if there's only one image and fileId was specified, means a fileId was specified, return just the image
            if (dataTable.Rows.Count == 1 && usbrImageId != null) { return metadataReturn[0]; }

            // Return all the images
            return metadataReturn;
        }

        // Get metadata
        private async Task<dynamic> GetUsbrImageMetadataByNameAsync(Guid tenantId, string usbrImageName = null)
        {
            // The result follows the same shape rules as GetUsbrImageMetadataAsync, but filters by
            // name instead of by id.
            List<UsbrImageMetadata> metadataReturn = new List<UsbrImageMetadata>();

            using DataTable dataTable = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetMetadataByName,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@UsbrImageName", usbrImageName){ SqlDbType = SqlDbType.NVarChar}
                }
            );

            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                DataRow row = dataTable.Rows[i];
                metadataReturn.Add(new UsbrImageMetadata()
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

            // Check response, if there's no results and a name was specified, means a wrong name was provided
            if (dataTable.Rows.Count == 0 && usbrImageName != null) { return null; }

            // Check response, if there's only one image and a name was specified, return just the image
            if (dataTable.Rows.Count == 1 && usbrImageName != null) { return metadataReturn[0]; }

            // Return all the images
            return metadataReturn;
        }

        /// <summary>
        /// With no id, neither early return can fire, so the dynamic value is always the list and
        /// converts to List&lt;UsbrImageMetadata&gt;.
        /// </summary>
        public async Task<List<UsbrImageMetadata>> GetImageMetadataAsync(Guid tenantId)
        {
            return await GetUsbrImageMetadataAsync(tenantId);
        }



        /// <summary>
        /// With an id, zero rows give null and one row gives the object. If two or more rows came
        /// back, the dynamic list would fail to convert to UsbrImageMetadata at runtime, so this
        /// relies on ids being unique per tenant.
        /// </summary>
        public async Task<UsbrImageMetadata> GetImageMetadataByIdAsync(Guid tenantId, int usbrImageId)
        {
            return await GetUsbrImageMetadataAsync(tenantId, usbrImageId);
        }

        /// <summary>
        /// The same conversion rule applies as for the id lookup; more than one row with the same
        /// name would return a list that cannot convert to UsbrImageMetadata.
        /// </summary>
        public async Task<UsbrImageMetadata> GetImageMetadataByNameAsync(Guid tenantId, string usbrImageName)
        {
            return await GetUsbrImageMetadataByNameAsync(tenantId, usbrImageName);
        }

        /// <summary>
        /// The row-count check runs before the DbReturn check, so an error result is raised only if
        /// it comes as exactly one row; any other count yields null.
        /// </summary>
        public async Task<UsbrImageMetadata> UpdateImageMetadataByIdAsync(Guid tenantId, UsbrImageMetadata imageMetadata)
        {
            using DataTable dataTable = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspUpdateMetadata,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@UsbrImageId", imageMetadata.UsbrImageId){ SqlDbType = SqlDbType.Int},
                    new SqlParameter("@FileName", imageMetadata.FileName),
                    new SqlParameter("@Description", imageMetadata.FileDescription),
                    new SqlParameter("@EnforceSecureBoot", imageMetadata.EnforceSecureBoot)
                }
            );

            // Check if update was successful
            if (dataTable.Rows.Count != 1) { return null; }

            // If DbReturn is present, means the Update failed.
            if (dataTable.Columns.Contains("DbReturn")) { throw new Exception((string)dataTable.Rows[0]["ErrorMessage"]); }


            // The caller's imageMetadata instance is overwritten in place with the stored values
            // and returned, so the caller's own object changes too.
            imageMetadata.UsbrImageId = (int)dataTable.Rows[0]["UsbrImageId"];
            imageMetadata.FileName = dataTable.Rows[0]["FileName"].ToString();
            imageMetadata.FileDescription = dataTable.Rows[0]["Description"].ToString();
            imageMetadata.FileBytes = (long)dataTable.Rows[0]["Bytes"];
            imageMetadata.FileHashString = MeshUtils.BytesToHex((byte[])dataTable.Rows[0]["FileHash"]);
            imageMetadata.LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(dataTable.Rows[0]["LastUpdate"]);
            imageMetadata.TenantId = tenantId;
            imageMetadata.EnforceSecureBoot = (bool)dataTable.Rows[0]["EnforceSecureBoot"];

            return imageMetadata;
        }

        /// <summary>
        /// Rows[0] is read with no count check, so the procedure must return at least one row,
        /// either an error row with DbReturn or a row with Changes; otherwise indexing throws.
        /// </summary>
        public async Task<bool> DeleteImageMetadataByIdAsync(Guid tenantId, int usbrImageId)
        {
            using DataTable dataTable = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspDeleteMetadata,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@UsbrImageId", usbrImageId){ SqlDbType = SqlDbType.Int}
                }
            );

            // If DbReturn is present, means the Delete failed.
            if (dataTable.Columns.Contains("DbReturn")) { throw new Exception((string)dataTable.Rows[0]["ErrorMessage"]); }

            // Check if delete was successful
            return ((int)dataTable.Rows[0]["Changes"]) == 1;
        }

        /// <summary>
        /// Existence is decided by the full by-id lookup: a non-null result means the id belongs to
        /// this tenant.
        /// </summary>
        public async Task<bool> ImageIdAndTenantExistAsync(Guid tenantId, int usbrImageId)
        {
            return (await GetImageMetadataByIdAsync(tenantId, usbrImageId)) != null;
        }

        public async Task<bool> IsFileNameUniquePerTenantAsync(Guid tenantId, string fileName)
        {
            using DataTable dataTable = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspValidateUsbrFileNameUniqueness,
                null,
                new List<SqlParameter>
                {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@FileName", fileName)
                }
            );

            // The integer flag becomes a bool by being non-zero, for example 1 gives true and 0
            // gives false; a missing row makes Rows[0] throw.
            return Convert.ToBoolean(dataTable.Rows[0].Field<int>("isFileNameUnique"));
        }

        /// <summary>
        /// Two queries run in turn: image bytes for the tenant across every image type, and
        /// resumable-upload bytes filtered by fileType. Only the upload total depends on fileType.
        /// </summary>
        public async Task<long> GetStorageUsedByTenantAsync(Guid tenantId, FileUploadsRepository.FileTypes fileType)
        {
            using DataTable sUsbrImages = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetStorageUsed,
               null,
               new List<SqlParameter>
               {
                    new SqlParameter("@TenantId", tenantId)
               }
            );

            using DataTable sFileUploads = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetResumableUploadBytesByTenantId,
               null,
               new List<SqlParameter>
               {
                    new SqlParameter("@TenantId", tenantId),
                    new SqlParameter("@FileType", (int)fileType)
               }
            );

            // A DBNull StorageUsed counts as 0, so a tenant with nothing stored yields 0 rather
            // than a cast failure.
            long sUsbrImagesBytes = 0;
            long sFileUploadsBytes = 0;

            if (!(sUsbrImages.Rows[0]["StorageUsed"] is DBNull)) { sUsbrImagesBytes = (long)sUsbrImages.Rows[0]["StorageUsed"]; }
            if (!(sFileUploads.Rows[0]["StorageUsed"] is DBNull)) { sFileUploadsBytes = (long)sFileUploads.Rows[0]["StorageUsed"]; }

            // For example, 1,000 image bytes plus 500 upload bytes gives 1,500.
            return sUsbrImagesBytes + sFileUploadsBytes;
        }
    }
}
