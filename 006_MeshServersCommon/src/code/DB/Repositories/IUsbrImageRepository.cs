/*
 * Reads a USBR image name by id, and lists every image name with its tenant.
 */
using System.Collections.Generic;
using System.Threading.Tasks;


namespace MeshServersCommon.code.DB.Repositories
{
    public struct UsbrImageNameAndTenantId
    {
        public string Name;
        /// <summary>
        /// Tenant id is held as a string here, not a Guid.
        /// </summary>
        public string TenantId;
    }

    public interface IUsbrImageRepository
    {
        Task<string> GetUsbrImageNameById(int usbrImageId);
        Task<List<UsbrImageNameAndTenantId>> GetUsbrImagesNameAndTenantId();
    }
}
