/*
 * Names three access permission scopes, numbered 0, 1 and 2.
 */
namespace ManageabilityStack
{
	public enum AccessPermissionType
	{
		LocalAccessPermission = 0,
		NetworkAccessPermission,
		AnyAccessPermission
	};
}
