/*
 * Declares listing, assigning and disassociating user groups on an endpoint group, all
 * caller-scoped and returning an OperationResult. Disassociate takes the endpoint group id first,
 * the reverse of Assign.
 */
using MeshServersCommon.code;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IUserGroupToEndpointGroupAssignmentRepository
    {
        OperationResult GetAll(string endpointGroupId, MeshWebCore.WebApi.Helpers.CallerUserInfo userInfo);
        OperationResult Assign(int userGroupId, string endpointGroupId, MeshWebCore.WebApi.Helpers.CallerUserInfo userInfo);
        OperationResult Disassociate(string endpointGroupId, int userGroupId,
            MeshWebCore.WebApi.Helpers.CallerUserInfo userInfo);
    }
}
