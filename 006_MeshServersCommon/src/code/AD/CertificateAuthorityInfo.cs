using System.Collections.Generic;
using System.DirectoryServices;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.ServerSettings;

namespace MeshServersCommon.code.AD
{
    /// <summary>
    /// Reads the certificate authorities of this machine's domain from the public key services of
    /// the directory configuration: each enterprise CA with its host name, templates and
    /// certificate, then the trusted root CAs. The directory is reached on the LDAP connection port
    /// of the web server settings.
    /// </summary>
    public class CertificateAuthorityInfo
    {
        private const string PublicKeyServices = "CN=Public Key Services,CN=Services,";

        private readonly IServerSettingManager _serverSettingManager;

        public CertificateAuthorityInfo(IServerSettingManager serverSettingManager)
        {
            _serverSettingManager = serverSettingManager;
        }

        public List<CertificateAuthority> GetCertificateAuthoritiesTemplatesAndTrustedRoots()
        {
            var webServerSettings = new WebServerSettings(_serverSettingManager);
            webServerSettings.GetServerSettings(false);
            int port = webServerSettings.LdapConnectionPort ?? 0;
            string ldapRoot = "LDAP://" + IPGlobalProperties.GetIPGlobalProperties().DomainName + (port > 0 ? ":" + port : string.Empty) + "/";

            string configurationContext;
            using (var rootDse = new DirectoryEntry(ldapRoot + "RootDSE"))
            {
                configurationContext = rootDse.Properties["configurationNamingContext"].Value.ToString();
            }

            var authorities = new List<CertificateAuthority>();
            foreach (SearchResult entry in Find(ldapRoot + "CN=Enrollment Services," + PublicKeyServices + configurationContext, "(objectClass=pKIEnrollmentService)"))
            {
                CertificateAuthority authority = ToAuthority(entry, false);
                foreach (object template in entry.Properties["certificateTemplates"])
                {
                    authority.Templates.Add(template.ToString());
                }
                authorities.Add(authority);
            }
            foreach (SearchResult entry in Find(ldapRoot + "CN=Certification Authorities," + PublicKeyServices + configurationContext, "(objectClass=certificationAuthority)"))
            {
                authorities.Add(ToAuthority(entry, true));
            }
            return authorities;
        }

        private static List<SearchResult> Find(string containerPath, string filter)
        {
            var results = new List<SearchResult>();
            using (var container = new DirectoryEntry(containerPath))
            using (var searcher = new DirectorySearcher(container, filter))
            using (SearchResultCollection found = searcher.FindAll())
            {
                foreach (SearchResult result in found)
                {
                    results.Add(result);
                }
            }
            return results;
        }

        private static CertificateAuthority ToAuthority(SearchResult entry, bool isRoot)
        {
            var authority = new CertificateAuthority
            {
                CAName = First(entry, "cn"),
                DNSName = First(entry, "dNSHostName"),
                IsRoot = isRoot
            };
            if (entry.Properties["cACertificate"].Count > 0)
            {
                authority.RootCertificate = new X509Certificate2((byte[])entry.Properties["cACertificate"][0]);
            }
            return authority;
        }

        private static string First(SearchResult entry, string property)
        {
            return entry.Properties[property].Count > 0 ? entry.Properties[property][0].ToString() : null;
        }
    }
}
