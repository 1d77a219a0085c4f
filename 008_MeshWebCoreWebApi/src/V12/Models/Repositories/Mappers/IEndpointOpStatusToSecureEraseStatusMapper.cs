/*
 * Declares a one-way translation from an endpoint EndpointOpStatus to a RemoteEraseStatus.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.V12.Models.Repositories.Mappers
{
    public interface IEndpointOpStatusToSecureEraseStatusMapper
    {
        RemoteEraseStatus Map(EndpointOpStatus endpointOpStatus);
    }
}
