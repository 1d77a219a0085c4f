/*
 * Declares user-group operations scoped by the caller's CallerUserInfo, with integer group ids.
 * GetAll returns its list directly; the single-group reads and the writes return an
 * OperationResult.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Helpers;
using System.Collections.Generic;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Models.Repositories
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
