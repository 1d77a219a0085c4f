using System;
using MeshServersCommon.code.ServerSettings;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Makes the settings object of each server component, on the shared settings manager.
    /// </summary>
    public class ServerFactory : IServerFactory
    {
        public IServerSettings CreateServer(ServerName serverName)
        {
            switch (serverName)
            {
                case ServerName.AjaxServer:
                    return new AjaxServerSettings();
                case ServerName.ManageabilityServer:
                    return new ManageabilityServerSettings();
                case ServerName.SwarmServer:
                    return new SwarmServerSettings();
                case ServerName.WebServer:
                    return new WebServerSettings();
                case ServerName.RecoveryServer:
                    return new RecoveryServerSettings();
                case ServerName.SecuritySetting:
                    return new SecuritySettings();
                default:
                    throw new ArgumentOutOfRangeException(nameof(serverName));
            }
        }
    }
}
