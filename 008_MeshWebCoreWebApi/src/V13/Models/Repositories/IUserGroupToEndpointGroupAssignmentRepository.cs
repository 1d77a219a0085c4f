/*
 * Declares links between user groups and endpoint groups for a caller: listing, assigning and
 * disassociating.
 */
using MeshServersCommon.code;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IUserGroupToEndpointGroupAssignmentRepository
    {
        OperationResult GetAll(string endpointGroupId, CallerUserInfo userInfo);
        OperationResult Assign(int userGroupId, string endpointGroupId, CallerUserInfo userInfo);
        /// <summary>
        /// Takes the endpoint group id first, the reverse of the order used by Assign.
        /// </summary>
        OperationResult Disassociate(string endpointGroupId, int userGroupId, CallerUserInfo userInfo);
    }
}
