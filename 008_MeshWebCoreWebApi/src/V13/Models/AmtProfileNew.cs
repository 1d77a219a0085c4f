/*
 * Defines the V13 web API models for AMT profiles, Wi-Fi setups, AMT setups and audit events.
 * Data-annotation attributes enforce per-field limits, and IValidatableObject methods check rules
 * that span several fields. AmtProfileNew.Validate runs its cross-field checks in a fixed order;
 * each helper appends to and returns the same results list, and any exception thrown along the way
 * becomes one more error message. ValidateIP, ValidateMask and PrintableASCII are custom
 * attributes applied to IPSettings and WifiSetupNew properties. ManagementInterfaces keeps a
 * derived redirection state in step with SOLEnabled and IDEREnabled through their setters.
 */
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Provision;
using MeshWebCore.Common;
using MeshWebCore.WebApi.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;

namespace MeshWebCore.WebApi.V13.Models
{
    /// <summary>
    /// Incoming AMT profile. Attributes cover single fields, and Validate adds the rules that
    /// depend on several settings objects at once.
    /// </summary>
    public class AmtProfileNew : IValidatableObject
    {
        [Required]
        [MaxLength(32)]
        public string Name { get; set; }

        [Required]
        [MaxLength(1024)]
        public string Description { get; set; }

        [Required]
        public Power PowerPackageSettings { get; set; }

        [Required]
        public ManagementInterfaces ManagementInterfacesSettings { get; set; }

        [Required]
        public FQDNSettings FqdnSettings { get; set; }

        [Required]
        public IPSettings IpSettings { get; set; }

        [Required]
        public WiFiConnection WiFiConnectionSettings { get; set; }

        public Wired802_1X Wired802_1XSettings { get; set; }

        public CIRASettings CIRASettings { get; set; }

        public List<Proxy> Proxies { get; set; }

        /// <summary>
        /// Upper bound on proxy AccessInfo length, checked before any regex so an overlong string
        /// is rejected without matching.
        /// </summary>
        private const int MaxLengthFQDN = 255;
        /// <summary>
        /// Upper bound on proxy DNSSuffix length. The suffix regex also caps the whole string at
        /// 192 characters.
        /// </summary>
        private const int MaxDNSSuffixLength = 192;
        /// <summary>
        /// Match timeout in milliseconds for every regex built below. If a match runs past it,
        /// RegexMatchTimeoutException is thrown, and the catch in Validate turns it into a message.
        /// </summary>
        private const int RegexTimeoutInMSec = 10000;

        /// <summary>
        /// Results appear in check order: TLS/CIRA, power versus Wi-Fi, DHCP versus static IP, CIRA
        /// suffixes, then proxies. A null required object such as PowerPackageSettings throws here.
        /// The catch then adds that exception's message and keeps any results already collected.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();

            try
            {
                results = ValidateCommunicationType(results);

                // Validate Power & WiFi settings
                if ((PowerPackageSettings.PowerActiveOn == PowerPackageActiveState.AlwaysOnInAc) && (WiFiConnectionSettings.WiFiEnabledInPowerState == MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection.WirelessEnabledInPowerState.S0Only))
                {
                    // Only the pairing of an always-on-in-AC power package with Wi-Fi enabled in
                    // S0 only is rejected. Every other combination passes.
                    results.Add(new ValidationResult("Incompatible PowerPackageSettings and WiFiConnectionSettings, please review enabled power states"));
                }

                // validate SharedStaticIp setting with DHCPEnabled Setting. IpSetting is required
                if ((IpSettings.DHCPEnabled && IpSettings.SharedStaticIp) || (!IpSettings.DHCPEnabled && !IpSettings.SharedStaticIp))
                {
                    // The condition is an exclusive-or test: exactly one of DHCPEnabled and
                    // SharedStaticIp must be true. The IPSettings defaults (DHCP true, shared
                    // static false) pass.
                    results.Add(new ValidationResult("DHCP and Static IP settings cannot be simultaneously enabled / disabled"));
                }

                results = ValidateCiraSettings(results);

                results = ValidateProxies(results);
            }
            catch (Exception ex)
            {
                results.Add(new ValidationResult(ex.Message));
            }

            return results;
        }

