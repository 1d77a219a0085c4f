/*
 * Declares listing, lookup, import, deletion and conversion of AMT provisioning certificates,
 * mostly scoped by a CallerUserInfo.
 */
using System.Collections.Generic;
using MeshWebCore.WebApi.Helpers;
using MeshServersCommon.UserRoleSystem.Managers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IAmtProvisioningCertificatesRepository
    {
        List<AmtCertificate> GetAmtCertificates(CallerUserInfo callerInfo);
        AmtCertificate GetAmtCertificate(CallerUserInfo callerInfo, int amtCertificateId);
        AmtCertificate GetAmtCertificateByThumbprint(CallerUserInfo callerInfo, string thumbprint);
        /// <summary>
        /// Deletion is addressed by tenant Guid and certificate name, not by id, and reports a
        /// DeleteStatusEnum.
        /// </summary>
        DeleteStatusEnum DeleteAmtCertificate(System.Guid tenantId, string name);
        byte[] ConvertToCer(string pem, bool useMachineKey);

        /// <summary>
        /// The PFX import returns a list of certificates, and so does this general import, while
        /// the CER import returns a single certificate.
        /// </summary>
        List<AmtCertificate> ImportAmtCertificate(byte[] buffer, string certificateName, string pfxPassword, CallerUserInfo callerUserInfo);
        bool ExistAmtCertificateByName(string certName, System.Guid tenantId);
        List<AmtCertificate> ImportPfxCertificate(byte[] buffer, string name, string password, CallerUserInfo callerInfo);
        AmtCertificate ImportCerCertificate(byte[] buffer, string name, CallerUserInfo callerInfo);
    }
}
