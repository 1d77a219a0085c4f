/*
 * Lists the outcomes of remote erase and recovery operations. Success is zero, and the later
 * values name specific failures.
 */
namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
	public enum RemoteEraseStatus
	{
		Success,
		InvalidState,
		NotFound,
		AmtNotPresent,
		BadProvisioningState,
		InvalidEndpointId,
		NotRoutable,
		InvalidUserConsentCode,
		FwNotReady,
		UserConsentConflict,
		Blocked,
		UserWithoutAccess,
		ServiceNotAllowed,
		InternalServerError,
		FeatureNotSupported,
		RseFailed,
		RpeFailed,

		/// <summary>
		/// Ok is an alias that shares Success's value, so the two names compare equal.
		/// </summary>
		Ok = Success

	}
}
