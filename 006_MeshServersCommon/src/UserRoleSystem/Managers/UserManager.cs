using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;

using System;
using System.Collections.Generic;
using System.Linq;

namespace MeshServersCommon.UserRoleSystem.Managers
{
  /// <summary>
  /// Managers user role system 
  /// </summary>
  public class UserManager
  {
    /// <summary>
    /// The three repositories are static and shared by all callers.
    /// </summary>
    private static UserGroupsRepository UserGroupsRepository = new UserGroupsRepository();

    private static UserRolesRepository UserRolesRepository = new UserRolesRepository();

    private static UsersRepository UsersRepository = new UsersRepository();

    /// <summary>
    /// Adds users, groups to the database. Affected Tables: [sysUserGroup]
    /// </summary>
    /// <param name="usersInGroups">Key is the GroupId, and the values are the list of UserIds</param>
    /// <returns>Returns true if user was added to the specified group otherwise false </returns>
    public static bool AddUsersToGroups(Dictionary<int, List<Guid>> usersInGroups)
    {
      var operationResult = UserGroupsRepository.AddUsersToGroups(usersInGroups);

      return operationResult.Success;
    }

    /// <summary>
    /// Get a list of user groups from database for a given user Id. Affected Tables: [sysUserGroups]
    /// </summary>
    /// <param name="userId">User id of the user for user groups to search for</param>
    /// <returns>List of Group objects, if no groups are found returns new List of Group</returns>
    public static List<Group> GetUserGroups(Guid userId)
    {
      OperationResult result = UserGroupsRepository.GetUserGroups(userId);

      if (result.Success)
      {
        return (List<Group>)result.Result;
      }

      return new List<Group>();
    }



    /// <summary>
    /// Gets  Users in a group.Affected Tables:[sysUser], [sysUserGroup]
    /// </summary>
    /// <param name="groupId">Id of the group for users to retreive from</param>
    /// <returns>List of Users in a group</returns>
    public static OperationResult GetUsersInGroup(int groupId)
    {
      return UserGroupsRepository.GetUsersInGroup(groupId);
    }

    /// <summary>
    /// Deletes users from a group. Affected Tables: [sysUserGroup]
    /// </summary>
    /// <param name="usersInGroups">Key is the GroupId, and the values are the list of UserIds</param>
    /// <returns> Returns true if  users are deleted from the specified group otherwise false </returns>
    public static bool RemoveUsersFromGroups(Dictionary<int, List<Guid>> usersInGroups)
    {
      OperationResult result = UserGroupsRepository.RemoveUsersFromGroups(usersInGroups);

      if (result.Success)
      {
        return true;
      }

      return false;
    }




    /// <summary>
    /// Get a list of users from the database on specific Tenant  Affected  Tables:[sysTenant], [sysUser]
    /// </summary>
    /// <param name="TenantId"> TenantId of the user</param>
    /// <returns>A list of users, if no users are found returns null</returns>
    public static List<User> GetTenantUsers(Guid? TenantId)
    {
      // A null TenantId is passed through to the repository; a failed query returns null rather
      // than an empty list.
      OperationResult result = UsersRepository.GetTenantUsers(TenantId);

      if (result.Success)
      {
        return (List<User>)result.Result;
      }

      return null;
    }

    /// <summary>
    /// Get tenant roles for user from database. Affected Tables: [sysRole], [sysUser]
    /// </summary>
    /// <param name="userId">Id of the user for role to search for</param>
    /// <param name="tenantId">Id of the tenant to get role for</param>
    /// <returns>Role object, if no object is found returns null</returns>
    public static Role GetTenantRolesForUser(Guid userId, Guid? tenantId)
    {
      // Only the first role is used, so a user with several roles in the tenant is judged by
      // whichever the repository lists first; First throws if Success comes with an empty list.
      OperationResult result = UserRolesRepository.GetTenantRolesForUser(userId, tenantId);

      if (result.Success)
      {
        return ((List<Role>)result.Result).First();
      }

      return null;
    }

    /// <summary>
    /// Get root tenant role of a user
    /// </summary>
    /// <param name="userId">Id of the user for role to search for</param>
    /// <returns>Role object, if no object is found returns null</returns>
    public static Role GetTenantRolesForUser(Guid userId)
    {
      // A null tenant selects the root tenant role.
      return GetTenantRolesForUser(userId, null);
    }

    /// <summary>
    /// Determines if a user has a specified role.Affected Tables:[sysRole], [sysUser]
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="tenantId"></param>
    /// <param name="roles">List of ints</param>
    /// <returns>True if user has a specified role</returns>
    public static bool IsUserInRole(Guid userId, Guid? tenantId, RolesRepository.RoleEnum[] roles)
    {
      Role userRole = GetTenantRolesForUser(userId, tenantId);

      // A role with no SysRoleId matches nothing, and a user with no role is never in any role.
      return userRole != null ? roles.Any(r => userRole.SysRoleId is int sysRoleId && sysRoleId == (int)r) : false;
    }

