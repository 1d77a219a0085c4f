/*
 * Three TLS authentication levels numbered 0 to 2: none, server, mutual.
 */
namespace ManageabilityStack
{
	public enum TlsAthenticationType
	{
		NoAuth = 0,
		ServerAuth = 1,
		MutualAuth	= 2
	};
}
