/*
 * Declares listing of the certificate authorities found in the domain.
 */
using MeshServersCommon.code.AD;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface ICertificateAuthorityRepository
    {
        List<CertificateAuthority> GetCertificateAuthoritiesInDomain();
    }
}
