/*
 * Declares links between integer user-group ids and string endpoint-group ids. Every call returns
 * an OperationResult.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Helpers;

namespace MeshWebCore.WebApi.V12.Models.Repositories
{
    public interface IUserGroupToEndpointGroupAssignmentRepository
    {
        OperationResult GetAll(string endpointGroupId, CallerUserInfo userInfo);
        OperationResult Assign(int userGroupId, string endpointGroupId, CallerUserInfo userInfo);
        /// <summary>
        /// The parameter order is reversed from Assign: the endpoint group id comes first, then the
        /// user group id.
        /// </summary>
        OperationResult Disassociate(string endpointGroupId, int userGroupId, CallerUserInfo userInfo);
    }
}
