using System;
using System.Collections.Generic;
using MeshManageabilityServer.code.IEEE802_1X;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using Xunit;
using static MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems.IEEE8021xSettings;

namespace Backend.Tests.MeshManageabilityServer
{
    public class Ieee8021XSettingsTests
    {
        private static _802_1Setup Setup(CertificateSource rootSource, CertificateSource clientSource, _8021_Protocol protocol = _8021_Protocol.EAP_TLS)
        {
            return new _802_1Setup(null)
            {
                SetupId = 7,
                SetupName = "wired",
                Data = new IEEE8021xSettings
                {
                    AuthenticationProtocol = protocol,
                    ADIntegrationSettings = new ADIntegrationOptions { OrganizationUnit = "OU=Amt,DC=corp,DC=example" },
                    RootCertificateSettings = new RootCertificateOptions { Source = rootSource, CAName = "corp-ca", Thumbprint = "ROOTPRINT" },
                    ClientAuthenticationSettings = new ClientAuthenticationOptions
                    {
                        CommonNames = new HashSet<CommonNameTypes> { CommonNameTypes.DNSFQDN },
                        ClientCertificateSettings = new ClientCertificateOptions { Source = clientSource, CAName = "issuing-ca", Thumbprint = "CLIENTPRINT", Template = "AmtClient" }
                    }
                }
            };
        }

        [Fact]
        public void ACertificateFromTheCaIsFoundByCaNameAndAStoredOneByThumbprint()
        {
            var settings = new Ieee8021XSettings().MapIeee8021XSettings(Setup(CertificateSource.RequestFromCA, CertificateSource.PickFromDatabase), Guid.NewGuid());

            Assert.Equal("corp-ca", settings.RootCertificateProfile.Path);
            Assert.Equal("CLIENTPRINT", settings.ClientCertificateProfile.Path);
            Assert.Equal(CertificateSource.PickFromDatabase, settings.ClientCertificateProfile.Source);
        }

        [Fact]
        public void PeapNeedsNoClientCertificate()
        {
            var settings = new Ieee8021XSettings().MapIeee8021XSettings(Setup(CertificateSource.PickFromDatabase, CertificateSource.None, _8021_Protocol.EAP_PEAP_MSCHAP_V2), Guid.NewGuid());

            Assert.Equal("ROOTPRINT", settings.RootCertificateProfile.Path);
            Assert.Null(settings.ClientCertificateProfile);
        }

        [Fact]
        public void AProfileWithoutACertificateSourceIsRefused()
        {
            Assert.Throws<NotSupportedException>(() => new Ieee8021XSettings().MapIeee8021XSettings(Setup(CertificateSource.RequestFromCA, CertificateSource.None), Guid.NewGuid()));
        }
    }
}
