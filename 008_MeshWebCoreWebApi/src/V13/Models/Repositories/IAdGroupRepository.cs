/*
 * Declares storage for AD groups. Every call wraps its data in a DbOperationResult, and Update
 * returns its own response type.
 */
using MeshWebCore.Identity.Models;
using MeshServersCommon.code;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi.V13.Models.Repositories
{
    public interface IAdGroupRepository
    {
        DbOperationResult<ADGroupResponse> Add(AdGroup adGroup);
        DbOperationResult<ADGroupUpdateResponse> Update(AdGroup adGroup);
        DbOperationResult<List<ADGroupResponse>> GetAdGroups();
        DbOperationResult<ADGroupResponse> GetAdGroupById(Guid adGroupId);
        DbOperationResult<AdGroup> GetAdGroupByName(string name);
        DbOperationResult<ADGroupResponse> DeleteAdGroup(Guid adGroupId);
        /// <summary>
        /// Membership is handled for one user across a list of group ids, and cleanupOnly narrows
        /// the call to cleanup.
        /// </summary>
        DbOperationResult<ADGroupResponse> HandleAdGroupMembership(List<Guid> adGroups, Guid userId, bool cleanupOnly);
    }
}
