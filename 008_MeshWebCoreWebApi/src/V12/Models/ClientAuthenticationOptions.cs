/*
 * Client authentication settings. CommonNames is a HashSet, so duplicates collapse. Certificate
 * settings start as a new instance, and DesignatedSubjectCN defaults to DNSFQDN.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;


    public class ClientAuthenticationOptions
    {
        public CommonNamesSource CommonNamesOption { get; set; }

        public HashSet<CommonNameTypes> CommonNames { get; set; }

        [Required]
        public ClientCertificateOptions ClientCertificateSettings { get; set; } = new ClientCertificateOptions();

        public CommonNameTypes DesignatedSubjectCN { get; set; } = CommonNameTypes.DNSFQDN;
    }
}
