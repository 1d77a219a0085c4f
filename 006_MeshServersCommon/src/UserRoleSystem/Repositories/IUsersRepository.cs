/*
 * User data-access contract: read one user or a tenant's users with nullable tenant ids, add,
 * update or delete lists of users, and parse a DataTable result. All six calls return
 * OperationResult.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public interface IUsersRepository
    {
        OperationResult GetUserById(Guid userId, Guid? tenantId);
        OperationResult GetTenantUsers(Guid? tenantId);
        OperationResult AddUsers(List<User> users);
        OperationResult UpdateUsers(List<User> users);
        OperationResult DeleteUsers(List<User> users);
        OperationResult ParseQueryResultIntoListOfUsers(DataTable queryResult);
    }
}
