/*
 * Two wireless encryption kinds with fixed values: TKIP 0, CCMP 1.
 */
namespace ManageabilityStack
{
	public enum AmtWirelessEncryptionType
	{
		TKIP = 0,
		CCMP = 1
	};
}
