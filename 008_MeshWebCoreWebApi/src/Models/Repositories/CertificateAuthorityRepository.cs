/*
 * Lists the certificate authorities, with their templates and trusted roots, visible in the
 * domain. It logs any failure through MeshLogger and rethrows it.
 */
using System;
using System.Collections.Generic;
using MeshServersCommon;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.DB.Managers;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public class CertificateAuthorityRepository : ICertificateAuthorityRepository
    {
        public List<CertificateAuthority> GetCertificateAuthoritiesInDomain()
        {
            try
            {
                var caInfo = new CertificateAuthorityInfo(ServerSettingManager.Instance);
                return caInfo.GetCertificateAuthoritiesTemplatesAndTrustedRoots();
            }
            catch (Exception ex)
            {
                // The message and stack trace are logged before rethrowing, so the failure is
                // recorded even if the caller handles it.
                MeshLogger.Log(MeshLogger.Message.Exception,
                    $"Unexpected exception -Message: {ex.Message} StackTrace: {ex.StackTrace}","","",1,null);
                throw ex;
            }
        }
    }
}
