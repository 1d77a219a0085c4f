/*
 * Five connection states, numbered 0 to 4 in declared order.
 */
namespace ManageabilityStack
{
	public enum AmtSystemObjState
	{
		Disconnected,
		Connecting,
		Connected,
		ConnectionRefused,
		Error
	};
}
