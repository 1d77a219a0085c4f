/*
 * Translates an endpoint operation status into the matching remote-erase status so erase callers
 * report the same outcome. Members that share a name are mapped one to one, and any other value
 * becomes an internal server error.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.V13.Models.Repositories.Mappers
{
    /// <summary>
    /// Maps an <see cref="EndpointOpStatus"/> to a <see cref="RemoteEraseStatus"/>.
    /// </summary>
    public class EndpointOpStatusToSecureEraseStatusMapper : IEndpointOpStatusToSecureEraseStatusMapper
    {
        /// <inheritdoc/>
        public RemoteEraseStatus Map(EndpointOpStatus endpointOpStatus)
        {
            // The switch lists each mapped member explicitly rather than casting numerically, so
            // the two enums may differ in underlying values without breaking the mapping.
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
                // Any EndpointOpStatus not listed above, including a value added to the enum
                // later, falls here and is reported as InternalServerError rather than throwing.
                default:
                    return RemoteEraseStatus.InternalServerError;
            }
        }
    }
}
