using MeshServersCommon.code;
using MeshServersCommon.UserRoleSystem.Models;
using MeshServersCommon.UserRoleSystem.Repositories;

using System;
using System.Collections.Generic;

namespace MeshServersCommon.UserRoleSystem.Managers
{
	/// <summary>
	/// Contains logic for managing <seealso cref="MeshServersCommon.UserRoleSystem.Models.Role"/> objects
	/// </summary>
	public class RoleManager
	{
        /// <summary>
        /// One repository instance is shared by every caller of these static methods.
        /// </summary>
        private static RolesRepository RolesRepository = new RolesRepository();

		/// <summary>
		/// Adds roles to the database. Affected Tables: [sysRole]
		/// </summary>
		/// <param name="roles">List of Role objects to insert</param>
		/// <returns>Returns an OperationResult. If successful Result contains a List of Role objects</returns>
		public static OperationResult AddRoles(List<Role> roles)
		{			
			return RolesRepository.AddRoles(roles);
						
		}

	  /// <summary>
	  /// Get a user role from database. Affected Tables: [sysRole]
	  /// </summary>
	  /// <param name="roleId">RoleId of the user</param>
	  /// <returns>Role object, if no object is found return null</returns>
	  public static Role GetRoleById(int roleId)
	  {
		// Any failed lookup is reported as null; the repository's message is dropped.
		OperationResult result = RolesRepository.GetRoleById(roleId);

		if (result.Success)
		{
		  return (Role)result.Result;
		}

		return null;
	  }


	/// <summary>
	/// Get all roles from database. Affected Tables: [sysRole]
	/// </summary>
	/// <returns>List of Role objects</returns>
	public static OperationResult GetRoles()
	{
		// The OperationResult is passed through unchanged, so callers must check Success before
		// casting Result.
		return RolesRepository.GetRoles();
	}

	/// <summary>
	/// Gets a list of roles for the given tenant. Affected Tables: [sysTenant], [sysRole]
	/// </summary>
	/// <param name="tenantId">Tenant for which roles and tenant roles will be retreived</param>
	/// <returns>A list of roles</returns>
	public static OperationResult GetTenantRoles(Guid tenantId)
	{
		return RolesRepository.GetTenantRoles(tenantId);
	}

  }
}
