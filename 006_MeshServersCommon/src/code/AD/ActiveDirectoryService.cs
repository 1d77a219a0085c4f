using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MeshServersCommon.code.AD
{
    /// <summary>
    /// Directory operations over LDAP. Objects are reached through the server and port set by
    /// SetLdapServerAndPort, or through the machine's own domain when none is set (the program's
    /// ActiveDirectoryServer setting can name another); searches for users and groups go to the
    /// global catalog of that domain, on its port (setting ActiveDirectoryGlobalCatalogPort).
    /// </summary>
    public class ActiveDirectoryService : IActiveDirectoryService
    {
        private const int DefaultGlobalCatalogPort = 3268;
        /// <summary>userAccountControl of a workstation account: WORKSTATION_TRUST_ACCOUNT.</summary>
        private const int WorkstationTrustAccount = 0x1000;

        private readonly IDirectorySearcherWrapper _directorySearcherWrapper;
        private string _ldapServer;
        private uint _ldapPort;

        public ActiveDirectoryService(IDirectorySearcherWrapper directorySearcherWrapper = null)
        {
            _directorySearcherWrapper = directorySearcherWrapper ?? new DirectorySearcherWrapper();
        }

        public void SetLdapServerAndPort(string serverName, uint port)
        {
            _ldapServer = serverName;
            _ldapPort = port;
        }

        /// <summary>The default naming context that the domain's root DSE reports, such as "DC=corp,DC=com".</summary>
        public string GetRootDseFromDomainName(string domainName)
        {
            using (var rootDse = new DirectoryEntry("LDAP://" + domainName + "/RootDSE"))
            {
                return rootDse.Properties["defaultNamingContext"].Value?.ToString();
            }
        }

        /// <summary>The DNS domain of the DC parts, "corp.com" for "CN=pc,OU=lab,DC=corp,DC=com".</summary>
        public string GetDomainFromDistinguishedName(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName)) return string.Empty;
            var parts = distinguishedName.Split(',')
                .Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(3));
            return string.Join(".", parts);
        }

        public bool ObjectExists(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName)) return false;
            return DirectoryEntry.Exists(LdapPath(distinguishedName));
        }

        /// <summary>Finds the group by its distinguished name, common name or account name.</summary>
        public bool SecurityGroupExists(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName)) return false;
            string value = EscapeFilterValue(distinguishedName);
            string filter = "(&(objectCategory=group)(|(distinguishedName=" + value + ")(cn=" + value + ")(sAMAccountName=" + value + ")))";
            return _directorySearcherWrapper.FindAll(GetDirectorySearcherFromCurrentForest(), filter).Count > 0;
        }

        public void AddComputerToOrgUnit(ActiveDirectoryComputerObject computerObject, string orgUnit)
        {
            using (var orgUnitEntry = new DirectoryEntry(LdapPath(orgUnit)))
            using (var computer = orgUnitEntry.Children.Add("CN=" + computerObject.HostName, "computer"))
            {
                computer.Properties["sAMAccountName"].Value = computerObject.SamAccountName;
                computer.Properties["dNSHostName"].Value = computerObject.DnsFqdn;
                computer.Properties["userPrincipalName"].Value = computerObject.UserPrincipalName;
                computer.Properties["userAccountControl"].Value = WorkstationTrustAccount;
                computer.CommitChanges();

                if (!string.IsNullOrEmpty(computerObject.Password))
                {
                    computer.Invoke("SetPassword", computerObject.Password);
                    computer.CommitChanges();
                }
            }
        }

        public void ChangeComputerPassword(string distinguishedName, string password)
        {
            using (var computer = new DirectoryEntry(LdapPath(distinguishedName)))
            {
                computer.Invoke("SetPassword", password);
                computer.CommitChanges();
            }
        }

        public void RemoveObject(string distinguishedName)
        {
            using (var entry = new DirectoryEntry(LdapPath(distinguishedName)))
            {
                entry.DeleteTree();
            }
        }

        public void AddObjectToGroup(string objectDistinguishedName, string groupDistinguishedName)
        {
            using (var group = new DirectoryEntry(LdapPath(groupDistinguishedName)))
            {
                group.Properties["member"].Add(objectDistinguishedName);
                group.CommitChanges();
            }
        }

        public Guid GetObjectGuid(string distinguishedName)
        {
            using (var entry = new DirectoryEntry(LdapPath(distinguishedName)))
            {
                return entry.Guid;
            }
        }

        /// <summary>
        /// Lets the computer sign in with the certificate: its subject key identifier, or else the
        /// SHA-1 of its public key, goes into the computer's altSecurityIdentities.
        /// </summary>
        public void MapCertificateToComputer(X509Certificate2 certificate, string computerDistinguishedName)
        {
            var ski = certificate.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault();
            string mapping;
            if (ski != null)
            {
                mapping = "X509:<SKI>" + ski.SubjectKeyIdentifier;
            }
            else
            {
                using (var sha1 = System.Security.Cryptography.SHA1.Create())
                {
                    mapping = "X509:<SHA1-PUKEY>" + BitConverter.ToString(sha1.ComputeHash(certificate.GetPublicKey())).Replace("-", string.Empty);
                }
            }

            using (var computer = new DirectoryEntry(LdapPath(computerDistinguishedName)))
            {
                if (!computer.Properties["altSecurityIdentities"].Contains(mapping))
                {
                    computer.Properties["altSecurityIdentities"].Add(mapping);
                    computer.CommitChanges();
                }
            }
        }

        /// <summary>The first address of the directory server, or null when it cannot be resolved.</summary>
        public IPAddress GetIpAddress()
        {
            string server = DirectoryServer();
            if (string.IsNullOrEmpty(server)) return null;
            try
            {
                return Dns.GetHostAddresses(server).FirstOrDefault();
            }
            catch (System.Net.Sockets.SocketException)
            {
                return null;
            }
        }

        /// <summary>Takes "DOMAIN\account" and returns the mail of that account, or an empty string.</summary>
        public string GetDomainUserEmailByNetBiosNameAndSamaAccount(string userName)
        {
            if (string.IsNullOrEmpty(userName)) return string.Empty;
            string account = userName.Substring(userName.IndexOf('\\') + 1);
            return FindUserMail("(&(objectCategory=person)(sAMAccountName=" + EscapeFilterValue(account) + "))");
        }

        /// <summary>The mail of the user with this principal name or account name, or an empty string.</summary>
        public string GetDomainUserEmail(string userName)
        {
            if (string.IsNullOrEmpty(userName)) return string.Empty;
            string value = EscapeFilterValue(userName);
            return FindUserMail("(&(objectCategory=person)(|(userPrincipalName=" + value + ")(sAMAccountName=" + value + ")))");
        }

        public bool ValidDomainUserByEmail(string email)
        {
            if (string.IsNullOrEmpty(email)) return false;
            string filter = "(&(objectCategory=person)(mail=" + EscapeFilterValue(email) + "))";
            return _directorySearcherWrapper.FindAll(GetDirectorySearcherFromCurrentForest(), filter).Count > 0;
        }

        /// <summary>A searcher over the global catalog of the directory's domain, which answers LDAP on its port.</summary>
        public DirectorySearcher GetDirectorySearcherFromCurrentForest()
        {
            return new DirectorySearcher(new DirectoryEntry("LDAP://" + DirectoryServer() + ":" + GlobalCatalogPort()));
        }

        public DirectorySearcher GetDirectorySearcherFromEntry(string domainEntry)
        {
            return new DirectorySearcher(new DirectoryEntry(domainEntry));
        }

        /// <summary>
        /// True when the global catalog on that port accepts a sign-in with these credentials: the
        /// account's distinguished name is found by its principal name ("DOMAIN\account": by its
        /// account name) and the bind is made as that name (only Active Directory takes a bind by
        /// principal name).
        /// </summary>
        public bool IsWindowsCredentialsValid(int globalCatalogPort, string upn, string password)
        {
            if (string.IsNullOrEmpty(upn) || string.IsNullOrEmpty(password)) return false;
            string globalCatalog = "LDAP://" + DirectoryServer() + ":" + globalCatalogPort;
            string attribute = upn.Contains('\\') ? "sAMAccountName" : "userPrincipalName";
            string filter = "(&(objectCategory=person)(" + attribute + "=" + EscapeFilterValue(upn.Substring(upn.IndexOf('\\') + 1)) + "))";
            try
            {
                string distinguishedName = _directorySearcherWrapper.FindAll(new DirectorySearcher(new DirectoryEntry(globalCatalog)), filter).Keys.FirstOrDefault();
                if (string.IsNullOrEmpty(distinguishedName)) return false;
                using (var entry = new DirectoryEntry(globalCatalog, distinguishedName, password))
                {
                    // Reading the properties makes the bind happen.
                    return entry.Properties != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>"DOMAIN\account" is looked up by account name, any other form by principal or account name.</summary>
        public string GetDomainUserEmailFromAd(string userName)
        {
            if (string.IsNullOrEmpty(userName)) return string.Empty;
            return userName.Contains('\\') ? GetDomainUserEmailByNetBiosNameAndSamaAccount(userName) : GetDomainUserEmail(userName);
        }

        /// <summary>
        /// The names of groupNames, as given, of the groups the user is directly a member of; a
        /// group matches by its common name or its distinguished name, ignoring case.
        /// </summary>
        public List<string> GetSecurityGroups(string userName, List<string> groupNames)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(userName) || groupNames == null || groupNames.Count == 0) return result;

            string value = EscapeFilterValue(userName.Substring(userName.IndexOf('\\') + 1));
            string filter = "(&(objectCategory=person)(|(userPrincipalName=" + value + ")(sAMAccountName=" + value + ")(mail=" + value + ")))";
            var memberOf = new List<string>();
            foreach (var user in _directorySearcherWrapper.FindAll(GetDirectorySearcherFromCurrentForest(), filter).Values)
            {
                var attribute = user.FirstOrDefault(a => string.Equals(a.Key, "memberof", StringComparison.OrdinalIgnoreCase));
                if (attribute.Value != null) memberOf.AddRange(attribute.Value.Select(v => v.ToString()));
            }

            foreach (string groupName in groupNames)
            {
                bool member = memberOf.Any(dn => string.Equals(dn, groupName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(CommonName(dn), groupName, StringComparison.OrdinalIgnoreCase));
                if (member) result.Add(groupName);
            }
            return result;
        }

        private string FindUserMail(string filter)
        {
            foreach (var user in _directorySearcherWrapper.FindAll(GetDirectorySearcherFromCurrentForest(), filter).Values)
            {
                var mail = user.FirstOrDefault(a => string.Equals(a.Key, "mail", StringComparison.OrdinalIgnoreCase));
                if (mail.Value != null && mail.Value.Count > 0) return mail.Value[0].ToString();
            }
            return string.Empty;
        }

        private string LdapPath(string distinguishedName)
        {
            if (string.IsNullOrEmpty(_ldapServer)) return "LDAP://" + distinguishedName;
            return "LDAP://" + _ldapServer + (_ldapPort > 0 ? ":" + _ldapPort : string.Empty) + "/" + distinguishedName;
        }

        private string DirectoryServer()
        {
            return string.IsNullOrEmpty(_ldapServer)
                ? ConfigurationManager.AppSettings["ActiveDirectoryServer"] ?? IPGlobalProperties.GetIPGlobalProperties().DomainName
                : _ldapServer;
        }

        private static int GlobalCatalogPort()
        {
            return int.TryParse(ConfigurationManager.AppSettings["ActiveDirectoryGlobalCatalogPort"], out int port) ? port : DefaultGlobalCatalogPort;
        }

        /// <summary>The value of the first CN part of a distinguished name.</summary>
        private static string CommonName(string distinguishedName)
        {
            string first = distinguishedName.Split(',')[0].Trim();
            return first.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? first.Substring(3) : first;
        }

        /// <summary>Escapes a value for an LDAP search filter, so that it cannot change the filter.</summary>
        private static string EscapeFilterValue(string value)
        {
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
    }
}
