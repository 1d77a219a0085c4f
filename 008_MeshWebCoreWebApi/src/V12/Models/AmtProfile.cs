using MeshServersCommon.code;
using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// Response DTO for GET AMT Profiles.
    /// </summary>
    public class AmtProfile : AmtProfileNew
    {
        /// <summary>
        /// Primary Key
        /// </summary>
        [Required]
        public int AmtProfileId { get; set; }

        /// <summary>
        /// TenantID which this AMT profile belongs to.
        /// </summary>
        public string TenantId { get; set; }
    }

    /// <summary>
    /// DTO for POST/PUT AMT Profiles
    /// </summary>
    public class AmtProfileNew : IValidatableObject
    {
        /// <summary>
        /// AmtProfileSummary.Name allows a longer value because it holds the encoded form of this
        /// name.
        /// </summary>
        [Required]
        [MaxLength(32)]
        public string Name { get; set; }

        [Required]
        [MaxLength(1024)]
        public string Description { get; set; }

        /// <summary>
        /// This class "contains the information needed by the AMT Client Control Mode during the activation process. These values are programmed into AMT via the HAPI."
        /// </summary>
        [Required]
        public Power PowerPackageSettings { get; set; }

        /// <summary>
        /// This class contains the configurable data for the Local and Remote Management interfaces.
        /// </summary>
        [Required]
        public ManagementInterfaces ManagementInterfacesSettings { get; set; }

        /// <summary>
        /// This class contains the configurable data for FQDN (fully qualified domain name).
        /// </summary>
        [Required]
        public FQDNSettings FqdnSettings { get; set; }

        /// <summary>
        /// Specifies whether AMT should attempt to auto-solicit its network parameters via DHCP. The MEBx (MEI Enterprise BIOS Extension) display setting is On or Off.
        /// The WiFi interface is controlled separately in the WiFiConnection class.
        /// </summary>
        [Required]
        public IPSettings IpSettings { get; set; }

        /// <summary>
        /// This class "contains the information needed to for their corresponding wireless interfaces to connect to the network during the activation process."
        /// </summary>
        [Required]
        public WiFiConnection WiFiConnectionSettings { get; set; }


        /// <summary>
        /// Optional - This class "contains the information needed to for their corresponding wired (and wireless interfaces) to connect to the network during the activation process."
        /// </summary>
        public Wired802_1X Wired802_1XSettings { get; set; }

        /// <summary>
        /// Optional - This class is "used for configuring and saving AMT's CIRA connection attributes."
        /// </summary>
        public CIRASettings CIRASettings { get; set; }

        /// <summary>
        /// Select to use TLS.
        /// </summary>
        public MeshServersCommon.code.Globals.AmtTlsSetup TlsAuthType { get; set; } = MeshServersCommon.code.Globals.AmtTlsSetup.TlsNoAuth;

        /// <summary>
        /// Applied to CIRA proxy AccessInfo before the format-specific pattern runs.
        /// </summary>
        private const int MaxLengthFQDN = 255;
        /// <summary>
        /// Applied to CIRA proxy DNSSuffix, and equal to the upper bound in dnsSuffixFqdnValidator.
        /// </summary>
        private const int MaxDNSSuffixLength = 192;

        /// <summary>
        /// Validates CIRA Proxy Server
        /// </summary>
        /// <param name="validationContext"></param>
        /// <returns></returns>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Errors accumulate so that all of them are reported together. An empty list means the
            // profile is valid.
            List<ValidationResult> validationResults = new List<ValidationResult>();

            // Exactly one of TLS and the CIRA tunnel must be on. Null CIRASettings counts as
            // tunnel off. The > test assumes every TLS option has a larger enum value than NoTls.
            if (((TlsAuthType == MeshServersCommon.code.Globals.AmtTlsSetup.NoTLS) &&
                (this.CIRASettings == null || !this.CIRASettings.CIRATunnel)) ||
                ((TlsAuthType > MeshServersCommon.code.Globals.AmtTlsSetup.NoTLS) && // From here TlsAuthType > NoTls
                    (this.CIRASettings != null && this.CIRASettings.CIRATunnel))) // CIRA Tunnel must equal opposite. If TLS is Enabled -> CIRA Tunnel False
            {
                validationResults.Add(new ValidationResult("TLS and CIRA Tunnel cannot be simultaneously enabled / disabled"));
            }

            // Any exception here, such as from a null settings object, becomes a validation
            // message instead of propagating.
            try
            {
                if (this.PowerPackageSettings.PowerActiveOn == PowerPackageActiveState.AlwaysOnInAc &&
                    this.WiFiConnectionSettings.WiFiEnabledInPowerState == MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection.WirelessEnabledInPowerState.S0Only)
                {
                    validationResults.Add(new ValidationResult("Incompatible PowerPackageSettings and WiFiConnectionSettings, please review enabled power states"));
                }
            }
            catch (Exception ex)
            {
                validationResults.Add(new ValidationResult(ex.Message));
            }
            

            // Exactly one of DHCPEnabled and SharedStaticIp must be true.
            if ((this.IpSettings.DHCPEnabled && this.IpSettings.SharedStaticIp) ||
                (!this.IpSettings.DHCPEnabled && !this.IpSettings.SharedStaticIp))
            {
                validationResults.Add(new ValidationResult("DHCP and Static IP settings cannot be simoultaneously enabled / disabled"));
            }

            // The CIRA checks run only when CIRASettings is supplied.
            if (this.CIRASettings != null)
            {
                try
                {
                    // The domain suffix is checked only with the tunnel on and AlwaysUseCira
                    // false.
                    if (this.CIRASettings.CIRATunnel && this.CIRASettings.AlwaysUseCira == false)
                    {
                        // These literals equal CIRASettings.MaxDnsSuffixes and
                        // EnvironmentSuffixMaxLength, so keep the two in step.
                        CiraDomainSuffixValidationOperation ciraDomainSuffixOperation = new CiraDomainSuffixValidationOperation(5, 63);
                        ValidationResult validationResult = ciraDomainSuffixOperation.ValidateEnvironmentDetectionDomainSuffix(this.CIRASettings.EnvironmentDetectionDomainSuffix);
                        // ValidationResult.Success is null, so a null return means the suffix is
                        // valid.
                        if (validationResult != ValidationResult.Success)
                        {
                            validationResults.Add(validationResult);
                        }
                    }

                    // A null proxy list is skipped, and an empty list passes.
                    if (this.CIRASettings.CIRAProxies != null)
                    {
                        System.Text.RegularExpressions.Regex fqdnValidator = new System.Text.RegularExpressions.Regex("(?=^.{4,253}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\\.)+[a-zA-Z]{2,190}\\.?$)");
                        // Same label rules as fqdnValidator, with the total capped at 192
                        // characters.
                        System.Text.RegularExpressions.Regex dnsSuffixFqdnValidator = new System.Text.RegularExpressions.Regex("(?=^.{4,192}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\\.)+[a-zA-Z]{2,192}\\.?$)");
                        // Four dotted octets, each from 0 to 255.
                        System.Text.RegularExpressions.Regex ipv4Validator = new System.Text.RegularExpressions.Regex(@"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$");

                        foreach (CIRAProxy ciraProxy in this.CIRASettings.CIRAProxies)
                        {
                            // An enum property can hold any number of its underlying type, so only
                            // 3 and 201 pass here.
                            if (!Enum.IsDefined(typeof(CIRAProxy.AmtCiraProxyFormats), ciraProxy.InfoFormat))
                            {
                                validationResults.Add(new ValidationResult("Invalid CIRA proxy InfoFormat."));
                            }

                            // Rejects port 0. The upper bound matches the ushort maximum.
                            if (ciraProxy.Port == 0 || ciraProxy.Port > 65535)
                            {
                                validationResults.Add(new ValidationResult("Invalid CIRA proxy Port."));
                            }

                            // The null, blank and length checks run before any pattern. If
                            // InfoFormat is undefined, AccessInfo is not pattern-checked and only
                            // the InfoFormat error is reported.
                            bool validAccess = true;
                            if (String.IsNullOrWhiteSpace(ciraProxy.AccessInfo))
                            {
                                validAccess = false;
                            }
                            else if (ciraProxy.AccessInfo.Length > MaxLengthFQDN)
                            {
                                validAccess = false;
                            }
                            else
                            {
                                // Will only detect IPv4 and FQDN
                                switch (ciraProxy.InfoFormat)
                                {
                                    case CIRAProxy.AmtCiraProxyFormats.IPv4:
                                        if (!ipv4Validator.IsMatch(ciraProxy.AccessInfo))
                                        {
                                            validAccess = false;
                                        }
                                        break;
                                    case CIRAProxy.AmtCiraProxyFormats.FQDN:
                                        if (!fqdnValidator.IsMatch(ciraProxy.AccessInfo))
                                        {
                                            validAccess = false;
                                        }
                                        break;
                                }                                    
                            }

                            // Each proxy adds at most one AccessInfo error, whatever the cause.
                            // The messages do not say which proxy failed.
                            if (!validAccess)
                            {
                                validationResults.Add(new ValidationResult("Invalid CIRA proxy AccessInfo."));
                            }

                            // The null test must come first. Short-circuiting keeps a null from
                            // reaching IsMatch, which throws on null input.
                            if (ciraProxy.DNSSuffix == null || ciraProxy.DNSSuffix.Length > MaxDNSSuffixLength || ! dnsSuffixFqdnValidator.IsMatch(ciraProxy.DNSSuffix))
                            {
                                validationResults.Add(new ValidationResult("Invalid CIRA proxy DNSSuffix."));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    validationResults.Add(new ValidationResult(ex.Message));
                }

            }

            return validationResults;
        }
    }

    /// <summary>
    /// DTO for listing AMT Profiles
    /// </summary>
    public class AmtProfileSummary
    {
        [Required]
        public int AmtProfileId { get; set; }
        [Required]
        [MaxLength(32+400)] // Encrypted with Base32384 encoding, this value is not directly seen / type by the user.
        public string Name { get; set; }
        [Required]
        [MaxLength(1024)]
        public string Description { get; set; }
        [Required]
        public string TenantId { get; set; }
    }

    public class CertificateAuthoritySummary
    {
        /// <summary>
        /// Certificate Authority Fully Qualified Name. Used by EnterprisePkiAuthorityProperty
        /// <example><![CDATA[FQN, CA name] -> ca01.domain.example\CA (CA, optional): UseRemoteCaPolicyEnabled}]]></example>
        /// </summary>
        public string CAFullName { get; set; }

        /// <summary>
        /// Single CA can hold multiple Certificate Templates.
        /// Used by DesiredEnterprisePkiInformation.WorkItem.configDtls
        /// </summary>
        public List<string> CertificateTemplates { get; set; }

        /// <summary>
        /// Indicates if CA has no parent CA.
        /// </summary>
        public bool IsRoot { get; set; }
    }

    /// <summary>
    /// DTO for CIRA proxy server
    /// </summary>
    public class CIRAProxy
    {
        /// <summary>
        /// Represents the authentication information for connecting to the proxy server. This field is determined by the profile's fieldInfoFormat field which can be a domain name or an IP address.
        /// </summary>
        [Required]
        public string AccessInfo { get; set; }

        /// <summary>
        /// Variants supported: 3  = IPv4; 201  = FQDN
        /// Represents the meaning of the data in the proxy server's accessInfo field.
        /// </summary>
        [Required]
        public AmtCiraProxyFormats InfoFormat { get; set; }

        /// <summary>
        /// Represents the port on which the proxy server listens.
        /// </summary>
        [Required]
        public ushort Port { get; set; }

        /// <summary>
        /// Represents the environment detection domain suffix used for proxy connection validation. This shall be the same domain suffix used for environment detection.
        /// </summary>
        [Required]
        public string DNSSuffix { get; set; }

        /// <summary>
        /// AMT CIRA Proxy server formats supported
        /// </summary>
        public enum AmtCiraProxyFormats
        {
            /// <summary>
            /// These numbers are the values AMT expects, so they must not be renumbered.
            /// </summary>
            IPv4 = 3,
            FQDN = 201
        }
    }

    /// <summary>
    /// CIRA Settings for DTO
    /// </summary>
    public class CIRASettings
    {
        /// <summary>
        /// These are the same values Validate passes to CiraDomainSuffixValidationOperation.
        /// </summary>
        public const int EnvironmentSuffixMaxLength = 63;
        public const int MaxDnsSuffixes = 5;

        /// <summary>
        /// Represents whether or not a CIRA connection should be automatically attempted.
        /// </summary>
        public bool CIRATunnel;

        /// <summary>
        /// When true, Validate skips the environment detection suffix check.
        /// </summary>
        public bool AlwaysUseCira { get; set; }

        /// <summary>
        /// Represents a comma delimited list of up to 5 domain suffixes that are used by AMT for connection validation.
        /// </summary>
        [MaxLength(1024)] // Bigger max length to allow for DB Encryption
        public string EnvironmentDetectionDomainSuffix;

        /// <summary>
        /// Represents up to five lists of proxy servers that AMT will use in trying to establish a network connection.
        /// </summary>
        public List<CIRAProxy> CIRAProxies;
    }


    /// <summary>
    /// Configuration for Settings -> Endpoint Groups -> Edit Export Profile -> "Assign Endpoint Groups" Part 2.
    /// Uses an AMT profile to assign it to more than 1 Endpoint Group(s).
    /// </summary>
    public class AmtProfileToEndpointGroupsAssignments
    {
        /// <summary>
        /// The list starts empty, so an instance that is never filled serializes an empty list
        /// rather than null.
        /// </summary>
        public AmtProfileToEndpointGroupsAssignments()
        {
            AccessibleEndpointGroups = new List<AccessibleEndpointGroup>();
        }
        [Required]
        public int EndpointGroupCount { get; set; }
        [Required]
        public List<AccessibleEndpointGroup> AccessibleEndpointGroups { get; set; }
    }

    /// <summary>
    /// Contains the EndpointGroupId and Name for Endpoint Groups accessible by the user.
    /// </summary>
    public class AccessibleEndpointGroup
    {
        [Required]
        public string EndpointGroupId { get; set; }
        [Required]
        public string Name { get; set; }
    }

    /// <summary>
    /// Configurable data for Client FQDN.
    /// </summary>
    public class FQDNSettings
    {
        /// <summary>
        /// This value defines the source for the FQDN to be used by the device. 
        /// </summary>
        public FQDNSource FqdnSource { get; set; }
    }
    public class IEEE8021x_Settings
    {
        /// <summary>
        /// The values are 0 and 2 and are not contiguous, so never derive a value by position.
        /// </summary>
        public enum _8021x_Protocol : ushort
        {
            EAP_TLS = 0,
            EAP_PEAP_MSCHAP_V2 = 2
        }

        public ProfileEnabledState Enabled { get; set; }
        public ServerCertificateNameComparison ServerCertificateNameComparisonOption { get; set; }

        /// <summary>
        /// Max value specified in AMT Integrator Guide v18.
        /// </summary>
        [MaxLength(80)]
        public string ServerCertificateName { get; set; }

        [Required]
        public _8021x_Protocol AuthenticationProtocol { get; set; }

        /// <summary>
        /// Max value specified in AMT Integrator Guide v18.
        /// </summary>
        [Range(0, 86400)]
        public int PXETimeoutInSeconds { get; set; }

        /// <summary>
        /// Indicates whether available in S0 or not.
        /// </summary>
        public bool AvailableInS0 { get; set; }

        public ADIntegrationOptions ADIntegrationSettings { get; set; }
        public ClientAuthenticationOptions ClientAuthenticationSettings { get; set; }
        public RootCertificateOptions RootCertificateSettings { get; set; } // Used only with EAP-TLS
    }

    public class ADIntegrationOptions
    {
        /// <summary>
        /// Should not be empty when AD Integration is enabled
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string OrganizationUnit { get; set; }
        public List<string> SecurityGroups { get; set; } // Up to 5 Security Groups
    }
}
