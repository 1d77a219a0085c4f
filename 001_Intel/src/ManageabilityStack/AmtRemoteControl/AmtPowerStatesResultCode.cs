namespace ManageabilityStack.AmtRemoteControl
{
	/// <summary>
	/// Result of a power or boot request to a managed machine. The low codes are the return values
	/// of the firmware's power and boot methods (RequestPowerStateChange,
	/// RequestOSPowerSavingStateChange, ChangeBootOrder, SetBootConfigRole), so a method's return
	/// value is cast to this type as it comes. The 0xFF.. codes are local outcomes, set by the
	/// callers before or instead of a firmware call, and sit apart from the firmware codes.
	/// </summary>
	public enum AmtPowerStatesResultCode : uint
	{
		SUCCESSFUL							= 0,
		UNSUPPORTED							= 1,
		ERROR								= 2,

		REALM_CONFLICT						= 0xFFFA,
		USER_CONSENT_REQUIRED				= 0xFFFB,
		AMT_NOT_PRESENT						= 0xFFFC,
		OUT_OF_BAND_ACTION_FAILED			= 0xFFFD,
		INTERNAL_SERVER_ERROR				= 0xFFFE
	};
}
