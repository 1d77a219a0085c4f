/*
 * Per-endpoint AMT data keyed by raw endpoint id bytes: a TLS certificate hash to read and write,
 * an admin credential, connect info, related ids, and provisioning records. CopyProvisioningRecord
 * copies a record from an old id to a new one with an optional profile id and an
 * AmtProvisioningKeyState.
 */
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.Manageability.AMT.Provision;
using System.Collections.Generic;

namespace MeshServersCommon.code.DB.Repositories
{
    public interface IAmtDataRepository
    {
        string GetAmtTlsServerCertificateHash(byte[] endpointId);
        string GetAmtAdminCredential(byte[] endpointId);
        EndpointConnectInfo GetEndpointConnectInfo(byte[] endpointId);
        List<EndpointIds> GetEndpointIdsList(byte[] endpointId);
        void SetEndpointConnectTlsHash(byte[] endpointIdBytes, string hash);
        void CopyProvisioningRecord(byte[] oldEndpointId, byte[] newEndpointId, int? amtProfileId, AmtProvisioningKeyState amtSetupRecordState);
        bool HasProvisioningRecord(byte[] endpointId);
    }
}
