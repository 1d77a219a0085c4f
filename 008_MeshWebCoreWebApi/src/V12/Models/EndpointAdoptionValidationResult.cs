/*
 * Bundles an error code, the node info block and an auto-provision record that uses SecureString.
 */
namespace MeshWebCore.WebApi.V12.Models
{
    public class EndpointAdoptionValidationResult
    {
        public ErrorCode Error { get; set; }

        public MeshInterface.NodeInfoBlock NodeInfo { get; set; }

        public AmtSetup<System.Security.SecureString> AutoProvisionRecord { get; set; }
    }
}
