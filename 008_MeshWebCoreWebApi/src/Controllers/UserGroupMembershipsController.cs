/*
 * Exposes HTTP endpoints that list, add and remove the members of a user group, and its role and
 * scope filters restrict them to tenant managers. Each action first resolves the caller and loads
 * the group. It answers 404 unless the group exists and either the caller is a Global
 * Administrator or the group belongs to the caller's tenant. The add and remove actions then keep
 * only the requested users whose account belongs to the group's tenant, pass them to the
 * membership repository, and write one audit entry for each membership the repository returns.
 * Repository, caller and audit work goes through the constructor-injected services, while the
 * write paths look up groups and users through static managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using MeshWebCore.Identity;
using MeshWebCore.WebApi.Filters;
using MeshWebCore.WebApi.Helpers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using MeshServersCommon.code.Logging;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;
using System.Security.Principal;
using MeshWebCore.WebApi.Loggers;
using NLog;
using static MeshServersCommon.code.Globals;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Managers;

namespace MeshWebCore.WebApi.Controllers
{
	/// <summary>
	/// Both prefixes map to the same actions, so every route below can be reached under v14 and
	/// under latest.
	/// </summary>
	[RouteMultiPrefix("api/v14/userGroupMemberships")]
	[RouteMultiPrefix("api/latest/userGroupMemberships")]
	public class UserGroupMembershipsController : ApiController
	{
		#region Private instance variables
		private readonly IUserGroupMembershipRepository userGroupMembershipRepository;
		private readonly ICallerInfoHelper callerInfoHelper;
		private readonly IGroupManagerWrapper groupManagerWrapper;
		private readonly IEmaAuditLogger _emaAuditLogger;
		/// <summary>
		/// Captured once in the constructor and used as the start time of every audit entry a
		/// request writes, so it measures from controller construction rather than from the
		/// repository call.
		/// </summary>
		private readonly DateTime execStartTime;
		#endregion

		#region Constructors
		/// <summary>
		/// All four services are used by the actions, and none of them is null-checked here.
		/// </summary>
		public UserGroupMembershipsController(IUserGroupMembershipRepository userGroupMembershipRepository, ICallerInfoHelper callerInfoHelper, IGroupManagerWrapper groupManagerWrapper, IEmaAuditLogger emaAuditLogger)
		{
			this.userGroupMembershipRepository = userGroupMembershipRepository;
			this.callerInfoHelper = callerInfoHelper;
			this.groupManagerWrapper = groupManagerWrapper;
			this._emaAuditLogger = emaAuditLogger;
			execStartTime = DateTime.UtcNow;
		}
		#endregion
		/// <summary>
		/// Leaves every service field null and execStartTime at DateTime.MinValue, so the actions
		/// only work on an instance built with the injecting constructor.
		/// </summary>
		public UserGroupMembershipsController() { }

		// GET: api/latest/userGroupMemberships
		[Route("{userGroupId?}")]
		[HttpGet]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.GlobalAdministrator, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.EndpointGroupsCreator)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
		[ResponseType(typeof(List<UserGroupMember>))]
		public IHttpActionResult GetNames([FromUri]int userGroupId)
		{
			// Zero and negative ids are rejected with a coded 400 before any caller or group
			// lookup is done.
			if (userGroupId <= 0)
			{
				return this.BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
			}

			// Supplies the role, tenant id, user id and user name used by the tenant check, the
			// repository call and the error logger.
			var callerUserInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

			if (int.TryParse(userGroupId.ToString(), out int groupId))
			{
				var userGroup = this.groupManagerWrapper.GetGroupById(groupId);
				// A group from another tenant gets the same 404 as a missing group, so a
				// non-global caller cannot tell whether it exists. Global Administrators skip the
				// tenant comparison.
				if (userGroup == null || (callerUserInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && userGroup.TenantId != callerUserInfo.tenantId))
				{
					return this.NotFound();
				}
			}
			else
			{
				return this.NotFound();
			}
			
			var userss = new List<UserGroupMember>();
			try
			{
				// The id is passed as a string along with the caller's tenant id. Any repository
				// exception is logged with a fixed message, not the exception text, and is
				// returned as a 500 carrying the exception.
				userss = userGroupMembershipRepository.GetUserNamesByGroupId(userGroupId.ToString(), callerUserInfo.tenantId);
			}
			catch (Exception ex)
			{
				LoggerWrapper logger = WebApiLogger.GetNLogger(callerUserInfo.userId);
				var errorMessage = $"Unexpected failure executing GET method to retreive users in group.";
				logger.Error(errorMessage);
				return this.InternalServerError(ex);
			}

			return this.Ok(userss);
		}

		// POST: api/latest/userGroupMemberships
		/// <summary>
		///     Insert users to user group method for Mesh Dashboard using REST services.
		///     Authorizations: Caller Master Tenant TrustedUser/Tenant TrustedUser.
		/// </summary>
		/// <remarks>
		/// <h4>Available Since API v14</h4>
		/// Header Parameters:<br/><br/>
		/// Authorization (required) : Bearer API-Key<br/><br/>
		/// Body Parameters:<br/><br/>
		///Resource schema for user group update:<br/>
		/// <b>insert</b>: user group<br/><br/>
		/// <pre>
		/// [MeshServersCommon.UserRoleSystem.Models.UserGroup]<br/>
		/// {<br/>
		/// 	UserGroupMembership*: [[UserId: &lt;integer&gt;, UserName: &lt;string&gt;]]<br/>
		/// }</pre>
		/// Types: <br/>
		/// [MeshServersCommon.UserRoleSystem.Models.UserGroup] <br/>
		/// <table>
		/// <tr><th>Object.Field</th><th>Type</th></tr>
		///	<tr><td>UserGroupMembership*</td><td>array of object [[UserId: integer Constraints: null, UserName: string Constraints: null]]</td></tr>
		/// </table>
		/// </remarks>
		/// <returns>Users added to the user group.</returns>
		/// <response code="200">OK. Users added to the user group.</response>
		/// <response code="400">Bad Request. User registry input data not found.</response>
		/// <response code="404">Not Found. User group not found.</response>
		/// <response code="500">Internal server error.</response> 
		[ResponseType(typeof(List<UserGroupMember>))]
		[Route("{userGroupId?}/addMembers")]
		[HttpPost]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
		public IHttpActionResult Post([FromBody] List<UserGroupMember> userGroupMembership, string userGroupId = null)
		{
			// The body check comes first, so a request missing both the body and the id gets the
			// model error code rather than the id error code.
			if (userGroupMembership == null)
			{
				return this.BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
			}

			if (string.IsNullOrEmpty(userGroupId))
			{
				return this.BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
			}

			// Runs after the explicit null and id checks, so those two cases get coded error
			// strings, while any other binding error returns the model state itself.
			if (!this.ModelState.IsValid)
			{
				return this.BadRequest(this.ModelState);
			}

			var callerUserInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

			Group userGroup;
			// A non-numeric id such as "abc" takes the else branch and returns 404, not 400.
			if (int.TryParse(userGroupId, out int groupId))
			{
				// Uses the static GroupManager instead of the injected wrapper, and then applies
				// the same tenant rule as GetNames.
				userGroup = GroupManager.GetGroupById(groupId);
				if (userGroup == null || (callerUserInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && userGroup.TenantId != callerUserInfo.tenantId))
				{
					return this.NotFound();
				}
			}
			else
			{
				return this.NotFound();
			}

			var userGroupMemberships = new List<UserGroupMember>();
			var validatedUserGroupMembership = new List<UserGroupMember>();
			try
			{
				// An item is kept only if its UserName is non-empty, resolves to an identity user,
				// maps by that user's Id to an account with a non-null TenantId, and that TenantId
				// equals the group's. Items that fail any test are dropped without an error, and
				// the UserId sent in the body plays no part. Example: items named "", "a" (other
				// tenant) and "b" (the group's tenant) leave only "b".
				foreach (UserGroupMember item in userGroupMembership)
				{
					if (!string.IsNullOrEmpty(item.UserName))
					{
						var user = IdentityWebTools.GetUser(item.UserName);

						if (user != null)
						{
							var meshuser = UserManager.GetUserById(user.Id);

							if (meshuser != null && meshuser.TenantId != null && userGroup.TenantId == meshuser.TenantId)
							{
								validatedUserGroupMembership.Add(item);
							}
						}
					}
				}

				// If every item was dropped, the response is a bare 400 with no error body;
				// otherwise the filtered list replaces the request list.
				if (validatedUserGroupMembership.Count > 0)
				{
					userGroupMembership = validatedUserGroupMembership;
				}
				else
				{
					return this.StatusCode(HttpStatusCode.BadRequest);
				}

				// The list this call returns, not the request, decides which users appear in the
				// response and in the audit log.
				userGroupMemberships = userGroupMembershipRepository.AddUserToUserGroup(userGroupMembership, userGroupId);

				
				// The name is read after the repository call has run, so the 500 returned when it
				// is null does not undo the added memberships.
				string groupName = userGroupMembershipRepository.GetGroupNameByGroupId(userGroupId);
				if (groupName == null)
				{
					LoggerWrapper logger = WebApiLogger.GetNLogger(callerUserInfo.userId);
					var errorMessage = $"Cannot get user group name for {userGroupId}.";
					logger.Error(errorMessage);
					return InternalServerError(new Exception(errorMessage));
				}

				// The caller's URI, IP address and user agent are read once and shared by all
				// entries.
				var callerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);
				foreach (var membership in userGroupMemberships)
				{
					// One entry is built per returned membership. Each entry takes its own end
					// time from the clock as it is built, while all of them share the start time.
					EmaAuditLogEntry logEntry = new EmaAuditLogEntry
					{
						Source = LogEventSource.WebApi,
						Action = LogEventAction.UsersInGroupAdded,
						TenantId = callerUserInfo.tenantId,
						Uri = callerInfo.Uri,
						ResourceId = userGroupId,
						ResourceType = LogResourceType.USER_GROUP,
						ResourceName = groupName,
						CallerId = callerUserInfo.userId,
						CallerName = callerUserInfo.userName,
						CallerIpAddress = callerInfo.CallerIPAddress,
						CallerUserAgent = callerInfo.CallerUserAgent,
						Event = $"User '{membership.UserId}'-'{membership.UserName}' Added to User Group '{groupName}'",
						ExecutionStartTimeUtc = execStartTime,
						ExecutionEndTimeUtc = DateTime.UtcNow
					};
					_emaAuditLogger.LogAudit(logEntry);
				}
				return this.Ok(userGroupMemberships);
			}
			catch (Exception ex)
			{
				// Covers failures in the identity lookups, the repository calls and the audit
				// logger alike, and logs the fixed message without the exception details.
				LoggerWrapper logger = WebApiLogger.GetNLogger(callerUserInfo.userId);
				var errorMessage = $"Unexpected failure executing POST method inserting users in group";
				logger.Error(errorMessage);
				return this.InternalServerError(ex);
			}
		}

		/// <summary>
		///     Remove users to user group method for Mesh Dashboard using REST services.
		///     Authorizations: Caller Master Tenant TrustedUser/Tenant TrustedUser.
		/// </summary>
		/// <remarks>
		/// <h4>Available Since API v14</h4>
		/// Header Parameters:<br/><br/>
		/// Authorization (required) : Bearer API-Key<br/><br/>
		/// Body Parameters:<br/><br/>
		///Resource schema for user group update:<br/>
		/// <b>update</b>: user group<br/><br/>
		/// <pre>
		/// [MeshServersCommon.UserRoleSystem.Models.UserGroup]<br/>
		/// {<br/>
		/// 	UserGroupMembership*: [[UserId: &lt;integer&gt;, UserName: &lt;string&gt;]]<br/>
		/// }</pre>
		/// Types: <br/>
		/// [MeshServersCommon.UserRoleSystem.Models.UserGroup] <br/>
		/// <table>
		/// <tr><th>Object.Field</th><th>Type</th></tr>
		///	<tr><td>UserGroupMembership*</td><td>array of object [[UserId: integer Constraints: null, UserName: string Constraints: null]]</td></tr>
		/// </table>
		/// </remarks>
		/// <returns>Users removed from the user group.</returns>
		/// <response code="200">OK. Users removed from the user group.</response>
		/// <response code="400">Bad Request. User registry input data not found.</response>
		/// <response code="404">Not Found. User group not found.</response>
		/// <response code="500">Internal server error.</response> 
		[ResponseType(typeof(List<UserGroupMember>))]
		[Route("{userGroupId?}/removeMembers")]
		[HttpPost]
		[BuiltInRoleAuthorizationFilter(RolesRepository.RoleEnum.AccountManager, RolesRepository.RoleEnum.TenantAdministrator, RolesRepository.RoleEnum.GlobalAdministrator)]
		[ScopeAuthorizationFilter(CC_ScopeEnum.TenantManager)]
		public IHttpActionResult RemoveMembers([FromBody] List<UserGroupMember> userGroupMembership, string userGroupId = null)
		{
			// Performs the same null, id and model-state checks as Post, in the same order.
			if (userGroupMembership == null)
			{
				return this.BadRequest(ExtendedError.Create(ErrorCode.MODEL_CANNOT_BE_NULL_400).ToString());
			}

			if (string.IsNullOrEmpty(userGroupId))
			{
				return this.BadRequest(ExtendedError.Create(ErrorCode.USERGROUPID_PARAMETER_INVALID_400).ToString());
			}

			if (!this.ModelState.IsValid)
			{
				return this.BadRequest(this.ModelState);
			}

			var callerUserInfo = this.callerInfoHelper.GetCallerUserInfo(this.RequestContext.Principal.Identity);

			Group userGroup;
			// Uses the same group lookup and tenant rule as Post: a non-numeric id, a missing
			// group or a foreign tenant all give 404.
			if (int.TryParse(userGroupId, out int groupId))
			{
				userGroup = GroupManager.GetGroupById(groupId);
				if (userGroup == null || (callerUserInfo.role != RolesRepository.RoleEnum.GlobalAdministrator && userGroup.TenantId != callerUserInfo.tenantId))
				{
					return this.NotFound();
				}
			}
			else
			{
				return this.NotFound();
			}
			
			var userGroupMemberships = new List<UserGroupMember>();
			var validatedUserGroupMembership = new List<UserGroupMember>();
			try
			{
				// Applies the same filtering as Post, so a user can be removed only if the name
				// resolves to an account in the group's tenant.
				foreach (UserGroupMember item in userGroupMembership)
				{
					if (!string.IsNullOrEmpty(item.UserName))
					{
						var user = IdentityWebTools.GetUser(item.UserName);

						if (user != null)
						{
							var meshuser = UserManager.GetUserById(user.Id);

							if (meshuser != null && meshuser.TenantId != null && userGroup.TenantId == meshuser.TenantId)
							{
								validatedUserGroupMembership.Add(item);
							}
						}
					}
				}

				if (validatedUserGroupMembership.Count > 0)
				{
					userGroupMembership = validatedUserGroupMembership;
				}
				else
				{
					return this.StatusCode(HttpStatusCode.BadRequest);
				}


				// The list this call returns drives the audit entries and the response body.
				userGroupMemberships = userGroupMembershipRepository.RemoveUserFromUserGroup(userGroupMembership, userGroupId);


				// As in Post, a missing name yields a 500 after the repository has already applied
				// the removal.
				string groupName = userGroupMembershipRepository.GetGroupNameByGroupId(userGroupId);
				if (groupName == null)
				{
					LoggerWrapper logger = WebApiLogger.GetNLogger(callerUserInfo.userId);
					var errorMessage = $"Cannot get user group name for {userGroupId}.";
					logger.Error(errorMessage);
					return InternalServerError(new Exception(errorMessage));
				}

				var callerInfo = _emaAuditLogger.GetHttpCallerInfo(this.Request);
				foreach (var membership in userGroupMemberships)
				{
					EmaAuditLogEntry logEntry = new EmaAuditLogEntry
					{
						Source = LogEventSource.WebApi,
						Action = LogEventAction.UsersInGroupRemoved,
						TenantId = callerUserInfo.tenantId,
						Uri = callerInfo.Uri,
						ResourceId = userGroupId,
						ResourceType = LogResourceType.USER_GROUP,
						ResourceName = groupName,
						CallerId = callerUserInfo.userId,
						CallerName = callerUserInfo.userName,
						CallerIpAddress = callerInfo.CallerIPAddress,
						CallerUserAgent = callerInfo.CallerUserAgent,
						Event = $"User '{membership.UserId}'-'{membership.UserName}' Removed from User Group '{groupName}'",
						ExecutionStartTimeUtc = execStartTime,
						ExecutionEndTimeUtc = DateTime.UtcNow
					};
					_emaAuditLogger.LogAudit(logEntry);
				}
			}
			catch (Exception ex)
			{
				LoggerWrapper logger = WebApiLogger.GetNLogger(callerUserInfo.userId);
				var errorMessage = $"Unexpected failure removing members from User Group with ID {userGroupId}";
				logger.Error(errorMessage);
				// Only the message is wrapped in a new exception, so the stack trace and any inner
				// exception are not carried into the 500 result.
				return this.InternalServerError(new Exception(ex.Message));
			}

			// Reached only when the try block finishes without returning; unlike in Post, the
			// success response is built outside the try.
			return this.Ok(userGroupMemberships);
		}

	}
}
