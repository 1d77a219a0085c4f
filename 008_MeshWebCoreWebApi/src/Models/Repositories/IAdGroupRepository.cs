/*
 * Declares database operations on AD groups: add, update, list, look up by id or name, delete, and
 * handle a user's group memberships. Each returns a DbOperationResult wrapping its response type.
 */
using MeshServersCommon.code;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.Models.Repositories
{
    public interface IAdGroupRepository
    {
        DbOperationResult<ADGroupResponse> Add(AdGroup adGroup);
        DbOperationResult<ADGroupUpdateResponse> Update(AdGroup adGroup);
        DbOperationResult<List<ADGroupResponse>> GetAdGroups();
        DbOperationResult<ADGroupResponse> GetAdGroupById(Guid adGroupId);
        DbOperationResult<AdGroup> GetAdGroupByName(string name);
        DbOperationResult<ADGroupResponse> DeleteAdGroup(Guid adGroupId);
        DbOperationResult<ADGroupResponse> HandleAdGroupMembership(List<Guid> adGroups, Guid userId, bool cleanupOnly);
    }
}
