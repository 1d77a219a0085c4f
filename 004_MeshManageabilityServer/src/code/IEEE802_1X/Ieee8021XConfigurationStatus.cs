using MeshServersCommon.code.Manageability.AMT.Model;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// What the current 802.1X configuration attempt changed, so that RollBack undoes only that:
    /// a client certificate requested from a CA, certificates added to firmware (with the cache
    /// keys they were stored under) and, for wired setups, the wired settings.
    /// </summary>
    public class Ieee8021XConfigurationStatus
    {
        public bool IsWired { get; set; }
        public bool IsClientCertRequested { get; set; }
        public bool IsRootCertAddedInFw { get; set; }
        public bool IsClientCertAddedInFw { get; set; }
        public string RootCertKey { get; set; }
        public int ClientCertKey { get; set; }
        public Amt8021XCertificateSet CurrentCertificateSet { get; set; }
    }
}
