/*
 * Network port kind, where wired is 0 and wireless is 1.
 */
namespace ManageabilityStack
{
	public enum NetworkPortType
	{
		Wired = 0,
		Wireless = 1
	};
}