    /// <summary>
    ///  Adds users, roles to the database. Affected Tables: [sysUserRole]
    /// </summary>
    /// <param name="usersInRoles">Key is the RoleId, and the values are the list of UserIds</param>
    /// <returns>Returns an OperationResult. If successful Result contains usersInRoles.</returns>
    public static OperationResult UpdateUsersInRoles(Dictionary<int, List<Guid>> usersInRoles)
    {
      return UserRolesRepository.UpdateUsersInRoles(usersInRoles);
    }

    /// <summary>
    /// Adds users to the database. Affected Tables: [sysAllowedAction], [sysUserGroup], [sysUserRole], [sysUser]
    /// </summary>
    /// <param name="users">Users to add</param>
    /// <returns>Returns an OperationResult. If successful Result contains a List of User objects</returns>
    public static OperationResult AddUsers(List<User> users)
    {
      return UsersRepository.AddUsers(users);
    }

    /// <summary>
    /// Deletes a user in database. Affected Tables: [sysUser], [sysUserRole], [sysUserGroup], [sysAllowedAction]
    /// </summary>
    /// <param name="users">List of User objects to delete</param>
    /// <returns>Result object. If successful the Result contains a List of User objects</returns>
    public static OperationResult DeleteUsers(List<User> users)
    {
      return UsersRepository.DeleteUsers(users);
    }

    /// <summary>
    /// Gets a user given user id and tenant id. Affected Tables: [sysUser]
    /// </summary>
    /// <param name="userId">Id of the user to get</param>
    /// <param name="tenantId">Id of tenant the user belongs</param>
    /// <returns>Returns an OperationResult value. If successful the Result contains a User object</returns>
    public static OperationResult GetUserById(Guid userId, Guid? tenantId)
    {
      return UsersRepository.GetUserById(userId, tenantId);
    }

    /// <summary>
    /// Gets a user given a user id. Affected Tables: [sysUser]
    /// </summary>
    /// <param name="userId">Id of the user to get</param>
    /// <returns>Returns an OperationResult value. If successful the Result contains a User object</returns>
    public static User GetUserById(Guid userId)
    {
      // A null tenant lets the repository look the user up without a tenant restriction; failure
      // becomes null.
      var result = GetUserById(userId, null);

      if (result.Success)
      {
        return (User)result.Result;
      }

      return null;
    }

    /// <summary>
    /// Updates users. Affected Tables: [sysUser]
    /// </summary>
    /// <param name="users">List of User objects to update</param>
    /// <returns>Returns an OperationResult. If successful Result contains a List of User objects</returns>
    public static OperationResult UpdateUsers(List<User> users)
    {
      return UsersRepository.UpdateUsers(users);
    }

    #region Follow NIST 800-162

    /// <summary>
    /// Checks if the calling user has permissions within the role system to perform the requested action
    /// for the target user.
    ///
    /// This function is in charge of role management under the attribute based access rules previously 
    /// discussed. The function return true if the calling user has the proper role within the system.
    ///     - For usersincluding administrative users, the calling user is allowed to manage the 
    ///  user if it has a higher privilege to the target user. (It's important to note that tenants
    ///  are arranged in a hierarchical way,therefore, the calling user can manage users that belong
    ///  to its tenant and its children tenants)
    ///
    /// </summary>
    /// <param name="callingUser">Object that contains information of the user that is performing the action.</param>
    /// <param name="callingUserRole">Object that contains information of the role of the user that is performing the action</param>
    /// <param name="targetUser">Object that contains information of the user the requested action is targeted to.</param>
    /// <param name="targetUserRole">Object that contains information of the role of the targeted user to perform the action.</param>
    /// <param name="requestedAction">The requested action that will be performed on the target user.</param>
    /// <returns>True if the operation is within the rules.</returns>

