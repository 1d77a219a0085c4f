/*
 * Certificate data-access contract keyed by tenant, name or id. Every call returns an
 * OperationResult wrapper except GetCertificateById, which returns the Certificate model directly.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using System;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public interface ICertificatesRepository
    {
        OperationResult GetCertificatesByTenantId(Guid tenantId);
        OperationResult GetCertificates();
        OperationResult GetCertificateByName(string name, Guid tenantId);
        OperationResult AddCertificate(Certificate certificate);
        Certificate GetCertificateById(int certificateId);
        OperationResult DeleteCertificateByName(string name, Guid tenantId);
    }
}
