/*
 * Stores and reads image metadata per tenant by calling named stored procedures through the
 * injected database wrapper, mapping returned DataTable rows into UsbrImageMetadata. Register,
 * update and delete each make one call and read the first row of the result. Reads go through two
 * private helpers that return either a list or a single item depending on whether a filter value
 * was given, and the public wrappers convert that dynamic result to their declared types at
 * runtime. Update and delete treat a DbReturn column in the result as an error and throw. Storage
 * usage adds the bytes of registered images to the bytes of in-progress resumable uploads for the
 * tenant.
 */
using TaldaVel.MeshAgent;
using MeshServersCommon;
using MeshServersCommon.code;
using MeshServersCommon.code.BlastMessage;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.DataCast;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public class UsbrManagementRepository : IUsbrManagementRepository
    {
        #region Constructor

        /// <summary>
        /// The wrapper is the only injected dependency, and every database call in this class goes
        /// through it.
        /// </summary>
        public UsbrManagementRepository(IDBCoreWrapper dbCoreWrapper)
        {
            _dbCoreWrapper = dbCoreWrapper;
        }
        #endregion

        public async Task<UsbrImageMetadata> RegisterAsync(UsbrImageMetadata metadata)
        {
            UsbrImageMetadata metadataReturn = null;

            // The size and hash parameters get explicit BigInt and VarBinary types, while the
            // other parameters take types inferred from their values.
            DataTable result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspInsertMetadata, null, new List<SqlParameter>()
            {
               new SqlParameter("@FileName", metadata.FileName),    
               new SqlParameter("@Description", metadata.FileDescription),
               new SqlParameter("@Bytes", metadata.FileBytes) { SqlDbType = SqlDbType.BigInt },
               new SqlParameter("@FileHash", metadata.FileHash) { SqlDbType = SqlDbType.VarBinary },
               new SqlParameter("@TenantId", metadata.TenantId),
               new SqlParameter("@EnforceSecureBoot", metadata.EnforceSecureBoot)
            });

        
                // If the result has zero rows or several rows, metadataReturn stays null, and that
                // null is what the caller gets. Unlike the read methods, this result carries the
                // hash as raw bytes in FileHash rather than as a hex string.
                if (result.Rows.Count == 1)
                {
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
        /// Returns dynamic so one helper can serve both public readers. With no usbrImageId it
        /// returns the tenant's full list. With an id it returns null when no row matches, or the
        /// single item when one row matches.
        /// </summary>
        private async Task<dynamic> GetUsbrImageMetadataAsync(Guid tenantId, int? usbrImageId = null)
        {
            List<UsbrImageMetadata> metadataReturn = new List<UsbrImageMetadata>();

            DataTable result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetMetadata, null, new List<SqlParameter>()
            {
                new SqlParameter("@TenantId", tenantId),
                new SqlParameter("@UsbrImageId", usbrImageId) { SqlDbType = SqlDbType.Int }
            });
            
            for (int i = 0; i < result.Rows.Count; i++)
            {
                DataRow metadataRow = result.Rows[i];

                metadataReturn.Add(new UsbrImageMetadata
                {
                    UsbrImageId = (int)metadataRow["UsbrImageId"],
                    FileName = metadataRow["FileName"].ToString(),
                    FileDescription = metadataRow["Description"].ToString(),
                    FileBytes = (long)metadataRow["Bytes"],
                    FileHashString = MeshUtils.BytesToHex((byte[])metadataRow["FileHash"]),
                    LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(metadataRow["LastUpdate"]),
                    TenantId = tenantId,
                    EnforceSecureBoot = (bool)metadataRow["EnforceSecureBoot"]
                });
            }

            // Example: id 5 with no matching row returns null, and id 5 with one row returns that
            // item. With no id, the method returns the list even when it holds one row or none.
            if (result.Rows.Count == 0 && usbrImageId != null)
            {
                return null; // not found
            }

            if (result.Rows.Count == 1 && usbrImageId != null)
            {
                return metadataReturn[0];
            }
            
            return metadataReturn;
        }

        /// <summary>
        /// Has the same shape as the id lookup but filters by name. A null name falls through to
        /// returning the full list.
        /// </summary>
        private async Task<dynamic> GetUsbrImageMetadataByNameAsync(Guid tenantId, string usbrImageName = null)
        {
            List<UsbrImageMetadata> metadataReturn = new List<UsbrImageMetadata>();

            DataTable result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetMetadataByName, null, new List<SqlParameter>()
            {
                new SqlParameter("@TenantId", tenantId),
                new SqlParameter("@UsbrImageName", usbrImageName) { SqlDbType = SqlDbType.NVarChar }
            });

            for (int i = 0; i < result.Rows.Count; i++)
            {
                DataRow metadataRow = result.Rows[i];

                metadataReturn.Add(new UsbrImageMetadata
                {
                    UsbrImageId = (int)metadataRow["UsbrImageId"],
                    FileName = metadataRow["FileName"].ToString(),
                    FileDescription = metadataRow["Description"].ToString(),
                    FileBytes = (long)metadataRow["Bytes"],
                    FileHashString = MeshUtils.BytesToHex((byte[])metadataRow["FileHash"]),
                    LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(metadataRow["LastUpdate"]),
                    TenantId = tenantId,
                    EnforceSecureBoot = (bool)metadataRow["EnforceSecureBoot"]
                });
            }

            if (result.Rows.Count == 0 && usbrImageName != null)
            {
                return null; // not found
            }

            if (result.Rows.Count == 1 && usbrImageName != null)
            {
                return metadataReturn[0];
            }

            return metadataReturn;
        }

        /// <summary>
        /// The dynamic list is converted to List&lt;UsbrImageMetadata&gt; at runtime when it is
        /// awaited here.
        /// </summary>
        public async Task<List<UsbrImageMetadata>> GetImageMetadataAsync(Guid tenantId) => await GetUsbrImageMetadataAsync(tenantId);
            

        public async Task<UsbrImageMetadata> GetImageMetadataByIdAsync(Guid tenantId, int usbrImageId) =>
            await GetUsbrImageMetadataAsync(tenantId, usbrImageId);

        public async Task<UsbrImageMetadata> GetImageMetadataByNameAsync(Guid tenantId, string usbrImageName) =>
            await GetUsbrImageMetadataByNameAsync(tenantId, usbrImageName);
            

        /// <summary>
        /// Sends only the id, name, description and secure-boot flag; size and hash are not sent,
        /// but they are read back from the returned row. The passed-in object is modified in place
        /// and returned.
        /// </summary>
        public async Task<UsbrImageMetadata> UpdateImageMetadataByIdAsync(Guid tenantId,UsbrImageMetadata imageMetadata)
        {
            DataTable result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspUpdateMetadata, null, new List<SqlParameter>()
            {
                new SqlParameter("@TenantId", tenantId),
                new SqlParameter("@UsbrImageId", imageMetadata.UsbrImageId) { SqlDbType = SqlDbType.Int },
                new SqlParameter("@FileName", imageMetadata.FileName),
                new SqlParameter("@Description", imageMetadata.FileDescription),
                new SqlParameter("@EnforceSecureBoot", imageMetadata.EnforceSecureBoot)
            });

            // Any row count other than exactly one is treated as not found and yields null.
            if (result.Rows.Count != 1)
            {
                return null; // not found
            }
            else
            {
                // The presence of a DbReturn column marks the stored procedure's error result, and
                // the ErrorMessage text in that row becomes the exception message.
                var dbError = result.Columns.Contains("DbReturn");

                if (dbError)
                {
                    // Hack to get ErrorMessage from return result for a better MeshCommander response and Integration tests
                    throw new Exception((string)result.Rows[0]["ErrorMessage"]);
                }
                else
                {
                    imageMetadata.UsbrImageId = (int)result.Rows[0]["UsbrImageId"];
                    imageMetadata.FileName = result.Rows[0]["FileName"].ToString();
                    imageMetadata.FileDescription = result.Rows[0]["Description"].ToString();
                    imageMetadata.FileBytes = (long)result.Rows[0]["Bytes"];
                    imageMetadata.FileHashString = MeshUtils.BytesToHex((byte[])result.Rows[0]["FileHash"]);
                    imageMetadata.LastUpdated = _dataCastUtils.ParseObjectToDateTimeWithUtcKind(result.Rows[0]["LastUpdate"]);
                    imageMetadata.TenantId = tenantId;
                    imageMetadata.EnforceSecureBoot = (bool)result.Rows[0]["EnforceSecureBoot"];
                    return imageMetadata;
                }
            }
        }

        public async Task<bool> DeleteImageMetadataByIdAsync(Guid tenantId, int usbrImageId)
        {
            DataTable result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspDeleteMetadata, null, new List<SqlParameter>()
            {
                new SqlParameter("@TenantId", tenantId),
                new SqlParameter("@UsbrImageId", usbrImageId) { SqlDbType = SqlDbType.Int },
            });

            // Uses the same DbReturn error convention as the update. Otherwise the Changes value
            // in the first row decides the result: true only when it equals 1, so both 0 and 2
            // give false.
            var dbError = result.Columns.Contains("DbReturn");

            if (dbError)
            {
                // Hack to get ErrorMessage from return result for a better MeshCommander response and Integration tests
                throw new Exception((string)result.Rows[0]["ErrorMessage"]);
            }
            else
            {
                return ((int)result.Rows[0]["Changes"] == 1) ? true : false;
            }

        }

        /// <summary>
        /// An image counts as existing when the id lookup returns a non-null item for this tenant.
        /// </summary>
        public async Task<bool> ImageIdAndTenantExistAsync(Guid tenantId, int usbrImageId) => (await GetImageMetadataByIdAsync(tenantId, usbrImageId) != null);

        public async Task<bool> IsFileNameUniquePerTenantAsync(Guid tenantId ,string fileName)
        {
            DataTable result = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspValidateUsbrFileNameUniqueness, null, new List<SqlParameter>()
            {
                new SqlParameter("@TenantId", tenantId),
                new SqlParameter("@FileName", fileName)
            });

            // The procedure returns an int flag, and Convert.ToBoolean maps 0 to false and any
            // nonzero value to true.
            return Convert.ToBoolean(result.Rows[0].Field<int>("isFileNameUnique"));
        }

        /// <summary>
        /// The fileType argument filters only the resumable upload query; the registered image
        /// total depends on the tenant alone.
        /// </summary>
        public async Task<long> GetStorageUsedByTenantAsync(Guid tenantId, FileUploadsRepository.FileTypes fileType)
        {
            DataTable usbrImagesBytes = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetStorageUsed, null, new List<SqlParameter>()
            {
                new SqlParameter("@TenantId", tenantId)
            });

            // This query runs after the first one has completed, not alongside it.
            DataTable resumableUploadsBytes = await _dbCoreWrapper.ExecuteDataTableSqlAsync(UspGetResumableUploadBytesByTenantId, null, new List<SqlParameter>()
            {
                new SqlParameter("@TenantId", tenantId),
                new SqlParameter("@FileType", (int)fileType)
            });

            long usbrImagesCurrentByteSize = 0;
            long wipResumableUploadsCurrentByteSize = 0;


            // Sum the bytes on already registered Usbr images
            if (!(usbrImagesBytes.Rows[0]["StorageUsed"] is DBNull))
            {
                // A DBNull sum, such as when the tenant has no images, leaves this total at 0
                // instead of failing the cast.
                usbrImagesCurrentByteSize = (long)usbrImagesBytes.Rows[0]["StorageUsed"];
            }

            
            // Sum the bytes on Wip resumable uploads
            if (!(resumableUploadsBytes.Rows[0]["StorageUsed"] is DBNull))
            {
                wipResumableUploadsCurrentByteSize = (long)resumableUploadsBytes.Rows[0]["StorageUsed"];
            }

            // Example: 1000 image bytes plus a DBNull upload sum returns 1000, and 1000 plus 500
            // returns 1500.
            return usbrImagesCurrentByteSize + wipResumableUploadsCurrentByteSize;
        }

        #region Private 
        private readonly IDBCoreWrapper _dbCoreWrapper;
        /// <summary>
        /// Created per instance rather than injected, and used only to parse the LastUpdate column.
        /// </summary>
        private readonly IDataCastUtils _dataCastUtils = new DataCastUtils();
        /// <summary>
        /// Procedure names passed as the first argument to ExecuteDataTableSqlAsync by the methods
        /// above.
        /// </summary>
        private const string UspInsertMetadata = "USP_InsertUsbrImages";
        private const string UspGetMetadata = "USP_GetUsbrImages";
        private const string UspGetMetadataByName = "USP_GetUsbrImageByName";
        private const string UspUpdateMetadata = "USP_UpdateUsbrImages";
        private const string UspDeleteMetadata = "USP_DeleteUsbrImages";
        private const string UspValidateUsbrFileNameUniqueness = "USP_ValidateUsbrFileNameUniquenessByFileNameTenantId";
        private const string UspGetStorageUsed = "USP_GetUsbrImagesBytesByTenantId";
        private const string UspGetResumableUploadBytesByTenantId = "USP_GetResumableUploadBytesByTenantId";
        #endregion
    }
}
