/*
 * Holds one 802.1X profile in the form the manager consumes and converts stored profile setup data
 * into it. MapIeee8021XSettings copies and casts the setup fields and resolves the root and client
 * certificate paths by source. It skips the client certificate when the protocol value is 2. The
 * two lookup methods use it to pull the organizational unit from a profile's wired setup or from
 * its first 802.1X WiFi setup.
 */
using Intel.Manageability.Cim;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System;
using System.Collections.Generic;
using ManageabilityData = MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;

namespace MeshManageabilityServer.code.IEEE802_1X
{
    public class Ieee8021XSettings
    {
        public int ProfileId { get; set; }
        public string ProfileName { get; set; }
        public ushort AuthenticationProtocol { get; set; }
        public bool AvailableInS0 { get; set; }
        public uint PxeTimeout { get; set; }
        public uint Enabled { get; set; }
        public string ServerCertificateName { get; set; }
        public ushort ServerCertificateNameComparison { get; set; }
        /// <summary>
        /// Left null when the mapped authentication protocol is 2.
        /// </summary>
        public ClientCertificateProfile ClientCertificateProfile { get; set; }
        public RootCertificateProfile RootCertificateProfile { get; set; }
        public Guid TenantId { get; set; }
        public string OrgUnitDistinguishedName { get; set; }
        /// <summary>
        /// Mapping assigns the setup data's list instance itself, so changes to either object show
        /// in the other.
        /// </summary>
        public List<string> SecurityGroupDistinguishedNames { get; set; }

        /// <summary>
        /// The result is a new object; this instance's own properties are neither read nor changed.
        /// A null setup throws ArgumentNullException, and null Data throws ArgumentException.
        /// </summary>
        public Ieee8021XSettings MapIeee8021XSettings(_802_1Setup setup, Guid tenantId)
        {
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            if (setup.Data == null)
            {
                throw new ArgumentException("Must supply valid Data");
            }

            // Numeric settings are cast to the ushort and uint widths used by the CIM settings
            // properties.
            Ieee8021XSettings request = new Ieee8021XSettings
            {
                ProfileId = setup.SetupId,
                ProfileName = setup.SetupName,
                AuthenticationProtocol = (ushort)setup.Data.AuthenticationProtocol,
                AvailableInS0 = setup.Data.AvailableInS0,
                PxeTimeout = (uint)setup.Data.PXETimeoutInSeconds,
                Enabled = (uint)setup.Data.Enabled,
                ServerCertificateName = setup.Data.ServerCertificateName,
                ServerCertificateNameComparison = (ushort)setup.Data.ServerCertificateNameComparisonOption,
                RootCertificateProfile = new RootCertificateProfile
                {
                    Source = setup.Data.RootCertificateSettings.Source
                },
                TenantId = tenantId,
                OrgUnitDistinguishedName = setup.Data.ADIntegrationSettings.OrganizationUnit,
                SecurityGroupDistinguishedNames = setup.Data.ADIntegrationSettings.SecurityGroups
            };

            // Set after the initializer because it depends on the Source just assigned.
            // RequestFromCA yields the CA name and PickFromDatabase yields the thumbprint.
            request.RootCertificateProfile.Path = SetCertificatePath(
                request.RootCertificateProfile.Source,
                setup.Data.RootCertificateSettings.CAName,
                setup.Data.RootCertificateSettings.Thumbprint);

            // For protocol value 2, the method returns before any client certificate data is read
            // or required.
            if (request.AuthenticationProtocol == 2)
            {
                return request;
            }

            // For every other protocol, missing client authentication settings or missing client
            // certificate settings throw ArgumentException.
            if (setup.Data.ClientAuthenticationSettings?.ClientCertificateSettings == null)
            {
                throw new ArgumentException("Must supply valid ClientAuthenticationSettings");
            }

            request.ClientCertificateProfile = new ClientCertificateProfile
            {
                Source = setup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Source,
                Template = setup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Template,
                CommonNames = setup.Data.ClientAuthenticationSettings.CommonNames,
                CommonNamesSource = setup.Data.ClientAuthenticationSettings.CommonNamesOption,
                DesignatedSubject = setup.Data.ClientAuthenticationSettings.DesignatedSubjectCN
            };

            request.ClientCertificateProfile.Path = SetCertificatePath(
                request.ClientCertificateProfile.Source,
                setup.Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName,
                setup.Data.ClientAuthenticationSettings.ClientCertificateSettings.Thumbprint);

            return request;
        }

        public string Get8021XOrgUnitDistinguishedNameFromWiredSettings(AMTProfile amtProfile, Guid tenantId)
        {
            // Any missing link in the chain gives an empty string. Once data is present, mapping
            // can still throw on invalid certificate sources.
            if (amtProfile?.Wired802_1XSettings?.Setup?.Data == null)
            {
                return string.Empty;
            }

            return MapIeee8021XSettings(amtProfile.Wired802_1XSettings.Setup, tenantId).OrgUnitDistinguishedName;
        }

        public string Get8021XOrgUnitDistinguishedNameFromWiFiProfiles(AMTProfile amtProfile, Guid tenantId)
        {
            if (amtProfile?.WiFiConnectionSettings?.WiFiSetups == null)
            {
                return string.Empty;
            }

            // The first setup that qualifies decides the result, and any later 802.1X WiFi setups
            // are ignored.
            foreach (var setup in amtProfile.WiFiConnectionSettings.WiFiSetups)
            {
                if (Is8021XWiFiSetup(setup))
                {
                    return MapIeee8021XSettings(setup.RSN802_1_Setup, tenantId).OrgUnitDistinguishedName;
                }
            }

            return string.Empty;
        }

        private string SetCertificatePath(ManageabilityData.CertificateSource source, string caName, string thumbprint)
        {
            // None throws NotSupportedException and an unknown value throws
            // ArgumentOutOfRangeException, so every mapped certificate profile gets a path.
            switch (source)
            {
                case ManageabilityData.CertificateSource.RequestFromCA: return caName;
                case ManageabilityData.CertificateSource.PickFromDatabase: return thumbprint;
                case ManageabilityData.CertificateSource.None: throw new NotSupportedException("source");
                default: throw new ArgumentOutOfRangeException("source", source, null);
            }
        }

        private bool Is8021XWiFiSetup(WiFiSetup setup)
        {
            if (setup == null)
            {
                return false;
            }

            // Only WPA2 or WPA 802.1X key management qualifies, and only when both the RSN 802.1X
            // setup and its Data are present.
            if (setup.KeyManagementProtocol != WiFiSetup.AuthenticationMethod.WPA2IEEE802_1 &&
                setup.KeyManagementProtocol != WiFiSetup.AuthenticationMethod.WPAIEEE802_1)
            {
                return false;
            }

            return setup.RSN802_1_Setup != null && setup.RSN802_1_Setup.Data != null;
        }
    }
}
