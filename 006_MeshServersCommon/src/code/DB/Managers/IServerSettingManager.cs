/*
 * Manager-level contract over ServerSettingTable records. It reads settings by int type or server
 * name, secure settings by name and type, and a single key's value within a server's settings. It
 * lists and hashes AMT provisioning certificates, and writes a server's JSON together with its
 * modification time. Most operations exist in both blocking and Task-returning forms.
 */
using MeshServersCommon.code.DB.Repositories;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeshServersCommon.code.DB.Managers
{
    public interface IServerSettingManager
    {
        Task<List<ServerSettingTable>> GetServerSettingsByType(int type);
        Task<ServerSettingTable> GetServerSettingsAsync(string serverName);
        /// <summary>
        /// isLoggingEnabled defaults to true when omitted.
        /// </summary>
        ServerSettingTable GetServerSettings(string serverName, bool isLoggingEnabled = true);
        string GetProvisioningAmtCertificateHash(string profile);
        List<string> GetProvisioningAmtCertificatesProfilesByTenantId(System.Guid tenantId);
        Task SetServerSettingsAsync(string serverName, string latestJson, System.DateTime lastModified);
        void SetServerSettings(string serverName, string latestJson, System.DateTime lastModified);
        Task<string> GetSettingKeyValueAsync(string serverName, string key);
        ServerSettingTable GetSecureSetting(string name, int type);
        Task<ServerSettingTable> GetSecureSettingAsync(string name, int type);
        string GetSettingKeyValue(string serverName, string key);
    }
}