        /// <summary>
        /// Requires exactly one of TLS or a CIRA tunnel. NoTLS needs CIRATunnel true, and any
        /// TlsAuthType above NoTLS needs CIRA off or absent. Examples: the default TlsNoAuth with
        /// CIRASettings null passes, NoTLS with CIRASettings null fails, and TlsNoAuth with
        /// CIRATunnel true fails.
        /// </summary>
        private List<ValidationResult> ValidateCommunicationType(List<ValidationResult> results)
        {
            var invalidTlsConfiguration = (TlsAuthType == MeshServersCommon.code.Globals.AmtTlsSetup.NoTLS
                            && (CIRASettings == null || CIRASettings.CIRATunnel == false));

            // The > comparison relies on the enum's numeric order, so every value above NoTLS
            // counts as TLS enabled.
            var invalidCiraConfiguration = (TlsAuthType > MeshServersCommon.code.Globals.AmtTlsSetup.NoTLS
                && (CIRASettings != null && CIRASettings.CIRATunnel == true));

            if (invalidTlsConfiguration || invalidCiraConfiguration)
            {
                results.Add(new ValidationResult("TLS and CIRA Tunnel cannot be simultaneously enabled / disabled"));
            }

            return results;
        }

        /// <summary>
        /// The environment detection suffix is checked only when a CIRA tunnel is on and
        /// AlwaysUseCira is off. Otherwise the list comes back unchanged.
        /// </summary>
        private List<ValidationResult> ValidateCiraSettings(List<ValidationResult> results)
        {
            if (this.CIRASettings == null || this.CIRASettings.CIRATunnel == false || this.CIRASettings.AlwaysUseCira) return results;

            // The limits come from the CIRASettings constants: at most 5 suffixes, each up to 63
            // characters.
            var validationOperation = new CiraDomainSuffixValidationOperation(CIRASettings.MaxDnsSuffixes, CIRASettings.EnvironmentSuffixMaxLength);

            var suffixValidation = validationOperation.ValidateEnvironmentDetectionDomainSuffix(this.CIRASettings.EnvironmentDetectionDomainSuffix);

            // Any result other than ValidationResult.Success is added as is, so its message
            // reaches the caller unchanged.
            if (suffixValidation != ValidationResult.Success)
            {
                results.Add(suffixValidation);
            }

            return results;
        }

        /// <summary>
        /// Runs four checks per proxy, so one entry can add up to four errors. One duplicate check
        /// over the whole list follows.
        /// </summary>
        private List<ValidationResult> ValidateProxies(List<ValidationResult> results)
        {
            // If there are no proxy users in the profile, then proxies = null.  Just return.
            if (this.Proxies == null) return results;

            // Make sure the proxy entries are legit
            foreach (var proxy in this.Proxies)
            {
                // Enum.IsDefined catches numbers that deserialize into AmtProxyFormats without
                // being one of its two named members.
                if (!Enum.IsDefined(typeof(Proxy.AmtProxyFormats), proxy.InfoFormat))
                {
                    results.Add(new ValidationResult("Invalid proxy InfoFormat."));
                }

                if (!CheckPortInProxy(proxy))
                {
                    results.Add(new ValidationResult("Invalid proxy Port."));
                }

                if (!CheckAccessInfoInProxy(proxy))
                {
                    results.Add(new ValidationResult("Invalid proxy AccessInfo."));
                }

                if (!CheckDnsSuffixInProxy(proxy))
                {
                    results.Add(new ValidationResult("Invalid proxy DNSSuffix."));
                }
            }

            // Make sure there are no duplicate entries
            var duplicateEntries = Proxies.GroupBy(proxy => proxy.AccessInfo)
            .Where(entry => entry.Count() > 1)
            .Select(entry => entry.Key).ToArray();

            // Grouping uses default string equality, so duplicates are exact, case-sensitive
            // matches. Example: AccessInfo values a.com, b.com, a.com produce the message
            // "Duplicate AccessInfo values: a.com".
            var duplicateEntriesList = (duplicateEntries.Length != 0) ? String.Join(",", duplicateEntries) : String.Empty;

            if (!string.IsNullOrEmpty(duplicateEntriesList))
            {
                results.Add(new ValidationResult("Duplicate AccessInfo values: " + duplicateEntriesList));
            }

            return results;
        }

