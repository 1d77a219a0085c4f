using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.Identity;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V12.Models;
using MeshWebCore.WebApi.V12.Models.Repositories;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Managers;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshWebCore.WebApi.Loggers;
using System.Net;
using NLog;
using static MeshServersCommon.code.Globals;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshWebCore.WebApi.Models;

namespace MeshWebCore.WebApi.V12.Controllers
{
    /// <summary>
    /// Describes the possible operations relating to UserGroupMemberships of Mosh.
    /// </summary>
    [RouteMultiPrefix("api/v12/userGroupMemberships")]
    public class UserGroupMembershipsV12Controller : ApiController
    {
        private readonly IUserGroupMembershipRepository userGroupMembershipRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IGroupManagerWrapper groupManagerWrapper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor. Web API builds a controller per request, so this is the
        /// request's start time, shared by every audit entry of that request while each end time is
        /// taken when its entry is written.
        /// </summary>
        private readonly DateTime execStartTime;


        /// <summary>
        /// All dependencies come from the container; the audit logger and repository are used on
        /// every write path.
        /// </summary>
        public UserGroupMembershipsV12Controller(IUserGroupMembershipRepository userGroupMembershipRepository, 
            ICallerInfoHelper callerInfoHelper,
            IGroupManagerWrapper groupManagerWrapper,
            IEmaAuditLogger emaAuditLogger)
        {
            this.userGroupMembershipRepository = userGroupMembershipRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.groupManagerWrapper = groupManagerWrapper;
            _emaAuditLogger = emaAuditLogger;

            execStartTime = DateTime.UtcNow;
        }
        // We need to have an empty constructor for the built-in dependency resolver to be able to instantiate this controller.
        public UserGroupMembershipsV12Controller() { }

