/*
 * Exposes Active Directory checks through IWebToolsWrapper by delegating to
 * ActiveDirectoryService: user lookup by UPN, credential validation against a global catalog port,
 * object and security-group existence, and domain e-mail retrieval. Each method builds a fresh
 * service with a null argument, so no connection or state is kept between calls.
 */
using MeshServersCommon.code.AD;
using System.Web;

namespace MeshWebCore.WebApi.WebToolsWrappers
{
    public class WebToolsWrapper : IWebToolsWrapper
    {
        /// <summary>
        /// The UPN is checked through the service's e-mail based user validation.
        /// </summary>
        public bool IsUpnInDomain(string UPN)
        {
            IActiveDirectoryService _service = new ActiveDirectoryService(null);
            return _service.ValidDomainUserByEmail(UPN);

        }

        /// <summary>
        /// The port, UPN and password are handed straight to the service; this wrapper stores none
        /// of them.
        /// </summary>
        public bool IsWindowsCredentialsValid(int globalCatalogPort, string upn, string password)
        {
            IActiveDirectoryService _service = new ActiveDirectoryService(null);
            return _service.IsWindowsCredentialsValid(globalCatalogPort, upn, password);
        }

        public bool IsObjectInDomain(string name)
        {
            IActiveDirectoryService _service = new ActiveDirectoryService(null);
            return _service.ObjectExists(name);

        }

        public bool IsSecurityGroupInDomain(string distinguishedName)
        {
            IActiveDirectoryService _service = new ActiveDirectoryService(null);
            return _service.SecurityGroupExists(distinguishedName);
        }

        public string GetDomainUserEmail(string userName)
        {
            IActiveDirectoryService _service = new ActiveDirectoryService(null);
            return _service.GetDomainUserEmailFromAd(userName);
        }
    }
}
