using MeshInterface;
using System.Security;

namespace MeshWebCore.WebApi.V13.Models
{
    /// <summary>
    /// The outcome of checking an endpoint for adoption, with the V13 error codes and AMT setup.
    /// </summary>
    public class EndpointAdoptionValidationResult
    {
        public ErrorCode Error { get; set; }
        public NodeInfoBlock NodeInfo { get; set; }
        public AmtSetup<SecureString> AutoProvisionRecord { get; set; }
    }
}
