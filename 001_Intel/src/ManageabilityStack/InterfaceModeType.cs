/*
 * Separate or shared MAC address mode, with the values 0 and 1.
 */
namespace ManageabilityStack
{
	public enum InterfaceModeType
	{
		SEPARATE_MAC_ADDRESS = 0,
		SHARED_MAC_ADDRESS = 1
	};
}
