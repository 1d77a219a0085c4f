/*
 * Certificate manager contract over tenant-scoped certificate records. It covers adding from
 * X509Certificate2 objects or a Certificate model, lookups by name, id or thumbprint, updates, and
 * deletions that report why a certificate was kept. GetCertificatesChains produces a nested string
 * map of chains, and that same shape is what DeleteCertificatesAndChain accepts.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.code.UserRoleSystem.Models;

namespace MeshServersCommon.UserRoleSystem.Managers
{
    /// <summary>
    /// Only NotDeleted is numbered explicitly. The others follow as 1, 2 and 3, so inserting a
    /// member mid-list renumbers every member after it.
    /// </summary>
    public enum DeleteStatusEnum
    {
        NotDeleted = 0,
        Deleted,
        NotDeletedProvisioned,
        NotDeletedChainMember,
    }
    public interface ICertificateManager
    {
        int AddCertificate(string name, X509Certificate2 x509Certificate2, X509Certificate2 cryptoCertificate, Guid tenantId, Guid userId);
        int AddCertificate(Certificate certificate, X509Certificate2 cryptoCertificate);
        bool DeleteCertificateByName(string name, Guid tenantId);


        /// <summary>
        /// The result says whether the certificate was removed, or which reason kept it, instead of
        /// a plain bool as DeleteCertificateByName returns.
        /// </summary>
        DeleteStatusEnum DeleteCertificate(string name, Guid tenantId, X509Certificate2 meshSettingCertificate);

        /// <summary>
        /// The chains argument has the same outer-key to inner string map shape that
        /// GetCertificatesChains returns.
        /// </summary>
        DeleteStatusEnum DeleteCertificatesAndChain(string name, Dictionary<string, Dictionary<string, string>> certificateChains, X509Certificate2 meshSettingCertificate, Guid tenantId);
        Certificate GetCertificateByName(string name, Guid tenantId);

        List<Certificate> GetCertificatesByTenantId(Guid tenantId);

        List<string> GetCertificateStringsByTenantId(Guid tenantId);
        Certificate GetCertificateById(int certificateId);
        Certificate GetCertificateByThumbprint(string thumbprint, Guid tenantId);

        int UpdateCertificate(Certificate certificate);

        /// <summary>
        /// getStrippedNames defaults to true when a caller omits it.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> GetCertificatesChains(Guid tenantId, bool getCommonName, bool getStrippedNames = true);

        List<CertificateInfo> GetCertInfoFromCerts(List<Certificate> certificates);

    }
}
