/*
 * Picks which directory service backs the IAdService calls. It reads the configured authentication
 * type through IAuthenticationTools and returns either a WindowAdService that wraps the Active
 * Directory service or an AzureAdService built from the server settings and the Graph client
 * wrapper. The four dependencies come in through the constructor and are held only to be handed to
 * whichever implementation gets built. Each CreateAdService call makes a new instance.
 */
using System;
using MeshServersCommon.code.AD;
using MeshServersCommon.code.DB.Managers;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Factory
{
    /// <summary>
    /// Implementation of the AD service factory.
    /// </summary>
    public class AdServiceFactory : IAdServiceFactory
    {
        private readonly IServerSettingManager _serverSettingManager;
        private readonly IActiveDirectoryService _activeDirectoryService;
        private readonly IAuthenticationTools _authenticationTools;
        private readonly IGraphServiceClientWrapper _graphServiceClientWrapper;

        public AdServiceFactory(IServerSettingManager serverSettingManager, IActiveDirectoryService activeDirectoryService,
            IAuthenticationTools authenticationTools, IGraphServiceClientWrapper graphServiceClientWrapper)
        {
            _serverSettingManager = serverSettingManager;
            _activeDirectoryService = activeDirectoryService;
            _authenticationTools = authenticationTools;
            _graphServiceClientWrapper = graphServiceClientWrapper;
        }

        /// <summary>
        /// Create instance of IAdService based on the AD authentication type.
        /// </summary>
        /// <returns>IADService implementation.</returns>
        /// <exception cref="ArgumentException"></exception>
        public IAdService CreateAdService()
        {
            switch(_authenticationTools.GetAuthType())
            {
                case MeshServersCommon.code.ServerSettings.AuthType.WindowsAuthentication:
                    return new WindowAdService(_activeDirectoryService);
                case MeshServersCommon.code.ServerSettings.AuthType.AzureAdAuthentication:
                    return new AzureAdService(_serverSettingManager, _graphServiceClientWrapper);
                default:
                    // Any other auth type raises an ArgumentException whose message is the text of
                    // the AD_INVALID_AUTHTYPE_500 extended error, so the caller never gets a
                    // fallback service.
                    throw new ArgumentException((ExtendedError.Create(ErrorCode.AD_INVALID_AUTHTYPE_500)).ToString());
            }
        }
    }
}