        /// <summary>
        /// Required on Port cannot reject a missing port, because a ushort defaults to 0 rather
        /// than null. This check is what catches that case.
        /// </summary>
        private static bool CheckPortInProxy(Proxy proxy)
        {
            // Make sure the port is between 1 and ushort.MaxValue.  Port property is already used to make sure it is ushort in the model.
            return proxy.Port > 0;
        }

        /// <summary>
        /// Checks run cheapest first: blank, then length, then the regex for the declared format.
        /// An InfoFormat other than IPv4 or FQDN reaches the final true, because ValidateProxies
        /// already reports it separately. Both regexes are built anew on every call.
        /// </summary>
        private static bool CheckAccessInfoInProxy(Proxy proxy)
        {
            var regexFQDN = new Regex(@"(?=^.{4,253}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\.)+[a-zA-Z]{2,190}\.?$)", RegexOptions.None, TimeSpan.FromMilliseconds(RegexTimeoutInMSec));
            var regexIPv4 = new Regex(@"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$", RegexOptions.None, TimeSpan.FromMilliseconds(RegexTimeoutInMSec));

            if (string.IsNullOrWhiteSpace(proxy.AccessInfo))
            {
                return false;
            }

            if (proxy.AccessInfo.Length > MaxLengthFQDN)
            {
                return false;
            }

            if (proxy.InfoFormat == Proxy.AmtProxyFormats.IPv4 && !regexIPv4.IsMatch(proxy.AccessInfo))
            {
                return false;
            }

            if (proxy.InfoFormat == Proxy.AmtProxyFormats.FQDN && !regexFQDN.IsMatch(proxy.AccessInfo))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A DNS suffix is mandatory and uses the same label rules as the FQDN pattern. Its length
        /// is capped at 192 both by MaxDNSSuffixLength and inside the regex. At least one dot is
        /// needed, so corp.local passes and a bare corp fails.
        /// </summary>
        private static bool CheckDnsSuffixInProxy(Proxy proxy)
        {
            var regexFQDN = new Regex(@"(?=^.{4,192}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\.)+[a-zA-Z]{2,192}\.?$)", RegexOptions.None, TimeSpan.FromMilliseconds(RegexTimeoutInMSec));

            return proxy.DNSSuffix != null
                && proxy.DNSSuffix.Length <= MaxDNSSuffixLength
                && regexFQDN.IsMatch(proxy.DNSSuffix);
        }

        /// <summary>
        /// Defaults to TlsNoAuth. A profile that omits it therefore counts as TLS enabled in
        /// ValidateCommunicationType and must leave the CIRA tunnel off.
        /// </summary>
        public MeshServersCommon.code.Globals.AmtTlsSetup TlsAuthType { get; set; } = MeshServersCommon.code.Globals.AmtTlsSetup.TlsNoAuth;
    }

    /// <summary>
    /// Short view of a stored profile: its identifier, name, description and owning tenant.
    /// </summary>
    public class AmtProfileSummary
    {
        [Required]
        public Int32 AmtProfileId { get; set; }

        [Required]
        [MaxLength(434)]
        public string Name { get; set; }

        [Required]
        [MaxLength(1024)]
        public string Description { get; set; }

        [Required]
        public string TenantId { get; set; }

    }

    public class CertificateAuthoritySummary
    {
        public string CAFullName { get; set; }

        public List<string> CertificateTemplates { get; set; }

        public bool IsRoot { get; set; }

    }

    /// <summary>
    /// Read by ValidateCommunicationType and ValidateCiraSettings. CIRATunnel and
    /// EnvironmentDetectionDomainSuffix are public fields, not properties.
    /// </summary>
    public class CIRASettings
    {
        public bool CIRATunnel;

        public bool AlwaysUseCira { get; set; }

        /// <summary>
        /// This constant and MaxDnsSuffixes are the limits handed to
        /// CiraDomainSuffixValidationOperation.
        /// </summary>
        public const int EnvironmentSuffixMaxLength = 63;
        public const int MaxDnsSuffixes = 5;

        [MaxLength(1024)]
        public string EnvironmentDetectionDomainSuffix;
    }

    public class AmtProfileToEndpointGroupsAssignments
    {
        /// <summary>
        /// Starts with an empty list, so AccessibleEndpointGroups is non-null even when only the
        /// count is set.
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

