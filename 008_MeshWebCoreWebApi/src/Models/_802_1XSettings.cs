using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace MeshWebCore.WebApi.Models
{
    public class _802_1XSetupDTO
    {
        public int SetupId { get; set; }

        [Required]
        [MaxLength(32)]
        public string SetupName { get; set; }

        [Required]
        public IEEE8021x_Settings Data { get; set; }
        /// <summary>
        /// This is a public field, not a property; Newtonsoft.Json still reads and writes it.
        /// </summary>
        public Guid TenantId;
    }

    public class _802_1XSetupSummary
    {
        public int SetupId { get; set; }
        public string SetupName { get; set; }
        /// <summary>
        /// Tenant id is text here, while the setup DTO carries a Guid.
        /// </summary>
        public string TenantId { get; set; }
    }

    public class CertificateAuthoritySummary
    {
        public string CAFullName { get; set; }
        public List<string> CertificateTemplates { get; set; }
        public bool IsRoot { get; set; }
    }

    public class Proxy
    {
        // From AMT docs (p.67): Information Format: convey the Access Information specified in field (3). 
        // Where (3) = 3: IPv4 address, (3) = 201: NT-domain-style name.
        [Required]
        public AmtProxyFormats InfoFormat { get; set; }

        /// <summary>
        /// The values are the format codes 3 and 201 given in the comment above, so renumbering
        /// changes what is sent.
        /// </summary>
        public enum AmtProxyFormats { IPv4 = 3, FQDN = 201 }

        // The IPv4 address or an internet domain name of the destination (using format specified in form (3)) 
        // to be contacted for authentication.
        [Required]
        public string AccessInfo { get; set; }

        // Specifies the TCP port to use for authentication.
        [Required]
        public ushort Port { get; set; }

        // This parameter is used with a destination access form 201 NT-domain-style. 
        // It includes any preceding segments of an adjacently concatenated fully qualified name.
        [Required]
        public string DNSSuffix { get; set; }
    }

    /// <summary>
    /// PXETimeoutInSeconds may range from 0 to 86400, that is 24 × 60 × 60 seconds or one day. Only
    /// AuthenticationProtocol is required; the option objects may be left null.
    /// </summary>
    public class IEEE8021x_Settings
    {
        // General AMT 802.1x Options
        public IEEE8021xSettings.ProfileEnabledState Enabled { get; set; }

        // Server Certificate Name Comparison Option
        public IEEE8021xSettings.ServerCertificateNameComparison ServerCertificateNameComparisonOption { get; set; }

        [MaxLength(80)]
        public string ServerCertificateName { get; set; }

        [Required]
        public _8021x_Protocol AuthenticationProtocol { get; set; }
        /// <summary>
        /// The values are fixed at 0 and 2, and 1 is not defined. The underlying type is ushort.
        /// </summary>
        public enum _8021x_Protocol : ushort { EAP_TLS = 0, EAP_PEAP_MSCHAP_V2 = 2 }

        // PXE Timeout (secs)
        [Range(0, 24 * 60 * 60)]
        public int PXETimeoutInSeconds { get; set; }
        public bool AvailableInS0 { get; set; }

        //802.1x Active Directory Option
        public ADIntegrationOptions ADIntegrationSettings { get; set; }

        // Client Authentication Option
        public ClientAuthenticationOptions ClientAuthenticationSettings { get; set; }

        // Root Certificate Option
        public RootCertificateOptions RootCertificateSettings { get; set; }
    }

    public class ADIntegrationOptions
    {
        [MaxLength(255)]
        public string OrganizationUnit { get; set; }

        public List<string> SecurityGroups { get; set; }
    }

    public class ClientAuthenticationOptions
    {
        /// <summary>
        /// This defaults to a new instance, so Required passes when the JSON omits it.
        /// </summary>
        [Required]
        public ClientCertificateOptions ClientCertificateSettings { get; set; } = new ClientCertificateOptions();

        public IEEE8021xSettings.CommonNamesSource CommonNamesOption { get; set; }

        /// <summary>
        /// This is a set, so repeated name types collapse to one entry.
        /// </summary>
        public HashSet<IEEE8021xSettings.CommonNameTypes> CommonNames { get; set; }

        /// <summary>
        /// When not supplied, this is the DNS FQDN.
        /// </summary>
        public IEEE8021xSettings.CommonNameTypes DesignatedSubjectCN { get; set; } = IEEE8021xSettings.CommonNameTypes.DNSFQDN;
    }

    /// <summary>
    /// A thumbprint, when present, must be exactly 40 characters. A null thumbprint passes because
    /// the length attributes skip null values.
    /// </summary>
    public class ClientCertificateOptions
    {
        [Required]
        public IEEE8021xSettings.CertificateSource Source { get; set; }

        /// <summary>
        /// ProvisioningCertRef or client certificate thumbprint (cs/div tags) or AMT client certificate id (opts tag) 
        /// </summary>
        [MinLength(40)]
        [MaxLength(40)]
        public string Thumbprint { get; set; }

        /// <summary>
        /// MS network certificate authority name
        /// </summary>
        [MaxLength(255)]
        public string CAName { get; set; }

        /// <summary>
        ///  MS certificate template name
        /// </summary>
        [MaxLength(255)]
        public string Template { get; set; }
    }

    /// <summary>
    /// The same 40-character thumbprint rule applies here as in ClientCertificateOptions.
    /// </summary>
    public class RootCertificateOptions
    {
        [Required]
        public IEEE8021xSettings.CertificateSource Source { get; set; }

        /// <summary>
        /// root certificate thumbprint (cs/div tags)
        /// </summary>
        [MinLength(40)]
        [MaxLength(40)]
        public string Thumbprint { get; set; }

        /// <summary>
        /// MS network certificate authority name
        /// </summary>
        [MaxLength(255)]
        public string CAName { get; set; }
    }
}
