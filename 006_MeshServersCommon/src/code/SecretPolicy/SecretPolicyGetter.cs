/*
 * Builds SecretPolicy objects for user passwords and for client credential secrets from the
 * server's security settings. Each call loads a fresh SecuritySettings through the setting
 * manager. It takes the configured length bounds, or falls back to the constants here when a bound
 * is null. Both policies take the complexity flag and the disallowed-list flag from the same two
 * settings. Any failure while loading the settings surfaces as a SecretPolicyException.
 */
using System;
using MeshServersCommon.code.DB.Managers;
using MeshServersCommon.code.DB.Repositories;
using MeshServersCommon.code.ServerSettings;

namespace MeshServersCommon.code.SecretPolicy
{
    public class SecretPolicyGetter : ISecretPolicyGetter
    {
        private readonly IServerSettingManager _serverSettingManager;
        /// <summary>
        /// Fallback bounds apply only when the matching setting is null; a missing user minimum,
        /// for example, gives 8.
        /// </summary>
        private const int UserPasswordMinimumLength = 8;
        private const int UserPasswordMaximumLength = 255;

        /// <summary>
        /// Client credential secrets default to a longer minimum than user passwords: 12 against 8.
        /// </summary>
        private const int ClientCredentialMinimumLength = 12;
        private const int ClientCredentialMaximumLength = 255;

        public SecretPolicyGetter(IServerSettingManager serverSettingManager = null)
        {
            // When no manager is passed, a new ServerSettingManager over a new
            // ServerSettingRepository is created.
            _serverSettingManager = serverSettingManager ?? new ServerSettingManager(new ServerSettingRepository());
        }

        public SecretPolicy GetUserPasswordPolicy()
        {
            var securitySettings = GetSecurityServerSettings();

            return new SecretPolicy
            {
                MinimumLength = securitySettings.UserPasswordMinimumLength ?? UserPasswordMinimumLength,
                MaximumLength = securitySettings.UserPasswordMaximumLength ?? UserPasswordMaximumLength,
                IsComplexityRequired = securitySettings.IsPasswordComplexityRequired,
                IsPasswordDisallowedListCheckingEnabled = securitySettings.IsPasswordDisallowedListCheckingEnabled
            };
        }

        public SecretPolicy GetClientCredentialSecretPolicy()
        {
            var securitySettings = GetSecurityServerSettings();

            return new SecretPolicy
            {
                MinimumLength = securitySettings.ClientCredentialsMinimumLength ?? ClientCredentialMinimumLength,
                MaximumLength = securitySettings.ClientCredentialsMaximumLength ?? ClientCredentialMaximumLength,
                IsComplexityRequired = securitySettings.IsPasswordComplexityRequired,
                IsPasswordDisallowedListCheckingEnabled = securitySettings.IsPasswordDisallowedListCheckingEnabled
            };
        }

        /// <summary>
        /// Settings are read again on every policy request, so a change in stored settings shows up
        /// in the next policy built.
        /// </summary>
        private SecuritySettings GetSecurityServerSettings()
        {
            try
            {
                var securitySettings = new SecuritySettings(_serverSettingManager);
                securitySettings.GetServerSettings();

                return securitySettings;
            }
            catch (Exception)
            {
                // Any exception from construction or loading is replaced by this one, and no inner
                // exception is attached.
                throw new SecretPolicyException("Failed to get security settings");
            }
        }
    }
}
