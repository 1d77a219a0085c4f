/*
 * Converts an endpoint operation status into the remote erase status of the same name, so endpoint
 * lookup and access failures can be reported as erase results.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.Models.Repositories.Mappers
{
    public class EndpointOpStatusToSecureEraseStatusMapper : IEndpointOpStatusToSecureEraseStatusMapper

    {
        public RemoteEraseStatus Map(EndpointOpStatus endpointOpStatus)
        {
            // Nine statuses map by matching name, checked one by one.
            switch (endpointOpStatus)
            {
                case EndpointOpStatus.InvalidEndpointId:
                    return RemoteEraseStatus.InvalidEndpointId;
                case EndpointOpStatus.NotFound:
                    return RemoteEraseStatus.NotFound;
                case EndpointOpStatus.UserWithoutAccess:
                    return RemoteEraseStatus.UserWithoutAccess;
                case EndpointOpStatus.ServiceNotAllowed:
                    return RemoteEraseStatus.ServiceNotAllowed;
                case EndpointOpStatus.AmtNotPresent:
                    return RemoteEraseStatus.AmtNotPresent;
                case EndpointOpStatus.FwNotReady:
                    return RemoteEraseStatus.FwNotReady;
                case EndpointOpStatus.BadProvisioningState:
                    return RemoteEraseStatus.BadProvisioningState;
                case EndpointOpStatus.Success:
                    return RemoteEraseStatus.Success;
                case EndpointOpStatus.NotRoutable:
                    return RemoteEraseStatus.NotRoutable;
                // Any other status value is reported as InternalServerError, so the method returns
                // a value for every input instead of throwing.
                default:
                    return RemoteEraseStatus.InternalServerError;
            }
        }
    }
}
