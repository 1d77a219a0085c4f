/*
 * Declares user-group management for a caller, with groups identified by integer id. Listing
 * returns a List<UserGroup>, while fetch, add, update and delete return an OperationResult.
 */
using MeshServersCommon.code;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IUserGroupRepository
    {
        List<UserGroup> GetAll(CallerUserInfo userInfo);
        OperationResult GetById(int userGroupId, CallerUserInfo userInfo);
        OperationResult Add(UserGroup userGroup, CallerUserInfo userInfo);
        OperationResult Update(int userGroupId, UserGroup userGroup, CallerUserInfo userInfo);
        OperationResult Delete(int userGroupId, CallerUserInfo userInfo);
    }
}
