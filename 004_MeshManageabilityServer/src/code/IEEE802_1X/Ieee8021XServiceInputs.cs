/*
 * Bundles the services and options an 802.1X service needs into one settable object: the firmware
 * manager, directory, cached certificates, CA and endpoint setup repository, a time provider, an
 * LDAP port and a renewal window in days. No property is checked or defaulted.
 */
using MeshServersCommon.code.CertificateManagement;
using MeshServersCommon.code.Manageability.AMT.Repositories;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public class Ieee8021XServiceInputs
    {
        public string ComputerNameAndId { get; set; }

        public int LdapPort { get; set; }

        public int Ieee8021XCertificateRenewalWindowDays { get; set; }

        public IAmt8021XManager Amt8021XManager { get; set; }

        public MeshServersCommon.code.AD.IActiveDirectoryService ActiveDirectoryService { get; set; }

        public ICachedDbCerts CachedDbCerts { get; set; }

        public ICertificationAuthorityService CertificationAuthorityService { get; set; }

        public IEndpointAmtSetupRepository EndpointAmtSetupRepository { get; set; }

        public MeshServersCommon.code.ITimeProvider TimeProvider { get; set; }
    }
}
