/*
 * Reads Usbr image data through two stored procedures called on the static MeshDatabase, with no
 * injected database dependency. One looks up a single image's file name by id; the other lists
 * every image's file name together with its tenant id, both as strings.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Repositories
{
    public class UsbrImageRepository : IUsbrImageRepository
    {
        private const string GetUsbrImageNameByIdSp = "[dbo].[USP_GetUsbrImagesNameById]";
        private const string GetUsbrImagesNameAndTenantIdSp = "[dbo].[USP_GetUsbrImagesNameAndTenantId]";

        /// <summary>
        /// Uses only the first row's FileName and returns null when the procedure yields no rows.
        /// </summary>
        public async Task<string> GetUsbrImageNameById(int usbrImageId)
        {
            string usbrImageName = null;

            using (var dbResultTable = await MeshDatabase.ExecuteDataTableSqlAsync(GetUsbrImageNameByIdSp,
                    parameters: new List<SqlParameter>
                    {
                        new SqlParameter("@UsbrImageId", usbrImageId)
                    }))
            {
                if (dbResultTable.Rows.Count > 0)
                {
                    usbrImageName = dbResultTable.Rows[0]["FileName"].ToString();
                }
            }

            return usbrImageName;
        }

        /// <summary>
        /// An empty result gives an empty list. TenantId is turned into its string form, not parsed
        /// into a Guid.
        /// </summary>
        public async Task<List<UsbrImageNameAndTenantId>> GetUsbrImagesNameAndTenantId()
        {
            List<UsbrImageNameAndTenantId> usbrImages = new List<UsbrImageNameAndTenantId>();

            using (var dbResultTable = await MeshDatabase.ExecuteDataTableSqlAsync(GetUsbrImagesNameAndTenantIdSp))
            {
                if (dbResultTable.Rows.Count > 0)
                {
                    usbrImages.AddRange(dbResultTable.Rows.Cast<System.Data.DataRow>().Select(dataRow => new UsbrImageNameAndTenantId
                    {
                        Name = dataRow["FileName"].ToString(),
                        TenantId = dataRow["TenantId"].ToString()
                    }));
                }
            }

            return usbrImages;
        }
    }
}
