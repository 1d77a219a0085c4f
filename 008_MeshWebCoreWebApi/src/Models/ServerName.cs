/*
 * Names the server kinds whose settings IServerFactory.CreateServer builds.
 */
namespace MeshWebCore.WebApi.Models
{
    public enum ServerName
    {
        AjaxServer,
        ManageabilityServer,
        SwarmServer,
        WebServer,
        RecoveryServer,
        SecuritySetting
    }
}