    public class AccessibleEndpointGroup
    {
        [Required]
        public string EndpointGroupId { get; set; }

        [Required]
        public string Name { get; set; }
    }
    public class FQDNSettings
    {
        public FQDNSource FqdnSource { get; set; }
    }
    public class IEEE8021x_Settings
    {
        public ProfileEnabledState Enabled { get; set; }
        public ServerCertificateNameComparison ServerCertificateNameComparisonOption { get; set; }
        [MaxLength(80)]
        public string ServerCertificateName { get; set; }
        [Required]
        public _8021x_Protocol AuthenticationProtocol { get; set; }
        /// <summary>
        /// Allows 0 through 86400, a full day in seconds.
        /// </summary>
        [Range(0, 86400)]
        public int PXETimeoutInSeconds { get; set; }
        public bool AvailableInS0 { get; set; }
        public ADIntegrationOptions ADIntegrationSettings { get; set; }
        public ClientAuthenticationOptions ClientAuthenticationSettings { get; set; }
        public RootCertificateOptions RootCertificateSettings { get; set; }
        /// <summary>
        /// Stored as ushort, with only the two listed values named.
        /// </summary>
        public enum _8021x_Protocol : ushort
        {
            EAP_TLS = 0,
            EAP_PEAP_MSCHAP_V2 = 2,
        }
    }
    public class ADIntegrationOptions
    {
        [Required]
        [MaxLength(255)]
        public string OrganizationUnit { get; set; }
        public List<string> SecurityGroups { get; set; }
    }
    public class ClientAuthenticationOptions
    {
        public CommonNamesSource CommonNamesOption { get; set; }
        /// <summary>
        /// A set, so a repeated name type is kept once.
        /// </summary>
        public HashSet<CommonNameTypes> CommonNames { get; set; }
        /// <summary>
        /// Initialized to a fresh instance so Required passes when the input omits it.
        /// DesignatedSubjectCN likewise defaults to DNSFQDN.
        /// </summary>
        [Required]
        public ClientCertificateOptions ClientCertificateSettings { get; set; } = new ClientCertificateOptions();
        public CommonNameTypes DesignatedSubjectCN { get; set; } = CommonNameTypes.DNSFQDN;
    }
    public class ClientCertificateOptions
    {
        [Required]
        public CertificateSource Source { get; set; }
        /// <summary>
        /// MinLength and MaxLength of 40 together demand exactly 40 characters when a thumbprint is
        /// given. A null thumbprint passes both attributes.
        /// </summary>
        [MinLength(40)]
        [MaxLength(40)]
        public string Thumbprint { get; set; }
        [MaxLength(255)]
        public string CAName { get; set; }
        [MaxLength(255)]
        public string Template { get; set; }
    }
    public class RootCertificateOptions
    {
        [Required]
        public CertificateSource Source { get; set; }
        /// <summary>
        /// Same exactly-40-character rule as ClientCertificateOptions.Thumbprint, and null passes
        /// here too.
        /// </summary>
        [MinLength(40)]
        [MaxLength(40)]
        public string Thumbprint { get; set; }
        [MaxLength(255)]
        public string CAName { get; set; }
    }
    public class IPSettings
    {
        [Required]
        [ValidateIP(ErrorMessage = "Invalid IP address")]
        public string IP { get; set; }
        [Required]
        [ValidateMask(ErrorMessage = "Invalid Subnet Mask")]
        public string SubnetMask { get; set; }
        [Required]
        [ValidateIP(ErrorMessage = "Invalid gateway address")]
        public string DefaultGateway { get; set; }
        [Required]
        [ValidateIP(ErrorMessage = "Invalid primary DNS address")]
        public string PrimaryDNS { get; set; }
        [Required]
        [ValidateIP(ErrorMessage = "Invalid secondary DNS address")]
        public string SecondaryDNS { get; set; }

