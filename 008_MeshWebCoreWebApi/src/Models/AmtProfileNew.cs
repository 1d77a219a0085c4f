/*
 * Checks an AMT profile request beyond its per-property attributes. Validate runs a fixed sequence
 * of cross-field checks and collects every failure in one list instead of stopping at the first.
 * The order is ValidateCommunicationType, the power/Wi-Fi check, the DHCP/static IP check,
 * ValidateCiraSettings and ValidateProxies. Each helper appends to the list it receives and hands
 * the same list back. Proxy entries are checked one at a time for format, port, access address and
 * DNS suffix, then as a set for repeated access addresses. An exception thrown along the way ends
 * the remaining checks and is reported as one more validation message.
 */
using MeshServersCommon.code;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using MeshWebCore.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;
using static MeshServersCommon.code.Globals;
using IPSettings = MeshWebCore.WebApi.V12.Models.IPSettings;
using WiFiConnection = MeshWebCore.WebApi.V12.Models.WiFiConnection;
using CIRASettings = MeshWebCore.WebApi.V12.Models.CIRASettings;
using FQDNSettings = MeshWebCore.WebApi.V12.Models.FQDNSettings;
using Wired802_1X = MeshWebCore.WebApi.V12.Models.Wired802_1X;

namespace MeshWebCore.WebApi.Models
{
    using static Globals;
    public class AmtProfileNew : IValidatableObject
    {
        /* From https://datatracker.ietf.org/doc/html/rfc1035: Section 2.3.4 Size limits; and
         * https://datatracker.ietf.org/doc/html/rfc1034: Section 3.5. Preferred name syntax.
         * The labels must follow the rules for ARPANET host names They must start with a letter, 
         * end with a letter or digit, and have as interior characters only letters, digits, and hyphen.  
         * There are also some restrictions on the length.  Labels must be 63 characters or less.*/
        const int MaxLengthFQDN = 255;

        /*
         *  168 is the maximum length of an FQDN excluding the host name and its following '.' character.
         *  The 192 is a value for allowing flexibility.
         */
        const int MaxDNSSuffixLength = 192;

        /*Timeout after 10 secs*/
        const int RegexTimeoutInMSec = 10000;
        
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
        public AmtTlsSetup TlsAuthType { get; set; } = AmtTlsSetup.TlsNoAuth;
        [Required]
        public WiFiConnection WiFiConnectionSettings { get; set; }
        public Wired802_1X Wired802_1XSettings { get; set; }
        /// <summary>
        /// May be null; the CIRA checks treat null as a tunnel that is not enabled.
        /// </summary>
        public CIRASettings CIRASettings { get; set; }
        public List<Proxy> Proxies { get; set; }
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            var results = new List<ValidationResult>();

