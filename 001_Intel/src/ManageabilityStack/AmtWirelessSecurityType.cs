/*
 * Two wireless security types with fixed values: WPA 0, RSN 1.
 */
namespace ManageabilityStack
{
	public enum AmtWirelessSecurityType
	{
		WPA = 0,
		RSN = 1
	};
}
