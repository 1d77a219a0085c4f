/*
 * Declares translation of an endpoint operation status into the RemoteEraseStatus used by erase
 * operations.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.V13.Models.Repositories.Mappers
{
    public interface IEndpointOpStatusToSecureEraseStatusMapper
    {
        RemoteEraseStatus Map(EndpointOpStatus endpointOpStatus);
    }
}
