/*
 * Creates the settings object for a server chosen by ServerName.
 */
using MeshServersCommon.code.ServerSettings;

namespace MeshWebCore.WebApi.Models
{
    public interface IServerFactory
    {
        IServerSettings CreateServer(ServerName serverName);
    }
}
