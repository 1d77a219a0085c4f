using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;

using System;
using System.Collections.Generic;

namespace MeshServersCommon.UserRoleSystem.Managers
{
  /// <summary>
  /// Contains logic for managing <seealso cref="MeshServersCommon.UserRoleSystem.Models.Group"/> objects
  /// </summary>
  public class GroupManager
  {
    /// <summary>
    /// One repository instance is shared by every caller of these static methods.
    /// </summary>
    private static GroupsRepository GroupsRepository = new GroupsRepository();
	/// <summary>
	/// Adds groups to the database. Affected Tables: [sysUserGroup]
	/// </summary>
	/// <param name="groups">List of Group objects to insert</param>
	/// <returns>Returns an OperationResult. If successful Result contains a List of Group objects</returns>
	public static OperationResult AddGroups(List<Group> groups)
	{
		return GroupsRepository.AddGroups(groups);

	}

	/// <summary>
	/// Deletes groups in database. Affetced Tables: [sysUserGroup]
	/// </summary>
	/// <param name="groups">List of group objects to update</param>
	/// <returns>Result object. If successful the Result contains a List of group objects</returns>
	public static OperationResult DeleteGroups(List<Group> groups)
	{
		return GroupsRepository.DeleteGroups(groups);
	}

	/// <summary>
	///  Get a User group from database. Affected Tables: [sysUserGroup]
	/// </summary>
	/// <param name="groupId">GroupId of the user to search for</param>
	/// <returns>Group object, if no object is found return null</returns>
	public static Group GetGroupById(int groupId)
	{
		// A failed lookup and a missing group both come back as null, so callers cannot tell them
		// apart.
		OperationResult result = GroupsRepository.GetGroupById(groupId);

		if (result.Success)
		{
			return (Group)result.Result;
		}

		return null;
	}

	/// <summary>
	/// Get a group from the database. Within the mesh' tenant.
	/// </summary>
	/// <param name="meshId"></param>
	/// <returns></returns>
	public static List<Group> GetGroupsPerMeshWithinASameTenant(Byte[] meshId)
	{
		// On failure this returns an empty list rather than null, unlike GetTenantGroups below.
		OperationResult result = GroupsRepository.GetGroupsPerMeshWithinASameTenant(meshId);

		if (result.Success)
		{
			return (List<Group>)result.Result;
		}

		return new List<Group>();
	}

	/// <summary>
	/// Returns null when the repository reports failure, including when no group has that name in
	/// the tenant.
	/// </summary>
	public static Group GetGroupByNameAndTenantId(string groupName, Guid tenantId)
	{
		OperationResult result = GroupsRepository.GetGroupByNameAndTenantId(groupName, tenantId);

		if (result.Success)
		{
			return (Group)result.Result;
		}

		return null;
	}

	/// <summary>
	/// Get a list of user groups from database for a given Tenant Id. Affected Tables:[sysUserGroups], [sysTenant]
	/// </summary>
	/// <param name="tenantId">Id of the parent tenant. If tenant is empty then return a list of root tenant groups</param>
	/// <returns>List of group objects</returns>
	public static List<Group> GetTenantGroups(Guid? tenantId)
	{
		// A null tenantId asks for the root tenant groups; a failed query returns null, so callers
		// must check before iterating.
		OperationResult result = GroupsRepository.GetTenantGroups(tenantId);

		if (result.Success)
		{
			return (List<Group>)result.Result;
		}

		return null;
	}

  }
}
