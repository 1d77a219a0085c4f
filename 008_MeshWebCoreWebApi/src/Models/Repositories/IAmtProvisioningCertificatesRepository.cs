/*
 * Declares storage and import of AMT provisioning certificates. Reads are scoped by CallerUserInfo
 * and look a certificate up by list, by integer id or by thumbprint string. Delete and the
 * existence check take a tenant Guid and a name instead. Imports take raw bytes and a name, plus a
 * password for PFX data.
 */
using System;
using System.Collections.Generic;
using System.Security;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability;
using MeshServersCommon.code.TcpStack;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshWebCore.WebApi.Helpers;
using System.IdentityModel.Tokens.Jwt;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAmtProvisioningCertificatesRepository
    {
        List<AmtCertificate> GetAmtCertificates(CallerUserInfo callerInfo);

        AmtCertificate GetAmtCertificate(CallerUserInfo callerInfo, int amtCertificateId);

        AmtCertificate GetAmtCertificateByThumbprint(CallerUserInfo callerInfo, string thumbprint);

        DeleteStatusEnum DeleteAmtCertificate(Guid tenantId, string name);
        /// <summary>
        /// Converts PEM text into CER bytes; useMachineKey is a flag passed through for the
        /// implementation to interpret.
        /// </summary>
        byte[] ConvertToCer(string pem, bool useMachineKey);

        /// <summary>
        /// Returns a list of certificates, whereas ImportCerCertificate returns a single
        /// certificate.
        /// </summary>
        List<AmtCertificate> ImportAmtCertificate(byte[] buffer, string certificateName, string pfxPassword,
            CallerUserInfo callerUserInfo);

        /// <summary>
        /// Check if an Amt Certificate exists.
        /// </summary>
        /// <param name="certName">Name of Certificate</param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        bool ExistAmtCertificateByName(string certName, Guid tenantId);

        List<AmtCertificate> ImportPfxCertificate(byte[] buffer,
            string name, string password, CallerUserInfo callerInfo);

        AmtCertificate ImportCerCertificate(byte[] buffer, String name, CallerUserInfo callerInfo);

    }
}
