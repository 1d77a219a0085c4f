/*
 * Declares tenant-scoped reading, deleting and importing of AMT certificates. Reads take the
 * caller's info, and imports take raw file bytes and a name, with PFX imports also taking a
 * password.
 */
using MeshServersCommon.code;
using MeshServersCommon.code.DB;
using MeshServersCommon.UserRoleSystem.Managers;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAmtProvisioningCertificatesRepository
    {
        List<AmtCertificate> GetAmtCertificates(Helpers.CallerUserInfo callerInfo);
        AmtCertificate GetAmtCertificate(Helpers.CallerUserInfo callerInfo, int amtCertificateId);
        AmtCertificate GetAmtCertificateByThumbprint(Helpers.CallerUserInfo callerInfo, string thumbprint);
        /// <summary>
        /// Deletion goes by tenant id and certificate name, not by certificate id, and reports a
        /// DeleteStatusEnum.
        /// </summary>
        DeleteStatusEnum DeleteAmtCertificate(Guid tenantId, string name);
        byte[] ConvertToCer(string pem, bool useMachineKey);
        /// <summary>
        /// PFX-style imports return a list because one PFX file can carry several certificates,
        /// while ImportCerCertificate returns a single one.
        /// </summary>
        List<AmtCertificate> ImportAmtCertificate(byte[] buffer, string certificateName, string pfxPassword, Helpers.CallerUserInfo callerUserInfo);
        bool ExistAmtCertificateByName(string certName, Guid tenantId);
        List<AmtCertificate> ImportPfxCertificate(byte[] buffer, string name, string password, Helpers.CallerUserInfo callerInfo);
        AmtCertificate ImportCerCertificate(byte[] buffer, string name, Helpers.CallerUserInfo callerInfo);
    }
}
