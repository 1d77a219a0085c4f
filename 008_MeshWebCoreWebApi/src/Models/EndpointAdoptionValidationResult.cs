/*
 * Holds the outcome of validating an adoption: an error code, plus optional node information and
 * an auto-provisioning record.
 */
using MeshInterface;
using System.Security;

namespace MeshWebCore.WebApi.Models
{
    public class EndpointAdoptionValidationResult
    {
        public ErrorCode Error { get; set; }
        public NodeInfoBlock? NodeInfo { get; set; }
        public AmtSetup<SecureString>? AutoProvisionRecord { get; set; }
    }
}
