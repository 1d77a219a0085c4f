/*
 * Returns the domain's certificate authorities by calling CertificateAuthorityInfo with the shared
 * server settings. Any failure is logged as a warning with its message and stack trace, then
 * rethrown.
 */
using MeshServersCommon;
using MeshServersCommon.code.ServerSettings;

using System;
using System.Collections.Generic;

using MeshServersCommon.code.AD;
using MeshServersCommon.code.DB.Managers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    /// <summary>
    /// Certificate Authority Repository.
    /// </summary>
    public class CertificateAuthorityRepository : ICertificateAuthorityRepository
    {
        /// <inheritdoc />
        public List<CertificateAuthority> GetCertificateAuthoritiesInDomain()
        {
            try
            {
                // A new CertificateAuthorityInfo is built on each call, so nothing is cached
                // between requests.
                var caList = new CertificateAuthorityInfo(ServerSettingManager.Instance)
                    .GetCertificateAuthoritiesTemplatesAndTrustedRoots();
                return caList;
            }
            catch (Exception e)
            {
                MeshLogger.Log(
                    MeshLogger.Message.Warning,
                    $"Unexpected exception -Message: {e.Message} StackTrace: {e.StackTrace}");
                throw e;
            }
        }
    }
}