            // A null settings object or a regex timeout throws inside this block. The catch below
            // adds its message, results already gathered stay, and later steps are skipped.
            try
            {
                results = ValidateCommunicationType(results);
                
                // The AlwaysOnInAc power package cannot be combined with Wi-Fi that is enabled in S0
                // only.
                if (PowerPackageSettings.PowerActiveOn == PowerPackageActiveState.AlwaysOnInAc
                    && WiFiConnectionSettings.WiFiEnabledInPowerState==MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection.WirelessEnabledInPowerState.S0Only)
                {
                    results.Add(new ValidationResult("Incompatible PowerPackageSettings and WiFiConnectionSettings, please review enabled power states"));
                }

                // Exactly one of DHCPEnabled and SharedStaticIp must be true: DHCP on with shared
                // static IP off passes, while both on or both off fails.
                if ((IpSettings.DHCPEnabled && IpSettings.SharedStaticIp) ||
                    (!IpSettings.DHCPEnabled && !IpSettings.SharedStaticIp))
                {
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
        /// Demands exactly one of TLS and a CIRA tunnel. NoTLS fails when CIRASettings is null or
        /// its tunnel is off. A TlsAuthType whose numeric value is above zero also fails when
        /// combined with CIRATunnel true.
        /// </summary>
        private List<ValidationResult> ValidateCommunicationType(List<ValidationResult> results)
        {
            var compoundNetStackCommTypeSet = 
                (TlsAuthType == AmtTlsSetup.NoTLS) && (CIRASettings == null || !CIRASettings.CIRATunnel);
            var compoundTlsAuthTypeAndCiraTunnel = 
                ((int)TlsAuthType > 0) && (CIRASettings != null && CIRASettings.CIRATunnel);

            if (compoundNetStackCommTypeSet || compoundTlsAuthTypeAndCiraTunnel)
            {
                results.Add(new ValidationResult("TLS and CIRA Tunnel cannot be simultaneously enabled / disabled"));
            }

            return results;
        }
        /// <summary>
        /// Only an enabled tunnel with AlwaysUseCira off gets its EnvironmentDetectionDomainSuffix
        /// checked, against a length range of 5 to 63; any result other than
        /// ValidationResult.Success is added.
        /// </summary>
        private List<ValidationResult> ValidateCiraSettings(List<ValidationResult> results)
        {
            if (CIRASettings == null || !CIRASettings.CIRATunnel || CIRASettings.AlwaysUseCira)
            {
                return results;
            }

            var minDomainSuffixLength = 5;
            var maxPreferredCiraDomainSuffixLength = 63;

            var ciraDomainSuffixValidationOperation = new CiraDomainSuffixValidationOperation(minDomainSuffixLength, maxPreferredCiraDomainSuffixLength);

            var validateEnvDetectionDomainSuffixResult = 
                ciraDomainSuffixValidationOperation.ValidateEnvironmentDetectionDomainSuffix(CIRASettings.EnvironmentDetectionDomainSuffix);

            if (validateEnvDetectionDomainSuffixResult != ValidationResult.Success)
            {
                results.Add(validateEnvDetectionDomainSuffixResult);
            }

            return results;
        }

        /// <summary>
        /// A null list adds nothing; otherwise each proxy can add up to four messages, one per
        /// failed check.
        /// </summary>
        private List<ValidationResult> ValidateProxies(List<ValidationResult> results)
        {
            if (Proxies == null)
            {
                return results;
            }

            foreach (var proxy in Proxies)
            {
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

            // Check for non-unique AccessInfo
            var accessInfos = Proxies.GroupBy(proxy => proxy.AccessInfo).Where(entry => entry.Count() > 1).Select(entry => entry.Key).ToArray();
            // Grouping uses default string equality, so case matters: a.corp.com twice yields
            // "Duplicate AccessInfo values: a.corp.com", but A.corp.com and a.corp.com are not
            // counted as repeats.
            var accessInfosJoinResult = accessInfos.Length != 0 ? string.Join(",", accessInfos) : string.Empty;
            if (!string.IsNullOrEmpty(accessInfosJoinResult))
            {
                results.Add(new ValidationResult("Duplicate AccessInfo values: " + accessInfosJoinResult));
            }

            return results;
        }

        private static bool CheckPortInProxy(Proxy proxy)
        {
            return proxy.Port > 0;
        }

        private static bool CheckAccessInfoInProxy(Proxy proxy)
        {
            var checkFqdnRegex = new Regex(@"(?=^.{4,253}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\.)+[a-zA-Z]{2,190}\.?$)", RegexOptions.None, TimeSpan.FromMilliseconds(RegexTimeoutInMSec));
            var checkIpRegex = new Regex(@"^(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$", RegexOptions.None, TimeSpan.FromMilliseconds(RegexTimeoutInMSec));

            if (string.IsNullOrWhiteSpace(proxy.AccessInfo))
            { return false; }

            if (proxy.AccessInfo.Length > MaxLengthFQDN)
            { return false; }

            if (proxy.InfoFormat == Proxy.AmtProxyFormats.IPv4 && !checkIpRegex.IsMatch(proxy.AccessInfo))
            { return false; }

            if (proxy.InfoFormat == Proxy.AmtProxyFormats.FQDN && !checkFqdnRegex.IsMatch(proxy.AccessInfo))
            { return false; }

            return true;
        }

        /// <summary>
        /// A null suffix fails, so every proxy needs one. Otherwise the same label rules as FQDN
        /// apply with 4 to 192 characters in total, so corp.com passes and com fails.
        /// </summary>
        private static bool CheckDnsSuffixInProxy(Proxy proxy)
        {
            var dnsSuffixRegex = new Regex(@"(?=^.{4,192}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\.)+[a-zA-Z]{2,192}\.?$)", RegexOptions.None, TimeSpan.FromMilliseconds(RegexTimeoutInMSec));

            return (proxy.DNSSuffix != null && proxy.DNSSuffix.Length <= MaxDNSSuffixLength && dnsSuffixRegex.IsMatch(proxy.DNSSuffix));
        }
    }
}
