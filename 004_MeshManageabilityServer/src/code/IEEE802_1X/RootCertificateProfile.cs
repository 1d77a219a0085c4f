using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// Where the 802.1X root certificate of a profile comes from. Path is the CA name or the
    /// thumbprint of a stored certificate, and keys the root certificates already put in firmware.
    /// </summary>
    public class RootCertificateProfile
    {
        public CertificateSource Source { get; set; }
        public string Path { get; set; }
    }
}
