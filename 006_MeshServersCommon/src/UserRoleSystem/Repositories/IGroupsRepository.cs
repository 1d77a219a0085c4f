/*
 * Group data-access contract. It reads groups by tenant, id, or name plus tenant, and adds or
 * deletes groups as lists, with every call returning an OperationResult. GetTenantGroups accepts a
 * null tenant id. ParseQueryResultIntoListOfGroups takes a raw DataTable.
 */
using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using System;
using System.Collections.Generic;
using System.Data;

namespace MeshServersCommon.UserRoleSystem.Repositories
{
    public interface IGroupsRepository
    {
        OperationResult GetTenantGroups(Guid? tenantId);
        OperationResult GetGroupById(int groupId);
        OperationResult AddGroups(List<Group> groups);
        OperationResult DeleteGroups(List<Group> groups);
        OperationResult GetGroupByNameAndTenantId(string groupName, Guid tenantId);
        OperationResult ParseQueryResultIntoListOfGroups(DataTable queryResult);
    }
}
