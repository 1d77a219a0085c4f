/*
 * Declares setting an endpoint's default KVM screen to one AmtKvmScreenSelection value, reporting
 * an EndpointOpStatus.
 */
using static MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels.Endpoint;
using System;
using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.Manager
{
    public interface IKvmManager
    {
        EndpointOpStatus SetDefaultScreen(Guid userId, string userName, string endpointId, AmtKvmScreenSelection selection);
    }
}