        /// <summary>
        /// SharedStaticIp and DHCPEnabled are fields, and AmtProfileNew.Validate requires exactly
        /// one of them to be true. DHCPEnabled starts true and SharedStaticIp false, a passing
        /// pair.
        /// </summary>
        public bool SharedStaticIp;
        public bool DHCPEnabled = true;
        public IPAddressSource Source;
    }
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ValidateMask : ValidationAttribute
    {
        public ValidateMask()
        {
        }
        /// <summary>
        /// Parses the value as an IP address, turns its bytes into a binary string with CommonUtils
        /// and passes that to CommonUtils.IsValidSubnetMask. A null becomes an empty string through
        /// Convert.ToString, fails parsing and returns false.
        /// </summary>
        public override bool IsValid(object value)
        {
            if (IPAddress.TryParse(Convert.ToString(value), out IPAddress address))
            {
                if (MeshServersCommon.code.CommonUtils.IsValidSubnetMask(MeshServersCommon.code.CommonUtils.GetBinaryStringFromByteArray(address.GetAddressBytes())))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class ValidateIP : ValidationAttribute
    {
        /// <summary>
        /// Accepts any string that IPAddress.TryParse accepts, IPv6 included. A null value converts
        /// to an empty string and fails.
        /// </summary>
        public override bool IsValid(object value)
        {
            if (IPAddress.TryParse(Convert.ToString(value), out _))
            {
                return true;
            }

            return false;
        }
    }

    public class ManagementInterfaces
    {
        [Required]
        [Range(10, 4095, ErrorMessage = "Display Timeout must be between 10 and 4095 seconds")]
        public int UserConsentDisplayTimeout { get; set; }
        /// <summary>
        /// Each setter stores its flag and then recomputes RedirectionServiceState. The derived
        /// state therefore reflects both flags whatever order a deserializer sets them in.
        /// </summary>
        public bool SOLEnabled { get { return _SOLEnabled; } set { _SOLEnabled = value; UpdateRedirectionServiceState(); } }
        private bool _SOLEnabled = true;
        public bool IDEREnabled { get { return _IDEREnabled; } set { _IDEREnabled = value; UpdateRedirectionServiceState(); } }
        private bool _IDEREnabled = true;
        public AMT_WebUIServiceStates WebUIServiceEnabledState = AMT_WebUIServiceStates.Enabled;
        public bool AmtWebUiEnabled { get; set; } = false;
        public CIM_KVMRedirectionSAPStates KVMInterfaceState = CIM_KVMRedirectionSAPStates.Enabled;
        public bool OneClickRecoveryEnabled { get; set; } = false;
        public OptInRequired UserConsentRequired = OptInRequired.None;
        public bool RemotePlatformEraseEnabled { get; set; } = false;

        /// <summary>
        /// This initial value matches both flags' default of true.
        /// </summary>
        private AMT_RedirectionService_SOLStates _RedirectionServiceState = AMT_RedirectionService_SOLStates.IderOnSolOn;
        public AMT_RedirectionService_SOLStates RedirectionServiceState { get { return _RedirectionServiceState; } }
        /// <summary>
        /// Maps the two flags to one state. Both on gives IderOnSolOn, SOL only gives IderOffSolOn,
        /// IDER only gives IderOnSolOff, and neither gives Disabled.
        /// </summary>
        private void UpdateRedirectionServiceState()
        {
            if (this.SOLEnabled)
                _RedirectionServiceState = this.IDEREnabled ? AMT_RedirectionService_SOLStates.IderOnSolOn : AMT_RedirectionService_SOLStates.IderOffSolOn;
            else
                _RedirectionServiceState = this.IDEREnabled ? AMT_RedirectionService_SOLStates.IderOnSolOff : AMT_RedirectionService_SOLStates.Disabled;
        }

    }
    public class Power
    {
        private const int MinimumPowerStateIdleTimeoutInMinutes = 5;
        private const int MaximumPowerStateIdleTimeoutInMinutes = 65535; //ushort.MaxValue;

        public PowerPackageActiveState PowerActiveOn { get; set; } = PowerPackageActiveState.OnInS0;

        /// <summary>
        /// Range allows 5 through 65535, and the {1} and {2} placeholders are filled with those
        /// bounds. RangeAttribute passes null, so an explicit null is accepted on this nullable
        /// property. When the value is omitted it stays at the maximum.
        /// </summary>
        [Range(MinimumPowerStateIdleTimeoutInMinutes, MaximumPowerStateIdleTimeoutInMinutes, ErrorMessage = "Timeout must be between {1} and {2} minutes")]
        public int? PowerStateIdleTimeoutInMinutes { get; set; } = MaximumPowerStateIdleTimeoutInMinutes;
    }
    /// <summary>
    /// Each entry is checked by AmtProfileNew.ValidateProxies, and AccessInfo must be unique across
    /// the list.
    /// </summary>
    public class Proxy
    {
        [Required]
        public string AccessInfo { get; set; }  // Can be IPv4 or FQDN (see AmtProxyFormat)

        [Required]
        public AmtProxyFormats InfoFormat { get; set; }

        [Required]
        public ushort Port { get; set; }

        [Required]
        public string DNSSuffix { get; set; }

        /// <summary>
        /// Numeric values are set explicitly. ValidateProxies rejects any other number through
        /// Enum.IsDefined.
        /// </summary>
        public enum AmtProxyFormats
        {
            IPv4 = 3,
            FQDN = 201
        }
    }
    public class WiFiConnection
    {
        [Required]
        public MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection.WirelessProfileSynchronizationState AMTHostWiFiSyncEnabled { get; set; }

        [Required]
        public MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection.WiFiConnectionConfigurationType WiFiConnectionEnabledConfiguration { get; set; }

        /// <summary>
        /// Cross-checked against Power.PowerActiveOn in AmtProfileNew.Validate.
        /// </summary>
        [Required]
        public MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection.WirelessEnabledInPowerState WiFiEnabledInPowerState { get; set; }

        [Required]
        public bool UEFIWiFiProfileShareEnabled { get; set; } = false;

        public List<int> WiFiSetups { get; set; }
    }
    /// <summary>
    /// Stored form of a Wi-Fi setup: the fields and validation of WifiSetupNew plus its identifier.
    /// </summary>
    public class WifiSetup : WifiSetupNew
    {
        [Required]
        public int WifiSetupId { get; set; }
    }
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class PrintableASCII : ValidationAttribute
    {
        int _printableASCIIRangeStart;
        int _printableASCIIRangeEnd;

        public PrintableASCII(int printableASCIIRangeStart, int printableASCIIRangeEnd)
        {
            _printableASCIIRangeStart = printableASCIIRangeStart;
            _printableASCIIRangeEnd = printableASCIIRangeEnd;
        }

        /// <summary>
        /// Rejects the value when any character's code falls outside the inclusive range given to
        /// the constructor. Example with 32 and 126: "my pass" passes, but a tab (9) or é (233)
        /// fails. A null converts to an empty string and passes, so emptiness is left to other
        /// checks.
        /// </summary>
        public override bool IsValid(object value)
        {
            bool isPrintableASCIIvalue = true;
            if (Convert.ToString(value).Any(c => ((c < _printableASCIIRangeStart) || (c > _printableASCIIRangeEnd))))
            {
                isPrintableASCIIvalue = false;
            }
            return isPrintableASCIIvalue;

        }
    }
    public class WifiSetupNew : IValidatableObject
    {
        [Required]
        [MaxLength(434)]
        public string SetupName { get; set; }

        [Required]
        public byte Priority { get; set; }

        [Required]
        [MaxLength(32)]
        public string SSID { get; set; }

        [Required]
        public MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup.EncryptionMethod EncryptionAlgorithm { get; set; }

        [Required]
        public MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup.AuthenticationMethod KeyManagementProtocol { get; set; }

        // PrintableASCII range [32 to 126] decimal
        [PrintableASCII(32, 126, ErrorMessage = "Passphrase value must contain only printable ASCII characters [32 to 126] decimal]")]
        public string Passphrase { get; set; }
        public string TenantId { get; set; }
        public int? _802_1_SetupLookupKey { get; set; }

        /// <summary>
        /// Yields results lazily. For WPAPSK and WPA2PSK, a blank passphrase gives one error;
        /// otherwise its length must be 8 to 63, so "abc" yields only the minimum-length error. For
        /// the two 802.1 protocols, a lookup key must be present and positive. Other protocols get
        /// no checks here.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Validate psk configurations
            if ((KeyManagementProtocol == MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup.AuthenticationMethod.WPAPSK) ||
                (KeyManagementProtocol == MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup.AuthenticationMethod.WPA2PSK))
            {
                if (string.IsNullOrWhiteSpace(this.Passphrase))
                {
                    yield return new ValidationResult("Passphrase cannot be empty");
                }
                else
                {
                    if (Passphrase.Length < 8)
                    {
                        yield return new ValidationResult("Passphrase minimum length is 8 characters");
                    }
                    if (Passphrase.Length > 63)
                    {
                        yield return new ValidationResult("Passphrase maximum length is 63 characters");
                    }
                }
            }

            if ((KeyManagementProtocol == MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup.AuthenticationMethod.WPAIEEE802_1) ||
                (KeyManagementProtocol == MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup.AuthenticationMethod.WPA2IEEE802_1))
            {
                // The pattern matches a missing key as well as zero or negative values.
                if (_802_1_SetupLookupKey is null or <= 0)
                {
                    yield return new ValidationResult("Must specify an 802.1x setup for the selected Key Management Protocol");
                }
            }
        }
    }
    public class Wired802_1X
    {
        public Int32? _802_1Setup_DBLookupKey { get; set; }
    }
    /// <summary>
    /// T is passed through to ProvisioningProfile&lt;T&gt;, so the caller chooses the profile's
    /// payload type.
    /// </summary>
    public class AmtSetup<T>
    {
        [MaxLength(64)]
        // primary key
        public string AmtSetupId { get; set; }

        public SetupType Type { get; set; }

        // optional fields, depending on the Type field
        [StringLength(8)]
        public string PID { get; set; }
        public DateTime Creation { get; set; }
        public bool SetsRandomMebxPassword { get; set; }
        public ProvisioningProfile<T> Profile { get; set; }
        public AmtProvisioningKeyState? State { get; set; }
        public string StateString { get; set; } // State as a string, when listed by web server it is easier to use string
        public MeshInterface.ExtraAMTInfo ExtraAmtInfo { get; set; }
        public int? AmtProfileId { get; set; }
        public bool SetsRandomAdminPassword { get; set; }
    }
    public class AuditEvent
    {
        public Guid Id { get; set; }
        public DateTime? Timestamp { get; set; }
        /// <summary>
        /// StringEnumConverter makes Newtonsoft.Json write these enums as their names rather than
        /// numbers. A null value is written as null.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Nullable<MeshServersCommon.MeshDatabase.LogEventSource> Source { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public Nullable<MeshServersCommon.MeshDatabase.LogEventAction> Action { get; set; }
        public string Uri { get; set; }
        public Guid? TenantId { get; set; }
        public string ResourceId { get; set; }
        public string ResourceName { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public Nullable<MeshServersCommon.MeshDatabase.LogResourceType> ResourceType { get; set; }
        public Guid? CallerId { get; set; }
        public string CallerName { get; set; }
        public string CallerIpAddress { get; set; }
        public string CallerUserAgent { get; set; }
        public string Event { get; set; }
        public int? ExecutionDurationInMsec { get; set; }
    }
    /// <summary>
    /// Every filter except SourceId can be left unset as null.
    /// </summary>
    public class AuditEventFiltersDTO
    {
        public string ResourceName { get; set; }
        public string ResourceID { get; set; }

        public string CallerName { get; set; }
        public Nullable<Guid> CallerID { get; set; }

        public Nullable<MeshServersCommon.MeshDatabase.LogEventSource> LogEventSource { get; set; }
        public Nullable<MeshServersCommon.MeshDatabase.LogEventAction> LogEventAction { get; set; }
        public Nullable<MeshServersCommon.MeshDatabase.LogResourceType> LogResourceType { get; set; }
        public Nullable<DateTime> StartDate { get; set; }
        public Nullable<DateTime> EndDate { get; set; }
        public Nullable<Guid> TenantID { get; set; }
        public int SourceId { get; set; }
    }
    /// <summary>
    /// Holds only the enum and date fields of the audit filters.
    /// </summary>
    public class AuditLogEnumValidationDto
    {
        public Nullable<MeshServersCommon.MeshDatabase.LogEventSource> EventSource { get; set; }
        public Nullable<MeshServersCommon.MeshDatabase.LogEventAction> EventAction { get; set; }
        public Nullable<MeshServersCommon.MeshDatabase.LogResourceType> ResourceType { get; set; }
        public Nullable<DateTime> StartDate { get; set; }
        public Nullable<DateTime> EndDate { get; set; }
    }
}
