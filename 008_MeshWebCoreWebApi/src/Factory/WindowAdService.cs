using System.Collections.Generic;
using System.Threading.Tasks;
using MeshServersCommon.code.AD;

namespace MeshWebCore.WebApi.Factory
{
    /// <summary>
    /// Service for interacting with Windows Active Directory.
    /// </summary>
    public class WindowAdService : IAdService
    {
        private readonly IActiveDirectoryService _activeDirectoryService;

        /// <summary>
        /// The directory service is shared with the factory; this class only forwards calls to it.
        /// </summary>
        public WindowAdService(IActiveDirectoryService activeDirectoryService)
        {
            _activeDirectoryService = activeDirectoryService;
        }

        /// <summary>
        /// Checks if a security group exists in Windows AD.
        /// </summary>
        /// <param name="groupName">Name of the security group.</param>
        /// <returns>True if the group exists, false otherwise.</returns>
        public async Task<bool> SecurityGroupExists(string groupName)
        {           
            // The directory call is synchronous; Task.Run moves it onto the thread pool so callers
            // can await it. The group name is passed on without a blank check.
            return  await Task.Run(() => _activeDirectoryService.SecurityGroupExists(groupName)) ;
        }

        /// <summary>
        /// Gets the email address for a domain user.
        /// </summary>
        /// <param name="userName">Domain username.</param>
        /// <returns>Email address of the user.</returns>
        public async Task<string> GetDomainUserEmail(string userName)
        {
            // Also synchronous underneath. The user name is passed on unchecked, unlike in
            // GetSecurityGroups.
            return await Task.Run(() => _activeDirectoryService.GetDomainUserEmailFromAd(userName));
        }

        /// <summary>
        /// Gets the security groups a user belongs to.
        /// </summary>
        /// <param name="userName">Domain username.</param>
        /// <param name="groupNames">List of group names to check membership for.</param>
        /// <returns>List of group names the user belongs to.</returns>
        public async Task<List<string>> GetSecurityGroups(string userName, List<string> groupNames)
        {
            // Same guard as the Azure AD service: a blank user name or an empty or null list
            // returns an empty list without querying the directory.
            if (string.IsNullOrWhiteSpace(userName) || groupNames == null || groupNames.Count == 0)
            {
                return new List<string>();
            }

            return await Task.Run(() => _activeDirectoryService.GetSecurityGroups(userName, groupNames));
        }
    }
}
