/*
 * Declares one query that lists the certificate authorities found in the domain.
 */
using MeshServersCommon.code.AD;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface ICertificateAuthorityRepository
    {
        List<CertificateAuthority> GetCertificateAuthoritiesInDomain();

    }
}
