/*
 * Decides whether a domain user may sign in by matching the Active Directory security groups the
 * user belongs to against the AD groups stored in the EMA database, then creates or updates that
 * user, role and group membership to fit the chosen group. CheckUserAndAdGroupMembership drives
 * the flow: it resolves the user's email, loads the stored groups, calls GetMatchingAdGroups,
 * picks one group with GetBestMatchingAdGroup and hands off to HandleUserInternalAsync. Each
 * change is written to the audit log through CreateAuditLog, which reads caller details that
 * CheckUserAndAdGroupMembership saves in instance fields, so it must run after that method has
 * stored them. The AD service is created lazily from the factory and reused after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeshInterface;
using MeshServersCommon.code;
using MeshServersCommon.code.DB.Wrappers;
using MeshServersCommon.code.Logging;
using static MeshServersCommon.MeshDatabase;
using MeshServersCommon.UserRoleSystem.Models;
using MeshWebCore.WebApi.Factory;
using MeshWebCore.WebApi.Loggers;
using MeshWebCore.WebApi.Models;
using MeshWebCore.WebApi.Models.Repositories;
using MeshWebCore.WebApi.UserRoleWrappers;
using User = MeshServersCommon.UserRoleSystem.Models.User;
using Role = MeshServersCommon.UserRoleSystem.Models.Role;

namespace MeshWebCore.WebApi.Helpers
{
    public class AdGroupsAuthenticationHelper : IAdGroupsAuthenticationHelper
    {
        private readonly IAdGroupRepository _adGroupRepository;
        private readonly IRoleManagerWrapper _roleManagerWrapper;

        private readonly IAdGroupUserOperations _adGroupUserOperations;
        private readonly IEmaAuditLogger _emaAuditLogger;
        private readonly IAdServiceFactory _adServiceFactory;
        private IAdService _adService;

        private HttpCallerInfo _httpCallerInfo;
        private DateTime _execStartTime;

        public AdGroupsAuthenticationHelper(
            IAdServiceFactory adServiceFactory,
            IAdGroupRepository adGroupRepository = null,
            IRoleManagerWrapper roleManagerWrapper = null,
            IAdGroupUserOperations adGroupUserOperations = null,
            IEmaAuditLogger emaAuditLogger = null)
        {
            // Each collaborator other than the factory may be passed in or left null, and a null
            // one is replaced here by its default concrete implementation.
            _adGroupRepository = adGroupRepository ?? new AdGroupRepository(new EmaUtils(), new DBCoreWrapper());
            _roleManagerWrapper = roleManagerWrapper ?? new RoleManagerWrapper();
            _adGroupUserOperations = adGroupUserOperations ?? new AdGroupUserOperations(new UsersProvider(), new UserManagerWrapper(), new AccessTokenRepository());
            _emaAuditLogger = emaAuditLogger ?? new EmaAuditLogger();
            _adServiceFactory = adServiceFactory;

            if (_adServiceFactory == null)
            {
                throw new ArgumentNullException(nameof(adServiceFactory));
            }
        }

        /// <summary>
        /// Checks if the AD Groups listed in the EMA database have a match with Active Directory groups that the user belongs to, then assigns the proper Tenant
        /// </summary>
        /// <param name="userNameWithDomain">User Name</param>
        /// <returns>Error code that represents if user membership in the activedirectory is successful or not</returns>
        public async Task<ErrorCode> CheckUserAndAdGroupMembership(string userNameWithDomain, HttpCallerInfo httpCallerInfo,
            DateTime execStartTime)
        {
            if (string.IsNullOrEmpty(userNameWithDomain))
            {
                return ErrorCode.SUCCESS;
            }

            // The service is built on first use and kept for later calls; GetMatchingAdGroups does
            // the same, so whichever runs first creates it.
            if (_adService == null)
            {
                _adService = _adServiceFactory.CreateAdService();
            }
            var userName = await _adService.GetDomainUserEmail(userNameWithDomain);
            User user = await _adGroupUserOperations.GetUser(userName);

            // An existing user with no AdGroupId is not managed through AD groups and is let
            // through unchanged. A user not found yet (null) carries on so that a new account can
            // be created.
            if (user != null)
            {
                if (!user.AdGroupId.HasValue)
                {
                    return ErrorCode.SUCCESS;
                }
            }

            // Saved for CreateAuditLog, which builds every audit entry's URI, IP address, user
            // agent and start time from these two fields.
            _httpCallerInfo = httpCallerInfo;
            _execStartTime = execStartTime;

            var getADGroupsResult = _adGroupRepository.GetAdGroups();
            if (getADGroupsResult.Result == null || getADGroupsResult.Result.Count == 0)
            {
                WebApiLogger.GetNLogger().Error("AD Groups not found in EMA database");
                return ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401;
            }

            // The match is made with the email resolved above, not with the domain-qualified name
            // passed in.
            var matchingAdGroups = await GetMatchingAdGroups(getADGroupsResult.Result, userName);
            if (matchingAdGroups == null || matchingAdGroups.Count == 0)
            {
                WebApiLogger.GetNLogger().Error("Can not find a match between AD Groups in EMA database & Active Directory");
                // No matching group means the stored user is removed; DeleteUser does nothing when
                // the user is null.
                await DeleteUser(user);
                return ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401;
            }

            var targetGroup = GetBestMatchingAdGroup(matchingAdGroups);

            return await HandleUserAsync(user, userName, targetGroup, matchingAdGroups);
        }

        public MatchingAdGroup GetBestMatchingAdGroup(List<MatchingAdGroup> matchingAdGroups)
        {
            // Lowest SysRoleId wins, and ties go to the group listed first by the AD service. For
            // example, from (SysRoleId 2, Index 5), (2, 1) and (3, 0) it picks (2, 1). On an empty
            // list this returns null.
            return matchingAdGroups.OrderBy(c => c.SysRoleId).ThenBy(c => c.Index).FirstOrDefault();
        }

        /// <summary>
        /// Gets the matches between user's AD Groups & EMA Database AD Groups names
        /// </summary>
        /// <param name="emaAdGroups">EMA Database AD Groups</param>
        /// <param name="userName">User Name</param>
        /// <returns>Matching AD Group Names</returns>
        public async Task<List<MatchingAdGroup>> GetMatchingAdGroups(IEnumerable<ADGroupResponse> emaAdGroups, string userName)
        {
            if (string.IsNullOrEmpty(userName) || emaAdGroups == null || !emaAdGroups.Any())
            {
                return new List<MatchingAdGroup>();
            }
            // Roles are read before the AD call so the second join below can attach SysRoleId to
            // each match.
            var roles = _roleManagerWrapper.GetRoles();

            if (_adService == null)
            {
                _adService = _adServiceFactory.CreateAdService();
            }

            var emaGroupNames = emaAdGroups.Select(c => c.Name).ToList();

            // Index is the group's position in the AD service's answer, taken before the joins.
            // Names are compared after Trim and ToLower, so " GroupA" and "groupa" match. A stored
            // group whose RoleId has no entry in roles is dropped, and a name stored twice gives
            // two matches.
            return (await _adService.GetSecurityGroups(userName, emaGroupNames)).Select((groupName, index) => new
            {
                groupName, index
            }).Join(emaAdGroups,
                lg => lg.groupName?.Trim().ToLower(),
                em => em.Name?.Trim().ToLower(),
                (lg, em) => new
                {
                    lg, em
                }
            ).Join(roles, c => c.em.RoleId, r => r.RoleId, (c, r) => new MatchingAdGroup
                {
                    Index = c.lg.index,
                    AdGroupId = c.em.Id,
                    Name = c.em.Name,
                    TenantId = c.em.TenantId,
                    RoleId = r.RoleId,
                    SysRoleId = r.SysRoleId
                }
            ).ToList();

        }



        /// <summary>
        /// Creates audit log entry whenever a change happens in the users table
        /// </summary>
        public Task CreateAuditLog(LogEventAction action, User user, int? roleId, string groups)
        {
            // A null user is rejected because the message and every entry field below read from
            // it.
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            string msg;
            switch (action)
            {
                case LogEventAction.NewUser:
                    msg = "Created User '" + user.Name + "'";
                    break;
                case LogEventAction.EditUser:
                    msg = string.Format("Updated User '{0}': Tenant {1} & AdGroupId {2} changed", user.Name, user.TenantId, user.AdGroupId);
                    break;
                case LogEventAction.UserRoleChange:
                    msg = string.Format("Updated User '{0}': Role changed to '{1}'", user.Name, roleId);
                    break;
                case LogEventAction.RemoveUser:
                    msg = "Deleted User '" + user.Name + "'";
                    break;
                case LogEventAction.UserAddedToGroup:
                    msg = string.Format("User '{0}'-'{1}' removed from all the User Groups & Added to the User Group autogenerated for '{2}'", user.UserId,
                user.Name, groups);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(action), action, null);
            }
            // The returned task is not awaited here, so callers await it. The end time is taken
            // when the entry is built.
            return _emaAuditLogger.LogAuditAsync(new EmaAuditLogEntry()
            {
                Source = LogEventSource.WebApi,
                Action = action,
                TenantId = user.TenantId,
                Uri = _httpCallerInfo.Uri,
                ResourceId = user.UserId.ToString(),
                ResourceType = LogResourceType.USER,
                ResourceName = user.Name,
                CallerIpAddress = _httpCallerInfo.CallerIPAddress,
                CallerUserAgent = _httpCallerInfo.CallerUserAgent,
                Event = msg,
                ExecutionStartTimeUtc = _execStartTime,
                ExecutionEndTimeUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Deletes a user from the EMA database and logs the action in the audit logs
        /// </summary>
        private async Task DeleteUser(User user)
        {
            if (user != null)
            {
                // The user is deleted first, then the removal is written to the audit log.
                _adGroupUserOperations.DeleteUser(user);
                await CreateAuditLog(LogEventAction.RemoveUser, user, null, null);
            }
        }

        /// <summary>
        /// This method moves the user to the target AD Group & updates his role accordingly by setting the matching Tenant & Role to the User
        /// </summary>
        /// <param name="user">User to move</param>
        /// <param name="userName">User Name (email) of the target user</param>
        /// <param name="targetGroup">AD Group to move the user to</param>
        /// <param name="matchingAdGroups">All the Groups of that that user belongs to in Active Directory</param>
        private Task<ErrorCode> HandleUserAsync(User user, string userName, MatchingAdGroup targetGroup, IEnumerable<MatchingAdGroup> matchingAdGroups)
        {
            // Checked in a method that is not async so these exceptions reach the caller at once,
            // instead of being turned into the 401 code by the catch in HandleUserInternalAsync.
            if (userName == null) throw new ArgumentNullException(nameof(userName));
            if (targetGroup == null) throw new ArgumentNullException(nameof(targetGroup));
            return HandleUserInternalAsync(user, userName, targetGroup, matchingAdGroups);
        }

        private async Task<ErrorCode> HandleUserInternalAsync(User user, string userName, MatchingAdGroup targetGroup, IEnumerable<MatchingAdGroup> matchingAdGroups)
        {
            try
            {
                // Stays null for a new user, and UpdateRole receives it as the current role.
                Role currentUserRole = null;
                if (user == null)
                {
                    user = await _adGroupUserOperations.CreateUserAsync(userName, targetGroup);
                    await CreateAuditLog(LogEventAction.NewUser, user, null, null);
                }
                else
                {
                    // The current role is read before UpdateUser changes the user, so UpdateRole
                    // can compare the old role with the target one. The lookup is keyed by
                    // user.UserId.
                    currentUserRole = _adGroupUserOperations.GetRoleById(user.UserId);
                    // An EditUser entry is logged only when UpdateUser reports a change.
                    if (_adGroupUserOperations.UpdateUser(user, targetGroup))
                    {
                        await CreateAuditLog(LogEventAction.EditUser, user, null, null);
                    }
                }
                if (_adGroupUserOperations.UpdateRole(targetGroup, currentUserRole, user))
                {
                    await CreateAuditLog(LogEventAction.UserRoleChange, user, targetGroup.RoleId, null);
                }
                var movedFromGroups = HandleUsersMembership(matchingAdGroups, targetGroup, user);
                // An empty string means the membership procedure failed, so the whole sign-in
                // check fails even though the earlier user and role changes have been made.
                if (string.IsNullOrEmpty(movedFromGroups))
                {
                    return ErrorCode.USER_NOT_HANDLED_BY_ADGROUP_SUCCESSFULLY_401;
                }
                await CreateAuditLog(LogEventAction.UserAddedToGroup, user, null, movedFromGroups);
                return ErrorCode.SUCCESS;
            }
            catch (Exception)
            {
                return ErrorCode.USER_NOT_HANDLED_BY_ADGROUP_SUCCESSFULLY_401;
            }
        }

        /// <summary>
        /// Removes the user from any groups other than the targetted ones according to the matching groups that the user belongs to.
        /// </summary>
        /// <param name="matchingAdGroups">AD Groups that match between the user's AD Groups & EMA Database AD Groups</param>
        /// <param name="user">User being handled</param>
        /// <param name="targetGroup">targeted AD Group name</param>
        private string HandleUsersMembership(IEnumerable<MatchingAdGroup> matchingAdGroups, MatchingAdGroup targetGroup,
            User user)
        {
            if (matchingAdGroups == null) throw new ArgumentNullException(nameof(matchingAdGroups));
            if (targetGroup == null) throw new ArgumentNullException(nameof(targetGroup));
            if (user == null) throw new ArgumentNullException(nameof(user));

            // Set to true unless the target group's SysRoleId is 3 or 4, and passed unchanged to
            // the membership procedure.
            var isNotAdministrator = targetGroup.SysRoleId != 3 && targetGroup.SysRoleId != 4;

            var matchesAsList = matchingAdGroups.ToList();
            // Keeps the matches that share the target's TenantId and RoleId, and this always
            // includes the target group itself. The query is deferred, so it is only run when the
            // names are joined below.
            var groupsToLeave = matchesAsList.Where(c =>
                c.TenantId == targetGroup.TenantId && c.RoleId == targetGroup.RoleId).Select(
                s => new
                {
                    s.AdGroupId, s.Name
                });
            // Every matched group id is sent, not only those picked out above.
            var result = _adGroupRepository.HandleAdGroupMembership(matchesAsList.Select(s => s.AdGroupId).ToList(), user.UserId, isNotAdministrator);
            // Returns an empty string on failure, otherwise the names joined by commas, for
            // example "GroupA,GroupB". The procedure answers Updated when it succeeds.
            return !result.Success ? string.Empty : string.Join(",", groupsToLeave.Select(c => c.Name));
        }
    }
}
