/*
 * Contract that EndpointGroupOperation implements: create an endpoint group's certificate-backed
 * policy block, then later dispose of its certificate.
 */
using MeshInterface;

namespace MeshWebCore.Common
{
    public interface IEndpointGroupOperation
    {
        (string errorMessage, PolicyInfoBlock policyInfoBlock) CreatePolicyBlock(string endpointGroupName, string tenantName, string endpointGroupPassword);
        void CleanupAndDisposeCertInPolicyBlock(PolicyInfoBlock policyInfoBlock);
    }
}
