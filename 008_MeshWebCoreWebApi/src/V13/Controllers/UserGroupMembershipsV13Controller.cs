using MeshWebCore.Identity;
using MeshWebCore.Identity.Models;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshWebCore.WebApi.V13.Models;
using MeshWebCore.WebApi.V13.Models.Repositories;
using MeshServersCommon;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using MeshServersCommon.UserRoleSystem.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;
using static MeshServersCommon.MeshDatabase;

namespace MeshWebCore.WebApi.V13.Controllers
{
    /// <summary>
    /// Membership endpoints under api/v13/userGroupMemberships. Each action first resolves the
    /// group and, except for GlobalAdministrator, checks that it belongs to the caller's tenant before
    /// touching members.
    /// </summary>
    [RouteMultiPrefix("api/v13/userGroupMemberships")]
    public class UserGroupMembershipsV13Controller : ApiController
    {
        private readonly IUserGroupMembershipRepository userGroupMembershipRepository;
        private readonly ICallerInfoHelper callerInfoHelper;
        private readonly IGroupManagerWrapper groupManagerWrapper;
        private readonly IEmaAuditLogger _emaAuditLogger;
        /// <summary>
        /// Set once in the constructor. Web API creates a controller per request, so this marks the
        /// start of the request and becomes the execution start time of every audit entry.
        /// </summary>
        private readonly DateTime execStartTime;

        public UserGroupMembershipsV13Controller(IUserGroupMembershipRepository userGroupMembershipRepository,
                                                ICallerInfoHelper callerInfoHelper,
                                                IGroupManagerWrapper groupManagerWrapper,
                                                IEmaAuditLogger emaAuditLogger)
        {
            this.userGroupMembershipRepository = userGroupMembershipRepository;
            this.callerInfoHelper = callerInfoHelper;
            this.groupManagerWrapper = groupManagerWrapper;
            this._emaAuditLogger = emaAuditLogger;
            this.execStartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Leaves all injected fields null and execStartTime at its default value.
        /// </summary>
        public UserGroupMembershipsV13Controller()
        {
        }

        /// <summary>
        /// <para>
        /// Gets the user names in a user group.
        /// </para>
        /// </summary>
        /// <param name="userGroupId">A valid User Group ID.</param>
        /// <response code="200">
        ///     <para>
        ///         A list of <seealso cref="UserGroupMember"> was successfuly retrieved. A valid
        ///         response for this condition is that a valid <paramref name="userGroupId" /> does not have
        ///         any users added to it so and empty array is returned.
        ///     </para>
        /// </response>
        /// <response code="400">
        ///     <para>
        ///         A bad or malformed request was made. The specific error can be found
        ///         in the error description provided in the server's response message.
        ///     </para>
        /// </response>
        /// <response code="401">
        ///     <para>
        ///         The access token passed to the server is either not present, expired or invalid.
        ///     </para>
        ///     <code>
        ///     {
        ///         "Message": "Authorization has been denied for this request.",
        ///         "MessageDetail": "oauth.v2 token is not valid"
        ///     }
        ///     </code>
        /// </response>
        /// <response code="500">
        ///     <para>
        ///         An unexpected exception occured.
        ///     </para>
        /// </response>
        /// <remarks>
        /// <para>
        /// Sample urls: http://127.0.0.1/api/v13/userGroupMemberships/10245 <br/>
        /// http://127.0.0.1/api/v13/userGroupMemberships/726
        /// http://127.0.0.1/api/v13/userGroupMemberships?userGroupId=10245 <br/>
        /// http://127.0.0.1/api/v13/userGroupMemberships?userGroupId=726
        /// </para>
        /// </remarks>
        [Route("{userGroupId?}")]
        [HttpGet()]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator,
                                        RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.AccountManager,
                                        RolesRepository.RoleEnum.EndpointGroupsCreator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        [ResponseType(typeof(List<UserGroupMember>))]
        public IHttpActionResult GetNames([FromUri]int userGroupId)
        {
            // validate if parameter is valid
            if (userGroupId <= 0)
            {
                // Zero and negative ids are rejected with 400 before any lookup.
                ExtendedError err = ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400);
                return BadRequest(err.ToString());
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            int tempIntParameter = 0;
            if (int.TryParse(userGroupId.ToString(), out tempIntParameter))
            {
                Group userGroup = groupManagerWrapper.GetGroupById(tempIntParameter);

                if (userGroup != null)
                {
                    // GlobalAdministrator skips the tenant check and may read a group of any tenant.
                    // Other roles get the same 404 for a group of another tenant as for a group
                    // that does not exist, so the two cannot be told apart.
                    if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        //check if caller tenant id is the one for this group            
                        if (userGroup.TenantId != callerInfo.tenantId)
                        {
                            return NotFound();
                        }
                    }
                }
                else
                {
                    return NotFound();
                }
            }
            else
            {
                return NotFound();
            }
            List<UserGroupMember> retResult = new List<UserGroupMember>();
            try
            {
                // The repository receives the caller's tenant id even when a GlobalAdministrator reads a
                // group of another tenant.
                retResult = this.userGroupMembershipRepository.GetUserNamesByGroupId(userGroupId.ToString(), callerInfo.tenantId);
            }
            catch (Exception ex)            
            {
               
                // The log line carries no exception details; the exception itself goes into the
                // 500 response.
                MeshWebCore.WebApi.Loggers.WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure executing GET method to retreive users in group.");
                return InternalServerError(ex);
            }

            return Ok(retResult);
        }

