namespace MeshWebCore.WebApi.WebToolsWrappers
{
    /// <summary>
    /// Directory lookups. Names arrive in different forms: UPN, plain name, distinguished name.
    /// Credential checks take the global catalog port explicitly.
    /// </summary>
    public interface IWebToolsWrapper
    {
        /// <summary>
        /// Check is UPN (fully qualified username/email address) is in domain.
        /// </summary>
        bool IsUpnInDomain(string UPN);

        /// <summary>
        /// Checks is username/password are valid Windows credentials.
        /// </summary>
        bool IsWindowsCredentialsValid(int globalCatalogPort, string upn, string password);

        /// <summary>
        /// Checks if object (user or group) is in domain.
        /// </summary>
        bool IsObjectInDomain(string name);

        /// <summary>
        /// Checks if security group is in domain.
        /// </summary>
        bool IsSecurityGroupInDomain(string distinguishedName);

        /// <summary>
        /// Gets user's email address from domain. 
        /// </summary>
        string GetDomainUserEmail(string userName);
    }
}