        /// <summary>
        /// Returns the members of the specified Mosh User Group.
        /// </summary>
        /// <remarks>
        /// The methods requires the Authorization header to contain the token of a valid logged in MOSH user with the Editor or Administrator claim.<para />
        /// <para />
        /// Below is a summary of the success and error codes returned from this method: <para />
        /// 200 OK - Mosh UserGroupMembership returned successfully; <para />
        /// 400 BadRequest - UserGroupId value is missing; <para />
        /// 404 NotFound - UserGroup doesnt exist; <para />
        /// 500 InternalServerError - Unexpected failure returning Mosh UserGroupMemberships.
        /// </remarks>
        /// <param name="userGroupId">User Group Id value</param>
        /// <returns>Collection of UserGroupMember</returns>
        [Route("{userGroupId?}")]
        [HttpGet]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<UserGroupMember>))]
        [Obsolete]
        public IHttpActionResult GetNames([FromUri] int userGroupId)
        {
            // Zero and negative ids are rejected with 400 before the caller or the group is looked
            // up.
            if (userGroupId <= 0)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }

            // The caller's role and tenantId come from the authenticated identity and decide which
            // groups may be read.
            CallerUserInfo caller = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            if (int.TryParse(userGroupId.ToString(), out int groupId))
            {
                var group = groupManagerWrapper.GetGroupById(groupId);

                // The tenant rule is checked before any member names are read, so a caller outside
                // the group's tenant gets no data.
                if (group is null || (caller.role != RolesRepository.RoleEnum.GlobalAdministrator && @caller.tenantId != group.TenantId))
                {
                    return NotFound();
                }
            }
            else
            {
                return NotFound();
            }


            var userGroupMembership = new List<UserGroupMember>();

            try
            {
                
                    userGroupMembership = userGroupMembershipRepository.GetUserNamesByGroupId(userGroupId.ToString(), caller.tenantId);
               
            }
            // If something went wrong on the server, download the response with InternalServerError (500) back to the client.
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(caller.userId).Error("Unexpected failure executing GET method to retreive users in group.");
                return InternalServerError(e);
            }

            return Ok(userGroupMembership);
        }

        /// <summary>
        /// Adds a Mosh User to Mosh User Group if given parameters are valid
        /// </summary>
        /// <remarks>
        /// The methods requires the Authorization header to contain the token of a valid logged in MOSH user with the Editor or Administrator claim.<para />
        /// <para />
        /// Below is a summary of the success and error codes returned from this method: <para />
        /// 200 OK - Mosh UserGroupMembership inserted succesfully; <para />
        /// 400 BadRequest - request body is not an valid model; <para />
        /// 500 InternalServerError - Unexpected failure inserting Mosh UserGroupMembership.
        /// </remarks>
        /// <param name="userGroupMembership">Valid UserGroupMembership model used to populate the UserGroupMembership values.</param>
        /// <param name="userGroupId">User Group Id value</param>
        /// <returns>Collection of the added UserGroupMember</returns> 
        [ResponseType(typeof(List<UserGroupMember>))]
        [Route("{userGroupId?}/addMembers")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Obsolete]
        public IHttpActionResult Post([FromBody] List<UserGroupMember> userGroupMembership, string userGroupId = null)
        {

            // A missing or unparsable body binds to null and is answered before ModelState, so the
            // model error code is returned instead of a ModelState error.
            if (userGroupMembership == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            // The route marks the id optional, so an absent id reaches this check and gets 400
            // rather than a route miss.
            if (string.IsNullOrEmpty(userGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }


            CallerUserInfo caller = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            Group group;
            // A non-numeric id cannot name a group and is answered as NotFound, not as 400.
            if (int.TryParse(userGroupId, out int groupId))
            {
                group = GroupManager.GetGroupById(groupId);

                // Groups of another tenant give the same NotFound as a missing group, so the
                // response does not tell a non-GlobalAdministrator whether the id exists.
                // GlobalAdministrator skips the tenant comparison and may change any group.
                if (group is null || (caller.role != RolesRepository.RoleEnum.GlobalAdministrator && @caller.tenantId != group.TenantId))
                {
                    return NotFound();
                }
            }
            else
            {
                return NotFound();
            }


            var results = new List<UserGroupMember>();
            var added = new List<UserGroupMember>();

            try
            {
                // Check users are in the same tenant as group and remove them from the list if not.
                foreach (var user in userGroupMembership)
                {
                    // Only UserName is checked here; the rest of each entry, including any UserId,
                    // reaches the repository as sent.
                    if (!string.IsNullOrEmpty(user.UserName))
                    {
                        var mUser = IdentityWebTools.GetUser(user.UserName);
                        if (!(mUser is null))
                        {
                            var dUser = UserManager.GetUserById(mUser.Id);
                            // The null test must come before the cast, since casting a null
                            // TenantId to Guid would throw.
                            if (!(dUser is null) && dUser.TenantId != null && group.TenantId == (Guid)dUser.TenantId)
                                added.Add(user);
                        }
                    }
                }

                // An empty request body also ends here, since no entries can be kept.
                if (added.Count > 0)
                {
                    // The request list is replaced by the kept subset, so rejected entries are
                    // dropped without an error while the others go ahead.
                    userGroupMembership = added;
                }
                else {
                    // This 400 has an empty body, unlike the other 400s, which carry an
                    // ExtendedError code.
                    return StatusCode(HttpStatusCode.BadRequest);
                }


                // The group id goes to the repository as the original string, which parsed as an
                // int above.
                results = userGroupMembershipRepository.AddUserToUserGroup(userGroupMembership, userGroupId);

                // The name is read after the change and is used only for the audit text.
                var groupName = userGroupMembershipRepository.GetGroupNameByGroupId(userGroupId);
                if (groupName is null)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error(@"Cannot get user group name for " + userGroupId + ".");
                    return InternalServerError(new Exception(@"Cannot get user group name for " + userGroupId + "."));
                }

                // Do auditing only when each each user is added into group
                var callerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);
                // One audit entry is written per member the repository returns, not per member
                // requested, so the log follows what was actually stored.
                foreach (var membership in results)
                {
                    _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.UsersInGroupAdded,
                        TenantId = caller.tenantId,
                        Uri = callerInfo.Uri,
                        ResourceId = userGroupId,
                        ResourceType = LogResourceType.USER_GROUP,
                        ResourceName = groupName,
                        CallerId = caller.userId,
                        CallerName = caller.userName,
                        CallerIpAddress = callerInfo.CallerIPAddress,
                        CallerUserAgent = callerInfo.CallerUserAgent,
                        Event = $"User '{membership.UserId}'-'{membership.UserName}' Added to User Group '{groupName}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
            }
            // If something went wrong on the server, download the response with InternalServerError (500) back to the client.
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(caller.userId).Error("Unexpected failure executing POST method inserting users in group");
                return InternalServerError(e);
            }

            return Ok(results);
        }

        /// <summary>
        /// Removes given user(s) from provided User Group
        /// </summary>
        /// <remarks>
        /// The methods requires the Authorization header to contain the token of a valid logged in MOSH user with the Editor or Administrator claim.<para />
        /// <para />
        /// Below is a summary of the success and error codes returned from this method: <para />
        /// 200 OK - Mosh UserGroupMembership removed succesfully; <para />
        /// 400 BadRequest - request body is not an valid model; <para />
        /// 500 InternalServerError - Unexpected failure removing Mosh UserGroupMembership.
        /// </remarks>
        /// <param name="userGroupMembership">UsergGroupMembership body to be removed.</param>
        /// <param name="userGroupId">User Group Id value</param>
        /// <returns>Collection of the removed UserGroupMember</returns>
        [ResponseType(typeof(List<UserGroupMember>))]
        [Route("{userGroupId?}/removeMembers")]
        [HttpPost]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
        [Obsolete]
        public IHttpActionResult RemoveMembers([FromBody] List<UserGroupMember> userGroupMembership, string userGroupId = null)
        {
            if (userGroupMembership == null)
            {
                return BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
            }
            if (string.IsNullOrEmpty(userGroupId))
            {
                return BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
            }
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }


            CallerUserInfo caller = this.callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            Group group;
            if (int.TryParse(userGroupId, out int groupId))
            {
                group = GroupManager.GetGroupById(groupId);

                // Same tenant rule as adding: another tenant's group answers NotFound unless the
                // caller is a GlobalAdministrator.
                if (group is null || (caller.role != RolesRepository.RoleEnum.GlobalAdministrator && @caller.tenantId != group.TenantId))
                {
                    return NotFound();
                }
            }
            else
            {
                return NotFound();
            }

            var results = new List<UserGroupMember>();
            var removed = new List<UserGroupMember>();

            try
            {
                // Check users are in the same tenant as group and remove them from the list if not.
                foreach (var user in userGroupMembership)
                {
                    // Entries without a UserName are skipped, not rejected.
                    if (!string.IsNullOrEmpty(user.UserName))
                    {
                        var mUser = IdentityWebTools.GetUser(user.UserName);
                        if (!(mUser is null))
                        {
                            var dUser = UserManager.GetUserById(mUser.Id);
                            if (!(dUser is null) && dUser.TenantId != null && group.TenantId == (Guid)dUser.TenantId)
                                removed.Add(user);
                        }
                    }
                }

                // Removal is attempted only when at least one entry passed the tenant filter.
                if (removed.Count > 0)
                {
                    userGroupMembership = removed;
                }
                else {
                    return StatusCode(HttpStatusCode.BadRequest);
                }

                results = userGroupMembershipRepository.RemoveUserFromUserGroup(userGroupMembership, userGroupId);

                var groupName = userGroupMembershipRepository.GetGroupNameByGroupId(userGroupId);
                if (groupName is null)
                {
                    WebApiLogger.GetNLogger(caller.userId).Error(@"Cannot get user group name for " + userGroupId + ".");
                    return InternalServerError(new Exception(@"Cannot get user group name for " + userGroupId + "."));
                }

                // Do auditing only when each each user is removed into group
                var callerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);
                // One UsersInGroupRemoved entry per member the repository reports as removed.
                foreach (var membership in results)
                {
                    _emaAuditLogger.LogAudit(new EmaAuditLogEntry
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.UsersInGroupRemoved,
                        TenantId = caller.tenantId,
                        Uri = callerInfo.Uri,
                        ResourceId = userGroupId,
                        ResourceType = LogResourceType.USER_GROUP,
                        ResourceName = groupName,
                        CallerId = caller.userId,
                        CallerName = caller.userName,
                        CallerIpAddress = callerInfo.CallerIPAddress,
                        CallerUserAgent = callerInfo.CallerUserAgent,
                        Event = $"User '{membership.UserId}'-'{membership.UserName}' Removed from User Group '{groupName}'",
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
            }
            // If something went wrong on the server, download the response with InternalServerError (500) back to the client.
            catch (Exception e)
            {
                WebApiLogger.GetNLogger(caller.userId).Error("Unexpected failure removing members from User Group with ID " + userGroupId);
                // Only the message is passed on, not the original exception with its stack trace,
                // unlike the add endpoint.
                return InternalServerError(new Exception(e.Message));
            }

            return Ok(results);
        }
    }
}