        /// <summary>
        /// <para>
        /// Adds a list of users to a user group.
        /// </para>
        /// </summary>
        /// <param name="userGroupMembership">A list of <seealso cref="UserGroupMember"> IDs to be added to a group.</param>
        /// <param name="userGroupId">A valid User Group ID.</param>
        /// <response code="200">
        ///     <para>
        ///         A list of <seealso cref="UserGroupMember"> IDs were successfuly added to the specified
        ///         User Group ID. A list of successfuly added <seealso cref="UserGroupMember"> IDs are returned.
        ///     </para>
        /// </response>
        /// <response code="400">
        ///     <para>
        ///         A bad or malformed request was made. The specific error can be found
        ///         in the error description provided in the server's response message.
        ///     </para>
        /// </response>
        /// <response code="401">
        ///     <para>
        ///         The access token passed to the server is either not present, expired or invalid.
        ///     </para>
        ///     <code>
        ///     {
        ///         "Message": "Authorization has been denied for this request.",
        ///         "MessageDetail": "oauth.v2 token is not valid"
        ///     }
        ///     </code>
        /// </response>
        /// <response code="500">
        ///     <para>
        ///         An unexpected exception occured.
        ///     </para>
        /// </response>
        /// <remarks>
        /// <para>
        /// Sample urls: http://127.0.0.1/api/v13/userGroupMemberships/10245/addMembers <br/>
        /// http://127.0.0.1/api/v13/userGroupMemberships/726/addMembers
        /// </para>
        /// </remarks>
        [ResponseType(typeof(List<UserGroupMember>))]
        [Route("{userGroupId?}/addMembers")]
        [HttpPost()]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.AccountManager,
                                        RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.GlobalAdministrator)]

        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public IHttpActionResult Post([FromBody] List<UserGroupMember> userGroupMembership, string userGroupId = null)
        {
            // A missing or unreadable body binds to null and is rejected before the group id and
            // the model state are checked.
            if (userGroupMembership == null)
            {
                ExtendedError err = ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400);
                return BadRequest(err.ToString());
            }

            // The order decides which error is reported: a null body gives
            // MODEL_CANNOT_BE_NULL_400 even when the id is also missing.
            if (String.IsNullOrEmpty(userGroupId))
            {
                ExtendedError err = ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400);
                return BadRequest(err.ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            int tempIntParameter = 0;
            // userGroupId arrives as a string here. A non-numeric value or one outside the int
            // range fails TryParse and returns 404, not 400. Zero and negative numbers are not
            // rejected up front as they are in GetNames.
            Group userGroup;
            if (int.TryParse(userGroupId, out tempIntParameter))
            {
                // Uses the static GroupManager, whereas GetNames goes through the injected
                // groupManagerWrapper, so replacing the wrapper does not change this lookup.
                userGroup = GroupManager.GetGroupById(tempIntParameter);

                if (userGroup != null)
                {
                    if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        //check if caller tenant id is the one for this group            
                        if (userGroup.TenantId != callerInfo.tenantId)
                        {
                            return NotFound();
                        }
                    }
                }
                else
                {
                    return NotFound();
                }
            }
            else
            {
                return NotFound();
            }
            List<UserGroupMember> retResult = new List<UserGroupMember>();
            List<UserGroupMember> sameTenantuserList = new List<UserGroupMember>();

            try
            {
                // Keeps only entries whose UserName resolves to an identity user and then to a
                // user in the group's tenant. Entries with an empty name, an unknown name or
                // another tenant are dropped without an error. The body's UserId plays no part in
                // this filter, and duplicate names stay in the list. The comparison uses the
                // group's tenant, so even a GlobalAdministrator can only add users of the group's own
                // tenant.
                foreach (UserGroupMember member in userGroupMembership)
                {
                    if (!String.IsNullOrEmpty(member.UserName))
                    {
                        MeshIdentityUser user = IdentityWebTools.GetUser(member.UserName);
                        if (user != null)
                        {
                            User emaUser = UserManager.GetUserById(user.Id);
                            if (emaUser != null)
                            {
                                // The null check must come before the cast, because casting a null
                                // Guid? to Guid throws InvalidOperationException. Users without a
                                // tenant are therefore dropped, never compared.
                                if (emaUser.TenantId != null && userGroup.TenantId == (Guid)emaUser.TenantId)
                                {
                                    sameTenantuserList.Add(member);
                                }
                            }
                        }
                    }
                }

                // An empty body list, or one where every entry was dropped, ends here with a bare
                // 400 that carries no ExtendedError text. Otherwise only the survivors reach the
                // repository: of three names where one is unknown and one belongs to another
                // tenant, one is passed on.
                if (sameTenantuserList.Count > 0)
                {
                    userGroupMembership = sameTenantuserList;
                }
                else
                {
                    return StatusCode(HttpStatusCode.BadRequest);
                }
                retResult = userGroupMembershipRepository.AddUserToUserGroup(userGroupMembership, userGroupId);

                // This runs after the membership change. When the name is null the caller gets 500
                // although the users were already added, and no audit entries are written.
                string groupname = this.userGroupMembershipRepository.GetGroupNameByGroupId(userGroupId);

                if (groupname == null)
                {
                    MeshWebCore.WebApi.Loggers.WebApiLogger.GetNLogger(callerInfo.userId).Error("Cannot get user group name for " + userGroupId + ".");

                    return InternalServerError(new Exception("Cannot get user group name for " + userGroupId + "."));
                }

                // Read once from the request and shared by all audit entries of this call.
                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                // One audit entry is written per member the repository returned, not per member
                // requested. Members missing from the returned list leave no audit entry.
                foreach (var member in retResult)
                {
                    // The entry records the caller's tenant, which for a GlobalAdministrator may differ
                    // from the group's tenant. The start time is the controller's construction
                    // time, while the end time is taken anew for each entry.
                    _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.UsersInGroupAdded,
                        TenantId = callerInfo.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = userGroupId,
                        ResourceType = LogResourceType.USER_GROUP,
                        ResourceName = groupname,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = string.Format("User '{0}'-'{1}' Added to User Group '{2}'", member.UserId, member.UserName, groupname),
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
            }
            catch (Exception ex)
            {
                MeshWebCore.WebApi.Loggers.WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure executing POST method inserting users in group");
                return InternalServerError(ex);
            }

            return Ok(retResult);
        }

        /// <summary>
        /// <para>
        /// Removes a list of users from a user group.
        /// </para>
        /// </summary>
        /// <param name="userGroupMembership">A list of <seealso cref="UserGroupMember"> IDs to be removed from a group.</param>
        /// <param name="userGroupId">A valid User Group ID.</param>
        /// <response code="200">
        ///     <para>
        ///         A list of <seealso cref="UserGroupMember"> IDs were successfuly removed from the specified
        ///         User Group ID. A list of successfuly removed <seealso cref="UserGroupMember"> IDs are returned.
        ///     </para>
        /// </response>
        /// <response code="400">
        ///     <para>
        ///         A bad or malformed request was made. The specific error can be found
        ///         in the error description provided in the server's response message.
        ///     </para>
        /// </response>
        /// <response code="401">
        ///     <para>
        ///         The access token passed to the server is either not present, expired or invalid.
        ///     </para>
        ///     <code>
        ///     {
        ///         "Message": "Authorization has been denied for this request.",
        ///         "MessageDetail": "oauth.v2 token is not valid"
        ///     }
        ///     </code>
        /// </response>
        /// <response code="500">
        ///     <para>
        ///         An unexpected exception occured.
        ///     </para>
        /// </response>
        /// <remarks>
        /// <para>
        /// Sample urls: http://127.0.0.1/api/v13/userGroupMemberships/10245/removeMembers <br/>
        /// http://127.0.0.1/api/v13/userGroupMemberships/726/removeMembers
        /// </para>
        /// </remarks>
        [ResponseType(typeof(List<UserGroupMember>))]
        [Route("{userGroupId?}/removeMembers")]
        [HttpPost()]
        [BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.AccountManager,
                                        RolesRepository.RoleEnum.TenantAdministrator,
                                        RolesRepository.RoleEnum.GlobalAdministrator)]
        [ScopeAuthorizationFilter(MeshServersCommon.code.Globals.CC_ScopeEnum.TenantManager)]
        public IHttpActionResult RemoveMembers([FromBody] List<UserGroupMember> userGroupMembership, string userGroupId = null)
        {
            if (userGroupMembership == null)
            {
                ExtendedError err = ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400);
                return BadRequest(err.ToString());
            }

            if (String.IsNullOrEmpty(userGroupId))
            {
                ExtendedError err = ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400);
                return BadRequest(err.ToString());
            }

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            CallerUserInfo callerInfo = callerInfoHelper.GetCallerUserInfo(RequestContext.Principal.Identity);

            int tempIntParameter = 0;
            Group userGroup;
            if (int.TryParse(userGroupId, out tempIntParameter))
            {
                // Same static GroupManager lookup as in Post, independent of groupManagerWrapper.
                userGroup = GroupManager.GetGroupById(tempIntParameter);

                if (userGroup != null)
                {
                    if (callerInfo.role != RolesRepository.RoleEnum.GlobalAdministrator)
                    {
                        //check if caller tenant id is the one for this group            
                        if (userGroup.TenantId != callerInfo.tenantId)
                        {
                            return NotFound();
                        }
                    }
                }
                else
                {
                    return NotFound();
                }
            }
            else
            {
                return NotFound();
            }
            List<UserGroupMember> retResult = new List<UserGroupMember>();
            List<UserGroupMember> sameTenantuserList = new List<UserGroupMember>();
            try
            {
                // Same filter as in Post: only names that resolve to a user of the group's tenant
                // are removed, and the rest are dropped silently.
                foreach (UserGroupMember member in userGroupMembership)
                {
                    if (!String.IsNullOrEmpty(member.UserName))
                    {
                        MeshIdentityUser user = IdentityWebTools.GetUser(member.UserName);
                        if (user != null)
                        {
                            User emaUser = UserManager.GetUserById(user.Id);
                            if (emaUser != null)
                            {
                                if (emaUser.TenantId != null && userGroup.TenantId == (Guid)emaUser.TenantId)
                                {
                                    sameTenantuserList.Add(member);
                                }
                            }
                        }
                    }
                }

                // As in Post, an empty or fully dropped list gives a bare 400 and nothing is
                // removed.
                if (sameTenantuserList.Count > 0)
                {
                    userGroupMembership = sameTenantuserList;
                }
                else
                {
                    return StatusCode(HttpStatusCode.BadRequest);
                }
                retResult = this.userGroupMembershipRepository.RemoveUserFromUserGroup(userGroupMembership, userGroupId);
                // Looked up after the removal. A null name gives 500 after the members were
                // already removed, with no audit entries written.
                var groupname = this.userGroupMembershipRepository.GetGroupNameByGroupId(userGroupId);

                if (groupname == null)
                {
                    MeshWebCore.WebApi.Loggers.WebApiLogger.GetNLogger(callerInfo.userId).Error("Cannot get user group name for " + userGroupId + ".");

                    return InternalServerError(new Exception("Cannot get user group name for " + userGroupId + "."));
                }

                var httpCallerInfo = _emaAuditLogger.GetHttpCallerInfo(Request);

                // Audit entries follow what RemoveUserFromUserGroup returned, one per member.
                foreach (var member in retResult)
                {
                    _emaAuditLogger.LogAudit(new EmaAuditLogEntry()
                    {
                        Source = LogEventSource.WebApi,
                        Action = LogEventAction.UsersInGroupRemoved,
                        TenantId = callerInfo.tenantId,
                        Uri = httpCallerInfo.Uri,
                        ResourceId = userGroupId,
                        ResourceType = LogResourceType.USER_GROUP,
                        ResourceName = groupname,
                        CallerId = callerInfo.userId,
                        CallerName = callerInfo.userName,
                        CallerIpAddress = httpCallerInfo.CallerIPAddress,
                        CallerUserAgent = httpCallerInfo.CallerUserAgent,
                        Event = string.Format("User '{0}'-'{1}' Removed from User Group '{2}'", member.UserId, member.UserName, groupname),
                        ExecutionStartTimeUtc = execStartTime,
                        ExecutionEndTimeUtc = DateTime.UtcNow
                    });
                }
            }
            catch (Exception ex)
            {
                MeshWebCore.WebApi.Loggers.WebApiLogger.GetNLogger(callerInfo.userId).Error("Unexpected failure removing members from User Group with ID " + userGroupId);
                // Only the message is passed on, so the response carries neither the original
                // exception type nor its stack trace, unlike Post, which passes the exception
                // itself.
                return InternalServerError(new Exception(ex.Message));
            }
            return Ok(retResult);
        }
    }
}
