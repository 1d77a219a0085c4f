/*
 * Declares caller-scoped create, read, update and delete for user groups by integer id. Only
 * GetAll returns data directly; the other methods wrap their results in an OperationResult.
 */
using MeshServersCommon.code;
using MeshWebCore.WebApi.Helpers;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models.Repositories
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
