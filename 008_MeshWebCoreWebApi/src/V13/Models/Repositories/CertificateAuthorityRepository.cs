/*
 * Lists the certificate authorities in the domain, with their templates and trusted roots, through
 * CertificateAuthorityInfo and the shared ServerSettingManager instance. Any exception is logged
 * with its message and stack trace and then rethrown.
 */
using MeshServersCommon;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.DB.Managers;
using System.Collections.Generic;
using System;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public class CertificateAuthorityRepository: ICertificateAuthorityRepository
    {
        public List<CertificateAuthority> GetCertificateAuthoritiesInDomain()
        {
            try
            {
                return new CertificateAuthorityInfo(ServerSettingManager.Instance).
                    GetCertificateAuthoritiesTemplatesAndTrustedRoots();
            }
            catch (Exception exc)
            {
                MeshLogger.Log(MeshLogger.Message.Exception, $"Unexpected exception -Message: {exc.Message} StackTrace: {exc.StackTrace}", "", "", 1, null);
                throw exc;
            }
        }
    }
}
