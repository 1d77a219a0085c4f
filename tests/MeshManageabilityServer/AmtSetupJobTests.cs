using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using MeshManageabilityServer.code.AmtSetup;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Model;
using MeshServersCommon.Manageability.AMT.Profiles;
using Xunit;
using static ManageabilityStack.AmtSecurityAdmin;

namespace Backend.Tests.MeshManageabilityServer
{
    public class AmtSetupJobTests
    {
        // Self-signed certificates with the common names "CIRA Root Certificate" and "MeshRoot".
        private const string CiraRootDer = "MIIBmTCCAUOgAwIBAgIUH206O+fjUSqlZVhn5KSB8Xeo3e0wDQYJKoZIhvcNAQELBQAwIDEeMBwGA1UEAwwVQ0lSQSBSb290IENlcnRpZmljYXRlMCAXDTI2MTIxMzEwMzQzNVoYDzIxMjYxMTE5MTAzNDM1WjAgMR4wHAYDVQQDDBVDSVJBIFJvb3QgQ2VydGlmaWNhdGUwXDANBgkqhkiG9w0BAQEFAANLADBIAkEAx9EXayI/CnGysxizBSuNaDO2MMrTZmElVtTigxYzAJ+TMRFOGVw2CblWOudqabeUdqsPyXuq1DFSMs8WK9FqxQIDAQABo1MwUTAdBgNVHQ4EFgQUmJgGgtJGUm6oTy8J+x1g1Q4tgZMwHwYDVR0jBBgwFoAUmJgGgtJGUm6oTy8J+x1g1Q4tgZMwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAANBAFek/f0OpsuRMdVQbEOdmCDz0IWYJqOAwxV6ACP0NPdbFvBv2kudPOypI+qGqI8ax+KneqO5e/Jr0kudr7OXUEs=";
        private const string OtherRootDer = "MIIBfzCCASmgAwIBAgIUIoVGYBOOWCBCteu1/1NShrTSFXgwDQYJKoZIhvcNAQELBQAwEzERMA8GA1UEAwwITWVzaFJvb3QwIBcNMjYxMjEzMTAzNDM1WhgPMjEyNjExMTkxMDM0MzVaMBMxETAPBgNVBAMMCE1lc2hSb290MFwwDQYJKoZIhvcNAQEBBQADSwAwSAJBALWB9nPUT/05liZ++RTKA5id8FP0HkCgdj62x9KhoL8UBnwOZVl8RfLNrd5PO5VyF1lCKn6UU1YkG3yKB/h7fjUCAwEAAaNTMFEwHQYDVR0OBBYEFKXncFua7NwdL4RENJMH5EgiiBawMB8GA1UdIwQYMBaAFKXncFua7NwdL4RENJMH5EgiiBawMA8GA1UdEwEB/wQFMAMBAf8wDQYJKoZIhvcNAQELBQADQQCRAc2TCPvWEqGhKNnGm45weaYuHCjuNF3fJgVgPvRZitGqhtooaB2GYbXhr1QavNuM8K4CIa8c1QRA+3WcKiFY";

        private static AmtStoredCert Stored(string der)
        {
            // Stored certificates are only made from firmware objects; the certificate is all the rule reads.
            var stored = (AmtStoredCert)FormatterServices.GetUninitializedObject(typeof(AmtStoredCert));
            typeof(AmtStoredCert).GetProperty("Certificate").SetValue(stored, new X509Certificate2(Convert.FromBase64String(der)));
            return stored;
        }

        [Theory]
        [InlineData(Globals.AmtTlsSetup.TlsAuth, AmtSetupRecord.AmtTlsSetup.TlsAuth)]
        [InlineData(Globals.AmtTlsSetup.TlsRemoteAuth, AmtSetupRecord.AmtTlsSetup.TlsRemoteAuth)]
        [InlineData(Globals.AmtTlsSetup.TlsLocalAuth, AmtSetupRecord.AmtTlsSetup.TlsLocalAuth)]
        [InlineData(Globals.AmtTlsSetup.TlsNoAuth, AmtSetupRecord.AmtTlsSetup.TlsNoAuth)]
        public void ProfileTlsModeKeepsMutualTlsOnTheSidesItAuthenticates(Globals.AmtTlsSetup profileTls, AmtSetupRecord.AmtTlsSetup expected)
        {
            var profile = new AMTProfile { TlsAuthType = profileTls };
            Assert.Equal(expected, AmtSetupJob.GetTargetTlsSetup(profile));
        }

        [Fact]
        public void TlsIsLeftAloneWithoutAProfileOrWhenTheProfileAsksForNone()
        {
            Assert.Null(AmtSetupJob.GetTargetTlsSetup(null));
            Assert.Null(AmtSetupJob.GetTargetTlsSetup(new AMTProfile { TlsAuthType = Globals.AmtTlsSetup.NoTLS }));
        }

        [Fact]
        public void CiraRootIsTheTrustedRootWithTheCiraRootName()
        {
            var ciraRoot = Stored(CiraRootDer);
            Assert.Same(ciraRoot, AmtSetupJob.FindCiraRootCert(new[] { Stored(OtherRootDer), ciraRoot }));
        }

        [Fact]
        public void WithoutACiraRootInTheStoreNoneIsReused()
        {
            Assert.Null(AmtSetupJob.FindCiraRootCert(new[] { Stored(OtherRootDer) }));
            Assert.Null(AmtSetupJob.FindCiraRootCert(null));
        }

        [Theory]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]  // turned off in the main window
        [InlineData(false, false, false)]
        public void CiraIsSetUpWhenTheSetupAsksAndTheWindowAllows(bool setupCira, bool disableCiraSetup, bool expected)
        {
            var record = (AmtSetupRecord)FormatterServices.GetUninitializedObject(typeof(AmtSetupRecord));
            record.SetupCira = setupCira;
            Assert.Equal(expected, AmtSetupJob.IsCiraChosen(record, disableCiraSetup));
        }
    }
}
