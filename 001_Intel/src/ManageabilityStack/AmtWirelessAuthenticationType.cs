/*
 * Three wireless authentication kinds, fixed at values 0, 1 and 2.
 */
namespace ManageabilityStack
{
	public enum AmtWirelessAuthenticationType
	{
		PassPhrase = 0,
		RawKey = 1,
		XProfile = 2
	};
}
