/*
 * A settings row type and the repository that reads and writes rows by name and int type. The
 * repository has async and blocking forms and lists AMT provisioning certificate profiles, either
 * all or per tenant.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Repositories
{
    /// <summary>
    /// One settings row. Name and Type identify it, and the value can be carried as a string, an
    /// int, or both, together with when it was last changed.
    /// </summary>
    public struct ServerSettingTable
    {
        public string Name;
        /// <summary>
        /// A plain int, so any integer can be stored, not only the named SettingType values.
        /// </summary>
        public int Type;
        public string Value;
        public int ValueInt;
        public System.DateTime LastModified;
    }

    public interface IServerSettingRepository
    {
        Task<List<ServerSettingTable>> GetSettingByType(int type);
        Task<ServerSettingTable> GetSettingAsync(string name, int type);
        List<string> GetProvisioningAmtCertificatesProfiles();
        List<string> GetProvisioningAmtCertificatesProfilesByTenantId(System.Guid tenantId);
        Task SetSettingAsync(string name, int type, string valstr, int valint, System.DateTime lastModified);
        void SetSetting(string name, int type, string valStr, int valInt, System.DateTime lastModified);
        ServerSettingTable GetSetting(string name, int type);
    }
}
