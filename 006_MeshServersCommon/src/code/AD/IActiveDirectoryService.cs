/*
 * Active Directory operations. They resolve domain and distinguished names, check whether objects
 * and security groups exist, add, remove and regroup computer objects, map certificates to
 * computers, look up user email, and validate credentials. Objects are named by distinguished-name
 * strings throughout. Searches are exposed as System.DirectoryServices DirectorySearcher objects
 * that callers run themselves.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace MeshServersCommon.code.AD
{
    public interface IActiveDirectoryService
    {
        /// <summary>
        /// The port is unsigned, so a negative value cannot be passed.
        /// </summary>
        void SetLdapServerAndPort(string serverName, uint port);
        string GetRootDseFromDomainName(string domainName);
        string GetDomainFromDistinguishedName(string distinguishedName);
        bool ObjectExists(string distinguishedName);
        bool SecurityGroupExists(string distinguishedName);
        void AddComputerToOrgUnit(ActiveDirectoryComputerObject computerObject, string orgUnit);
        void ChangeComputerPassword(string distinguishedName, string password);
        void RemoveObject(string distinguishedName);
        void AddObjectToGroup(string objectDistinguishedName, string groupDistinguishedName);
        Guid GetObjectGuid(string distinguishedName);
        void MapCertificateToComputer(X509Certificate2 certificate, string computerDistinguishedName);
        IPAddress GetIpAddress();
        string GetDomainUserEmailByNetBiosNameAndSamaAccount(string userName);
        string GetDomainUserEmail(string userName);
        bool ValidDomainUserByEmail(string email);
        /// <summary>
        /// Two ways to get a searcher: one scoped to the current forest, and one built from a given
        /// domain entry path.
        /// </summary>
        DirectorySearcher GetDirectorySearcherFromCurrentForest();
        DirectorySearcher GetDirectorySearcherFromEntry(string domainEntry);
        /// <summary>
        /// Takes its own global catalog port as an int, separate from the uint port given to
        /// SetLdapServerAndPort.
        /// </summary>
        bool IsWindowsCredentialsValid(int globalCatalogPort, string upn, string password);
        string GetDomainUserEmailFromAd(string userName);
        List<string> GetSecurityGroups(string userName, List<string> groupNames);
    }
}
