using System.Collections.Generic;
using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    /// <summary>
    /// Where the 802.1X client certificate of a profile comes from and which names it carries.
    /// Path is the CA name for a CA-issued certificate or the thumbprint of a stored one.
    /// </summary>
    public class ClientCertificateProfile
    {
        public CertificateSource Source { get; set; }
        public string Path { get; set; }
        public string Template { get; set; }
        public HashSet<CommonNameTypes> CommonNames { get; set; }
        public CommonNamesSource CommonNamesSource { get; set; }
        public CommonNameTypes DesignatedSubject { get; set; }
    }
}
