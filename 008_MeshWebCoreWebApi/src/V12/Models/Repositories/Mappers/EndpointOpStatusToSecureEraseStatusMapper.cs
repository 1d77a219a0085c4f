/*
 * Translates an endpoint operation status from the AMT API stack into the status reported for a
 * remote secure erase request.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.V12.Models.Repositories.Mappers
{
    public class EndpointOpStatusToSecureEraseStatusMapper : IEndpointOpStatusToSecureEraseStatusMapper
    {
        /// <summary>
        /// Each of the nine listed statuses maps to the RemoteEraseStatus member of the same name.
        /// A value not listed here is not thrown as an error but goes to the default branch.
        /// </summary>
        public RemoteEraseStatus Map(EndpointOpStatus endpointOpStatus)
        {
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

                // Any status without its own case is reported as InternalServerError.
                default:
                    return RemoteEraseStatus.InternalServerError;
            }
        }
    }
    
}
