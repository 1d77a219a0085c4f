/*
 * Declares one asynchronous operation that sets an endpoint's default KVM screen for a caller and
 * reports the outcome as an EndpointOpStatus.
 */
using System.Threading.Tasks;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAmtKvmRepository
    {
        Task<EndpointOpStatus> SetDefaultScreen(CallerUserInfo callerInfo, string endpointId, AmtKvmScreenSelection selection);
    }
}
