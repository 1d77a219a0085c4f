/*
 * Declares the conversion of an EndpointOpStatus into the RemoteEraseStatus returned by the erase
 * operations.
 */
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;

namespace MeshWebCore.WebApi.Models.Repositories.Mappers
{
    public interface IEndpointOpStatusToSecureEraseStatusMapper
    {
        RemoteEraseStatus Map(EndpointOpStatus endpointOpStatus);
    }
}
