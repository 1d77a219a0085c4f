using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.ServerSettings;

namespace MeshWebCore.WebApi.Factory
{
    /// <summary>
    /// Service for interacting with Azure Active Directory (AAD).
    /// </summary>
    public class AzureAdService : IAdService
    {
        private readonly IGraphServiceClientWrapper _graphServiceClientWrapper;
        /// <summary>
        /// Graph marks Microsoft 365 groups with the "Unified" group type. Groups carrying it are
        /// excluded so that only security-style groups count.
        /// </summary>
        private const string Microsoft365Group = "Unified";

        public AzureAdService(IServerSettingManager serverSettingManager, IGraphServiceClientWrapper graphServiceClientWrapper)
        {
            var webServerSettings = new WebServerSettings(serverSettingManager);
            // Settings are read once per instance. Credentials therefore reflect the settings at
            // construction time.
            webServerSettings.GetServerSettings(false);
            // A supplied wrapper is reused but its credentials are overwritten below. A null
            // wrapper is replaced by a new one.
            _graphServiceClientWrapper = graphServiceClientWrapper ?? new GraphServiceClientWrapper();
            _graphServiceClientWrapper.InitializeCredentials(webServerSettings.AzureAdTenantId, webServerSettings.AzureAdClientId, webServerSettings.AzureAdClientSecretValue);
        }

        /// <summary>
        /// Checks if a security group exists in Azure AD.
        /// </summary>
        /// <param name="groupName">Name of the security group.</param>
        /// <returns>True if the group exists, false otherwise.</returns>
        public async Task<bool> SecurityGroupExists(string groupName)
        {
            // A blank name returns false without calling Graph.
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return false;
            }

            var groups = await _graphServiceClientWrapper.GetGroupsAsync(groupName);
            // A null group list makes the lifted comparison null > 0, which is false. So a missing
            // result also means the group does not exist.
            return groups?.FindAll(group => !group.GroupTypes.Contains(Microsoft365Group)).Count > 0;
        }

        /// <summary>
        /// Gets the email address for a domain user.
        /// </summary>
        /// <param name="userName">Domain username.</param>
        /// <returns>Email address of the user.</returns>
        public async Task<string> GetDomainUserEmail(string userName)
        {
            var user = await _graphServiceClientWrapper.GetUserAsync(userName);
            // The user principal name is returned as the e-mail. The result is null when no user
            // object comes back.
            return user?.UserPrincipalName;
        }

        /// <summary>
        /// Gets the security groups a user belongs to.
        /// </summary>
        /// <param name="userName">Domain username.</param>
        /// <param name="groupNames">List of group names to check membership for.</param>
        /// <returns>List of group names the user belongs to.</returns>
        public async Task<List<string>> GetSecurityGroups(string userName, List<string> groupNames)
        {
            var validGroups = new List<string>();
            // A blank user name or an empty or null list returns an empty list without calling
            // Graph.
            if (string.IsNullOrWhiteSpace(userName) || groupNames == null || !groupNames.Any())
            {
                return validGroups;
            }

            var groups = await _graphServiceClientWrapper.GetGroupsForUserAsync(userName);
            // Returns the requested names that match a membership display name case-insensitively,
            // in input order and input casing. Duplicates are kept. Example: ["Admins", "ops"] for
            // a user in "OPS" gives ["ops"].
            validGroups.AddRange(groupNames.Where(groupName =>  groups.Exists(group => group.DisplayName.Equals(groupName, System.StringComparison.OrdinalIgnoreCase))));

            return validGroups;
        }
    }
}