    public static bool CheckUserManagementPermissions(User callingUser, Role callingUserRole, User targetUser, Role targetUserRole,
      AllowedActionsRepository.AllowedActionsEnum requestedAction)
    {
      // Lower SysRoleId values mean higher privilege: every comparison below allows the action
      // only when the caller's id is less than or equal to tenantadmin and, where compared, to the
      // target's. Any action not listed is denied.
      switch (requestedAction)
      {
        case AllowedActionsRepository.AllowedActionsEnum.Create:
          //This case happens when creating a new user, in this case targetUserRole will be null because it is waiting to be assigned.
          if (targetUserRole != null)
          {
            // In this case while creating a new user. If a calling user (Admin) belongs to a tenant
            // it can only create users in that tenant. It cannot create user in a different tenant
            // (parent or children, doesn't matter its not allowed).
            // On the other hand, if we add a Root Admin, then that user can create an Administrator
            // on ANY tenant.
            if (callingUser.TenantId != null)
            {
              // A tenant-bound caller may create only within its own tenant; a role with a null
              // tenant counts as a different tenant.
              if (
                targetUserRole.TenantId != null
                && callingUser.TenantId == targetUserRole.TenantId
              )
              {
                //When creating a user, the priority must be grater or equal that the targeted priority
                //In here we are checking the default roles provided.
                return callingUserRole.SysRoleId <= (int)RolesRepository.RoleEnum.TenantAdministrator
                       && callingUserRole.SysRoleId <= targetUserRole.SysRoleId;
              }
              else
              {
                // A tenant-bound caller assigning a role from another tenant, or from no tenant,
                // is always refused.
                return false;
              }
            }
          }
          //If it reaches to this point the role is not assigned yet or the calling user has no tenant;
          // an assigned role is compared with the caller's as for a tenant-bound caller.
          return callingUserRole.SysRoleId <= (int)RolesRepository.RoleEnum.TenantAdministrator
                 && (targetUserRole == null || callingUserRole.SysRoleId <= targetUserRole.SysRoleId);

        //This case is to get current user from DB.
        case AllowedActionsRepository.AllowedActionsEnum.Read:
          //Everyone is allowed to Get itself.
          if (callingUserRole.SysRoleId == (int)RolesRepository.RoleEnum.None)
          {
            // A caller whose role is Everyone may read only its own record.
            return callingUser.UserId == targetUser.UserId;
          }
          //Users of different tenants cannot read each other.
          if (callingUser.TenantId != targetUser.TenantId)
          {
            // This compares nullable ids, so two root users (both null) count as the same tenant.
            return false;
          }
          //Tenant Admin cannot read Server Admins.
          if (callingUserRole.SysRoleId == (int)RolesRepository.RoleEnum.TenantAdministrator
            && targetUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator)
          {
            // Checked before the admin rule below so that a tenant admin is not allowed to read an
            // Administrator through it.
            return false;
          }
          //If calling role is Server Admin or Tenant Admin
          if (callingUserRole.SysRoleId == (int)RolesRepository.RoleEnum.GlobalAdministrator
           || callingUserRole.SysRoleId == (int)RolesRepository.RoleEnum.TenantAdministrator)
          {
            return true;
          }
          //If the target role is User or Group Admin
          if (targetUserRole.SysRoleId == (int)RolesRepository.RoleEnum.EndpointGroupsUser
            || targetUserRole.SysRoleId == (int)RolesRepository.RoleEnum.EndpointGroupsCreator)
          {
            // Callers below tenant admin may read only User and GroupAdministrator targets in
            // their tenant.
            return true;
          }
          return false;
        //Update or Delete
        //The target user is the one to be updated regardless of its TenantID.
        // Notice that this case is also applicable for modifying/removing Groups/User from the database. Therefore
        // that's why the update and delete share the same case here.
        case AllowedActionsRepository.AllowedActionsEnum.Update:
        case AllowedActionsRepository.AllowedActionsEnum.Delete:

          // Any user may update or delete itself, whatever its role, before any tenant or
          // privilege check.
          if (callingUser.UserId == targetUser.UserId)
          {
            return true;
          }

          //If a calling user (Admin) belongs to a tenant
          // it can only perform management actions on that tenant. It cannot manage actions of users in a different tenant
          // (parent or children, doesn't matter its not allowed).
          // On the other hand, if we add a Root Admin, then that user can manage that action on ANY tenant.
          if (callingUser.TenantId != null)
          {
            if (targetUser.TenantId != null && targetUser.TenantId == callingUser.TenantId)
            {
              /*When managing a user, the calling priority must be grater or equal that the targeted priority.
                    In here we are checking the default roles provided.*/
              return callingUserRole.SysRoleId <= (int)RolesRepository.RoleEnum.TenantAdministrator
                     && callingUserRole.SysRoleId <= targetUserRole.SysRoleId;
            }
            // A tenant-bound caller cannot manage users of another tenant or root users.
            return false;
          }
          // A caller with no tenant, a root caller, may manage users in any tenant if its role is
          // tenantadmin or higher and at least as high as the target's.
          return callingUserRole.SysRoleId <= (int)RolesRepository.RoleEnum.TenantAdministrator
                 && callingUserRole.SysRoleId <= targetUserRole.SysRoleId;
        default:
          return false;
      }
    }
    #endregion
  }
}
