/*
 * Defines AMT configuration data: a Proxy holding access information, format, port and DNS suffix,
 * and IEEE8021xSettings, a data-contract configuration item for 802.1X profiles. The settings
 * class nests option classes for client authentication, client and root certificates, and AD
 * integration. Two of its properties check their ranges in the setter.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems {
    public class Proxy {
        public string AccessInfo { get; set; }
        public ushort InfoFormat { get; set; }
        public ushort Port { get; set; }
        public string DNSSuffix { get; set; }

        public Proxy() {
        }
        public Proxy(string accessInfo, ushort infoFormat, ushort port, string dnsSuffix) {
            AccessInfo = accessInfo;
            InfoFormat = infoFormat;
            Port = port;
            DNSSuffix = dnsSuffix;
        }
    }

    /// <summary>
    /// DataContractSerializer writes only the members marked DataMember and creates instances
    /// without running constructors or field initializers, so defaults such as 300 and Enabled come
    /// back as 0 when their members are missing from the input.
    /// </summary>
    [DataContract]
    public class IEEE8021xSettings : ConfigurationItem {
        public enum CommonNameTypes {
            DNSFQDN,
            Hostname,
            SAMAccountName,
            UUID,
            UserPrincipalName,
            DistinguishedName,
            AMTRMCP,
            AMTSecureRMCP,
            AMTHTTP,
            AMTHTTPS,
            AMTTCPRedirect,
            AMTTLSRedirect,
            AMTVNCKVM,
        }

        /// <summary>
        /// Values start at 1, so the field's default of 0 matches no named member.
        /// </summary>
        public enum ServerCertificateNameComparison : ushort {
            Other = 1,
            FullName,
            DomainSuffix
        }

        public enum CommonNamesSource {
            Default,
            UserDefined
        }

        public enum CertificateSource {
            None,
            RequestFromCA,
            PickFromDatabase
        }

        /// <summary>
        /// Values 0 to 5 are sequential and EAP_FAST_TLS jumps to 10, so 6 to 9 have no name.
        /// </summary>
        public enum _8021_Protocol : ushort {
            EAP_TLS,
            EAP_TTLS_MSCHAP_V2,
            EAP_PEAP_MSCHAP_V2,
            EAP_GTC,
            EAP_FAST_MSCHAP_V2,
            EAP_FAST_GTC,
            EAP_FAST_TLS = 10
        }

        /// <summary>
        /// The Enabled field below stores these values as a plain int.
        /// </summary>
        public enum ProfileEnabledState : uint {
            Enabled = 2,
            Disabled = 3,
            EnabledWithoutCertificates = 6
        }

        public class ClientAuthenticationOptions {
            /// <summary>
            /// CommonNames starts null, while ClientCertificateSettings starts as a new empty
            /// object.
            /// </summary>
            public CommonNamesSource CommonNamesOption;
            public HashSet<CommonNameTypes> CommonNames;
            public ClientCertificateOptions ClientCertificateSettings = new ClientCertificateOptions();
            public CommonNameTypes DesignatedSubjectCN = CommonNameTypes.UserPrincipalName;
        }

        public class ClientCertificateOptions {
            public CertificateSource Source;
            public string Thumbprint;
            public string CAName;
            public string Template;
        }

        public class ADIntegrationOptions {
            public string OrganizationUnit;
            public List<string> SecurityGroups;
        }

        public class RootCertificateOptions {
            public CertificateSource Source;
            public string Thumbprint;
            public string CAName;
        }

        [DataMember]
        public ServerCertificateNameComparison ServerCertificateNameComparisonOption;

        private string _ServerCertificateName;
        [DataMember]
        public string ServerCertificateName {
            get => _ServerCertificateName;
            set {
                // The check is false for null, so null is accepted; exactly 256 characters pass
                // and 257 throw, leaving the old value in place.
                if (value?.Length > 256) {
                    //ArgumentOutOfRange
                    throw new ArgumentOutOfRangeException(nameof(ServerCertificateName), "Max length for ServerCertificateName is 256");
                }

                _ServerCertificateName = value;
            }
        }

        [DataMember]
        public _8021_Protocol AuthenticationProtocol;

        [DataMember]
        public bool AvailableInS0;

        /// <summary>
        /// Defaults to 300; the setter accepts 0 through 86400 inclusive, which is one day in
        /// seconds, so -1 or 86401 throws.
        /// </summary>
        private int _PXETimeoutInSeconds = 300;
        [DataMember]
        public int PXETimeoutInSeconds {
            get => _PXETimeoutInSeconds;
            set {
                if (value < 0 || value > 86400) {
                    //ArgumentOutOfRange
                    throw new ArgumentOutOfRangeException(nameof(value), "Value must be between 0 and 86400");
                }
                _PXETimeoutInSeconds = value;
            }
        }

        [DataMember]
        public ADIntegrationOptions ADIntegrationSettings;

        [DataMember]
        public ClientAuthenticationOptions ClientAuthenticationSettings;

        [DataMember]
        public RootCertificateOptions RootCertificateSettings;

        [DataMember]
        public int Enabled = (int)ProfileEnabledState.Enabled;
    }
}
