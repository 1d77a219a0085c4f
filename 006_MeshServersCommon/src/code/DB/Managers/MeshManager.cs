/*
 * Static facade that forwards mesh queries to a shared endpoint-group manager and a mesh
 * repository. Both are created once, when the class is first used.
 */
using MeshServersCommon.code.AccessRight.Manager;
using MeshServersCommon.code.DB.Models;
using MeshServersCommon.code.DB.Repositories;
using System;
using System.Collections.Generic;

namespace MeshServersCommon.code.DB.Managers
{
    public class MeshManager
    {
        private static readonly IEndpointGroupManager EndpointGroupManager = new EndpointGroupManager(null);

        private static readonly MeshRepository MeshRepository = new MeshRepository();

        public static List<Dictionary<string, object>> GetMeshListByMultipleUserId(string domainEntities)
        {
            return EndpointGroupManager.GetEndpointGroupListByMultipleUserId(domainEntities);
        }

        public static bool AddMesh(MeshModel mesh, Guid userId)
        {
            return MeshRepository.AddMesh(mesh, userId);
        }

        public static MeshModel GetMeshByNodeId(byte[] nodeId)
        {
            // A failed operation result becomes null, so callers must test for null rather than
            // catch an error; on success the cast throws if Result is not a MeshModel.
            OperationResult result = MeshRepository.GetMeshByNodeId(nodeId);
            if (!result.Success)
            {
                return null;
            }

            return (MeshModel)result.Result;
        }
    }
}
