using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using MeshManageabilityServer.code.IEEE802_1X;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.CryptoEma;
using Xunit;

namespace Backend.Tests.MeshManageabilityServer
{
    public class AdAbstractionTests
    {
        private const string OrgUnit = "OU=Amt,DC=corp,DC=example";

        /// <summary>
        /// A directory held in memory: the objects that exist and the calls made on them.
        /// </summary>
        private class Directory : IActiveDirectoryService
        {
            public readonly HashSet<string> Objects = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { OrgUnit };
            public readonly List<string> Calls = new List<string>();
            public string FailingObject;

            public string GetDomainFromDistinguishedName(string distinguishedName) => distinguishedName.Contains("DC=corp") ? "corp.example" : null;
            public void SetLdapServerAndPort(string serverName, uint port) => Calls.Add("server " + serverName + ":" + port);
            public bool ObjectExists(string distinguishedName) => Objects.Contains(distinguishedName);
            public bool SecurityGroupExists(string distinguishedName) => Objects.Contains(distinguishedName);
            public void AddComputerToOrgUnit(ActiveDirectoryComputerObject computerObject, string orgUnit) { Objects.Add(computerObject.DistinguishedName); Calls.Add("add " + computerObject.DistinguishedName); }
            public void ChangeComputerPassword(string distinguishedName, string password) => Calls.Add("password " + distinguishedName);
            public void RemoveObject(string distinguishedName)
            {
                if (distinguishedName == FailingObject) throw new InvalidOperationException("unwilling to perform");
                Objects.Remove(distinguishedName);
                Calls.Add("remove " + distinguishedName);
            }
            public void AddObjectToGroup(string objectDistinguishedName, string groupDistinguishedName) => Calls.Add("group " + groupDistinguishedName);
            public Guid GetObjectGuid(string distinguishedName) => Guid.NewGuid();
            public void MapCertificateToComputer(X509Certificate2 certificate, string computerDistinguishedName) => Calls.Add("map " + computerDistinguishedName);
            public string GetRootDseFromDomainName(string domainName) => throw new NotSupportedException();
            public IPAddress GetIpAddress() => throw new NotSupportedException();
            public string GetDomainUserEmailByNetBiosNameAndSamaAccount(string userName) => throw new NotSupportedException();
            public string GetDomainUserEmail(string userName) => throw new NotSupportedException();
            public bool ValidDomainUserByEmail(string email) => throw new NotSupportedException();
            public DirectorySearcher GetDirectorySearcherFromCurrentForest() => throw new NotSupportedException();
            public DirectorySearcher GetDirectorySearcherFromEntry(string domainEntry) => throw new NotSupportedException();
            public bool IsWindowsCredentialsValid(int globalCatalogPort, string upn, string password) => throw new NotSupportedException();
            public string GetDomainUserEmailFromAd(string userName) => throw new NotSupportedException();
            public List<string> GetSecurityGroups(string userName, List<string> groupNames) => throw new NotSupportedException();
        }

        private static AdAbstraction Abstraction(Directory directory) => new AdAbstraction(directory, "pc1 (1234)", new RandomStringGenerator());

        [Fact]
        public void TheSameNameAndOrgUnitAlwaysNameTheSameComputerObject()
        {
            var ad = Abstraction(new Directory());
            var first = ad.ConstructAmtAdComputerRepresentation("pc1", OrgUnit);
            var second = ad.ConstructAmtAdComputerRepresentation("pc1", OrgUnit);

            Assert.Equal("CN=pc1," + OrgUnit, first.DistinguishedName);
            Assert.Equal(first.DistinguishedName, second.DistinguishedName);
            Assert.Equal("pc1.corp.example", first.DnsFqdn);
            Assert.Equal("pc1$", first.SamAccountName);
            Assert.Equal("pc1$@corp.example", first.UserPrincipalName);
            Assert.False(string.IsNullOrEmpty(first.Password));
            Assert.NotEqual(first.Password, second.Password);
        }

        [Fact]
        public void ANewComputerObjectIsAddedAndRolledBack()
        {
            var directory = new Directory();
            var ad = Abstraction(directory);
            var computer = ad.CreateAdComputer(ad.ConstructAmtAdComputerRepresentation("pc1", OrgUnit), OrgUnit);

            Assert.True(ad.IsAdComputerAdded);
            Assert.Equal(computer.DistinguishedName, ad.ComputerDistinguishedName);
            Assert.Contains("add " + computer.DistinguishedName, directory.Calls);

            ad.RemoveAdComputerObjects(new[] { ad.ComputerDistinguishedName }, 389);
            Assert.DoesNotContain(computer.DistinguishedName, directory.Objects);
            Assert.False(ad.IsAdComputerAdded);
        }

        [Fact]
        public void AnExistingComputerObjectOnlyGetsTheNewPasswordAndIsNotCountedAsAdded()
        {
            var directory = new Directory();
            directory.Objects.Add("CN=pc1," + OrgUnit);
            var ad = Abstraction(directory);
            ad.CreateAdComputer(ad.ConstructAmtAdComputerRepresentation("pc1", OrgUnit), OrgUnit);

            Assert.False(ad.IsAdComputerAdded);
            Assert.Contains("password CN=pc1," + OrgUnit, directory.Calls);
            Assert.DoesNotContain("add CN=pc1," + OrgUnit, directory.Calls);
        }

        [Fact]
        public void RemovalGoesOnPastAFailureAndThroughEachObjectsOwnDomain()
        {
            var directory = new Directory { FailingObject = "CN=pc1," + OrgUnit };
            directory.Objects.Add("CN=pc1," + OrgUnit);
            directory.Objects.Add("CN=pc2," + OrgUnit);

            Abstraction(directory).RemoveAdComputerObjects(new[] { "CN=pc1," + OrgUnit, "CN=pc2," + OrgUnit, "CN=gone," + OrgUnit }, 636);

            Assert.Contains("remove CN=pc2," + OrgUnit, directory.Calls);
            Assert.DoesNotContain("remove CN=gone," + OrgUnit, directory.Calls);
            Assert.Contains("server corp.example:636", directory.Calls);
        }

        [Fact]
        public void AMissingSecurityGroupStopsTheSetup()
        {
            var directory = new Directory();
            directory.Objects.Add("CN=Wired,OU=Groups,DC=corp,DC=example");
            var ad = Abstraction(directory);

            Assert.Throws<Ieee8021XException>(() => ad.AddComputerToSecurityGroups("CN=pc1," + OrgUnit, new List<string> { "CN=Wired,OU=Groups,DC=corp,DC=example", "CN=Missing,OU=Groups,DC=corp,DC=example" }));
            Assert.Contains("group CN=Wired,OU=Groups,DC=corp,DC=example", directory.Calls);
        }

        [Fact]
        public void WithoutAnOrgUnitTheDirectoryIsNotUsed()
        {
            var directory = new Directory();
            var ad = Abstraction(directory);
            ad.SetLdapServerAndPort("", 389);
            var computer = ad.ConstructAmtAdComputerRepresentation("pc1", null);

            Assert.Empty(directory.Calls);
            Assert.Null(computer.DistinguishedName);
            Assert.Equal("pc1", computer.DnsFqdn);
        }
    }
}
