/*
 * Names the numeric status codes that AMT calls report, with SUCCESS at zero. The values fall into
 * bands: a gap-free run from 0 to 49, a lone 1024, a run starting at 2048, a run from 4096 to
 * 4106, and a block near the top of the 16-bit range. The numbers are fixed explicitly, so members
 * can be compared with raw codes or cast from them. A cast from an unlisted number still yields an
 * AmtCallStatus, and that value prints as the bare number.
 */
namespace ManageabilityStack
{
	public enum AmtCallStatus
	{
		SUCCESS								= 0,
		INTERNAL_ERROR						= 1,
		NOT_READY							= 2,
		INVALID_PT_MODE						= 3,
		INVALID_MESSAGE_LENGTH				= 4,
		TABLE_FINGERPRINT_NOT_AVAILABLE		= 5,
		INTEGRITY_CHECK_FAILED				= 6,
		UNSUPPORTED_ISVS_VERSION			= 7,
		APPLICATION_NOT_REGISTERED			= 8,
		INVALID_REGISTRATION_DATA			= 9,
		APPLICATION_DOES_NOT_EXIST			= 10,
		NOT_ENOUGH_STORAGE					= 11,
		INVALID_NAME						= 12,
		BLOCK_DOES_NOT_EXIST				= 13,
		INVALID_BYTE_OFFSET					= 14,
		INVALID_BYTE_COUNT					= 15,
		NOT_PERMITTED						= 16,
		NOT_OWNER							= 17,
		BLOCK_LOCKED_BY_OTHER				= 18,
		BLOCK_NOT_LOCKED					= 19,
		INVALID_GROUP_PERMISSIONS			= 20,
		GROUP_DOES_NOT_EXIST				= 21,
		INVALID_MEMBER_COUNT				= 22,
		MAX_LIMIT_REACHED					= 23,
		INVALID_AUTH_TYPE					= 24,
		AUTHENTICATION_FAILED				= 25,
		INVALID_DHCP_MODE					= 26,
		INVALID_IP_ADDRESS					= 27,
		INVALID_DOMAIN_NAME					= 28,
		UNSUPPORTED_VERSION					= 29,
		REQUEST_UNEXPECTED					= 30,
		INVALID_TABLE_TYPE					= 31,
		INVALID_PROVISIONING_STATE			= 32,
		UNSUPPORTED_OBJECT					= 33,
		INVALID_TIME						= 34,
		INVALID_INDEX						= 35,
		INVALID_PARAMETER					= 36,
		INVALID_NETMASK						= 37,
		FLASH_WRITE_LIMIT_EXCEEDED			= 38,
		INVALID_IMAGE_LENGTH				= 39,
		INVALID_IMAGE_SIGNATURE             = 40,
		PROPOSE_ANOTHER_VERSION				= 41,
		INVALID_PID_FORMAT					= 42,
		INVALID_PPS_FORMAT					= 43,
		BIST_COMMAND_BLOCKED				= 44,
		CONNECTION_FAILED					= 45,
		CONNECTION_TOO_MANY					= 46,
		RNG_GENERATION_IN_PROGRESS			= 47,
		RNG_NOT_READY						= 48,
		CERTIFICATE_NOT_READY				= 49,
		/// <summary>
		/// Stands alone between the 0 to 49 run and the 2048 band, so no value from 50 to 1023 has
		/// a name.
		/// </summary>
		DISABLED_BY_POLICY					= 1024,
		/// <summary>
		/// Base of a band whose members continue from 2049. The run skips 2071, 2073, 2074 and 2077
		/// through 2080, so those values have no names.
		/// </summary>
		NETWORK_IF_ERROR_BASE				= 2048,
		UNSUPPORTED_OEM_NUMBER				= 2049,
		UNSUPPORTED_BOOT_OPTION				= 2050,
		INVALID_COMMAND						= 2051,
		INVALID_SPECIAL_COMMAND				= 2052,
		INVALID_HANDLE						= 2053,
		INVALID_PASSWORD					= 2054,
		INVALID_REALM						= 2055,
		STORAGE_ACL_ENTRY_IN_USE			= 2056,
		DATA_MISSING						= 2057,
		DUPLICATE							= 2058,
		EVENTLOG_FROZEN						= 2059,
		PKI_MISSING_KEYS					= 2060,
		PKI_GENERATING_KEYS					= 2061,
		INVALID_KEY							= 2062,
		INVALID_CERT						= 2063,
		CERT_KEY_NOT_MATCH					= 2064,
		MAX_KERB_DOMAIN_REACHED				= 2065,
		UNSUPPORTED							= 2066,
		INVALID_PRIORITY					= 2067,
		NOT_FOUND							= 2068,
		INVALID_CREDENTIALS					= 2069,
		INVALID_PASSPHRASE					= 2070,
		NO_ASSOCIATION						= 2072,
		AUDIT_FAIL							= 2075,
		BLOCKING_COMPONENT					= 2076,
		USER_CONSENT_REQUIRED				= 2081,
		OPERATION_IN_PROGRESS				= 2082,
		/// <summary>
		/// Starts a gap-free band running from 4096 to 4106.
		/// </summary>
		APP_INTERNAL_ERROR 					= 4096,
		NOT_INITIALIZED						= 4097,
		LIB_VERSION_UNSUPPORTED				= 4098,
		INVALID_PARAM						= 4099,
		RESOURCES							= 4100,
		HARDWARE_ACCESS_ERROR				= 4101,
		REQUESTOR_NOT_REGISTERED			= 4102,
		NETWORK_ERROR						= 4103,
		PARAM_BUFFER_TOO_SHORT              = 4104,
		COM_NOT_INITIALIZED_IN_THREAD	    = 4105,
		URL_REQUIRED                        = 4106,

		// 16-bit extended error
		NEW_TLS_CERT_CREATED                = 0xFFBA,
		/// <summary>
		/// Six values fill 0xFFFA to 0xFFFF, which is 65530 to 65535. The 0xFFBA above is 65466, so
		/// the values in between are unnamed, and all of them still fit in the int beneath the
		/// enum.
		/// </summary>
		VALID_TLS_CERT_EXISTS		        = 0xFFFA,
		NO_WSMAN					 		= 0xFFFB,
		NO_PROCESS							= 0xFFFC,
		NOP									= 0xFFFD,
		CALL_SKIPPED						= 0xFFFE,
		FAILED_WEB_CALL						= 0xFFFF
	};
}
