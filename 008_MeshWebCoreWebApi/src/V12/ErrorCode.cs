namespace MeshWebCore.WebApi.V12
{
    /// <summary>
    /// Every member has an explicit value, so reordering members does not change any number. A new
    /// member needs a value used nowhere else in the enum: C# accepts duplicate values, and two
    /// names sharing one would compare equal. Values are neither contiguous nor sorted, so check
    /// the whole list before picking one.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Zero, so default(ErrorCode) and any ErrorCode field left unset read as SUCCESS. A
        /// failure path has to set its code explicitly.
        /// </summary>
        SUCCESS = 0,                                                // No error
        /// <summary>
        /// In the 1000 range every member carries the _400 suffix except CIRA_LIMIT_EXCEEDED.
        /// </summary>
        OFFSET_PARAMETER_INVALID_400 = 1000,                        // invalid offset query parameter
        PAGESIZE_PARAMETER_INVALID_400 = 1001,                      // invalid pageSize query parameter
        POWERSTATE_PARAMETER_INVALID_400 = 1002,                    // invalid powerState query parameter
        CONNECTIONSTATE_PARAMETER_INVALID_400 = 1003,               // invalid connectionState query parameter
        STARTDATE_PARAMETER_INVALID_400 = 1004,                     // invalid startdate query parameter
        ENDDATE_PARAMETER_INVALID_400 = 1005,                       // invalid enddate query parameter
        ENABLED_PARAMETER_INVALID_400 = 1006,                       // invalid enabled query parameter
        TENANTID_PARAMETER_INVALID_400 = 1007,                      // invalid tenantId query parameter
        ROLEID_PARAMETER_INVALID_400 = 1008,                        // invalid roleId query parameter
        SEARCHTYPE_PARAMETER_INVALID_400 = 1009,                    // invalid searchtype query parameter
        SEARCHVALUE_PARAMETER_INVALID_400 = 1010,                   // invalid searchvalue query parameter
        SEARCH_PARAMETERS_INVALID_400 = 1011,                       // invalid search parameters
        UPDATE_PARAMETERS_INVALID_400 = 1012,                       // invalid update parameters
        ENDPOINTGROUPID_PARAMETER_INVALID_400 = 1013,               // invalid enpdoint group id
        USERGROUP_DISSOCIATION_INVALID_400 = 1014,                  // user group is associated with an endpoint group, so it's not possible to remove it
        IP_ADDRESS_INVALID_400 = 1015,                              // invalid IP address
        START_IP_ADDRESS_INVALID_400 = 1016,                        // invalid start IP address
        END_IP_ADDRESS_INVALID_400 = 1017,                          // invalid end IP address                                                               
        SUBNETMASK_INVALID_400 = 1018,                              // invalid subnet mask
        /// <summary>
        /// 1019 to 1026 are all checks made while activating AMT on an endpoint.
        /// </summary>
        AMT_NOT_SUPPORTED_400 = 1019,                               // AMT profile not supported on endpoint
        AMT_FW_INVALID_400 = 1020,                                  // Target endpoint firmware does not match intended firmware type
        AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400 = 1021,     // Only either TLS or CIRA may be selected when activating
        AMT_USB_PROVISIONING_NOT_SUPPORTED_400 = 1022,              // USB provisioning not supported on endpoint when activating
        AMT_HBP_PROVISIONING_NOT_SUPPORTED_400 = 1023,              // Host Based Provisioning not supported on endpoint when activating
        AMT_PKI_PROVISIONING_NOT_SUPPORTED_400 = 1024,              // PKI not supported on endpoint when activating
        AMT_PROVISIONING_CERT_HASH_TYPE_UNKNOWN_400 = 1025,         // Provisioning cert hash type is unknown
        AMT_CIRA_NOT_SUPPORTED_400 = 1026,                          // CIRA protocol not supported on endpoint when activating
        CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400 = 1027,        // Current password cannot be null or empty when activating
        CALLERID_PARAMETER_INVALID_400 = 1028,                      // CallerId parameter in search query is invalid
        /// <summary>
        /// Together, 1029 and 1030 require the WiFi enabled flag and the selected WiFi setup id to
        /// agree: both set or both unset.
        /// </summary>
        WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400 = 1029,   // when activating WiFi must have wifisetup selected
        WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400 = 1030,  // when activating, if Wifi is not enabled wifisetup selected shouldn't either
        ENDPOINTGROUP_AMTPROFILEID_NOT_EXISTS_400 = 1031,           // Invalid AMT Profile Id during endpoint group creation
        PASSWORD_RESET_FAILED_DUE_TO_BAD_CREDENTIALS_400 = 1032,    // because of bad account credentials while resetting endpoint
        WIFISETUP_IDS_NOT_IN_DATABASE_400 = 1033,                   // Wifi IDs not found when processing wifi setup records
        MODEL_CANNOT_BE_NULL_400 = 1034,                            // Model cannot be null when creating user
        CALLER_NOT_PERMITTED_TO_CREATE_USER_HAVING_SELECTED_ROLE_400 = 1035, // Caller is not permitted to create or update a user having the selected role (select a less powerful role or update endpoint groups"

        /// <summary>
        /// 1036 and 1037 are the two sides of one tenant check. The first rejects a tenant id the
        /// caller may not use, the second a missing one.
        /// </summary>
        CALLER_NOT_PERMITTED_TO_CREATE_USER_WITH_SELECTED_TENANTID_400 = 1036, // Caller is not permitted to create a user for the included tenantID (selected tenantId blank or is a global admin)"
        CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400 = 1037, //="Caller is not permitted to create a user for the included tenantID (tenant admin needs to include a tenant id "


        CALLER_NOT_PERMITTED_TO_UPDATE_USER_WITH_SELECTED_ROLE_ID_400 = 1038, // "Caller is not permitted to update the user of the target role id."
        /// <summary>
        /// 1039 to 1041 mean each of the fields name, password and file may appear at most once in
        /// a POST.
        /// </summary>
        NAME_ONLY_ONE_PER_REQUEST_400 = 1039, // "You must only include one field called 'name' with the POST request"
        PASSWORD_ONLY_ONE_PER_REQUEST_400 = 1040, // "You must only include one field called 'password' with the POST request"
        FILE_ONLY_ONE_PER_REQUEST_400 = 1041, // "You must only include one field called 'file' with the POST request"
        FILE_INVALID_400 = 1042, // "Invalid file passed"

        /// <summary>
        /// Both this code and CERTIFICATE_NAME_ALREADY_EXISTS_409 (2016) describe a certificate
        /// name already in use. They differ only in status class, so pick one deliberately.
        /// </summary>
        CERTIFICATE_NAME_INVALID_400 = 1043, // "The Name of the certificate you are trying to import already exists"
        CERTIFICATE_PASSWORD_INVALID_400 = 1044, // "The Certificate password is wrong"
        CERTIFICATE_IMPORT_FAILED_400 = 1045, // "The import of the certificate failed"
        UPLOADED_FILE_NOT_AMT_PROVISIONING_CERTIFICATE_400 = 1046, // "Cannot upload this file, it is not an AMT provisioning certificate."

        CERTIFICATE_ID_INVALID_400 = 1047, // "this certificate doesn't exist"
        CERTIFICATE_IS_NOT_FOR_AMT_PROVISIONING_400 = 1048, // "Trying to set as provisioning cert a cert which is not for AMT provisioning "
        AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400 = 1049, // This amt setup id doesn't exist"


        AMTPROFILE_ID_INVALID_400 = 1050, // "This AMT profile Id doesn't exist"

        CERTIFICATE_HAS_EXPIRED_400 = 1051, // this certificate has expired"
        CIRA_INTRANET_SUFFIX_INVALID_400 = 1052, // "due to invalid string on the ciraintranetsuffix"

        CIRA_LIMIT_EXCEEDED = 1053, // Exceeded the ip number for CIRA

        CREATE_DISABLED_USER_NOT_ALLOWED_400 = 1054,

        /// <summary>
        /// 802.1X setup codes are spread over 1055-1070, 1084-1085, 1093, 2017-2020, 4014, 4016,
        /// 4025 and 4026. Search by the _802_1X prefix, not by value range.
        /// </summary>
        _802_1X_SETUP_ROOT_CERTIFICATE_REQUIRED_400 = 1055, //802.1X Setup Root certificate is required

        _802_1X_SETUP_CLIENT_CERTIFICATE_REQUIRED_400 = 1056, //802.1X Setup Client certificate is required

        _802_1X_SETUP_INVALID_CONFIGURATION_SETTINGS_REQUIRED_400 = 1057, //802.1X Setup configuration settings are required


        _802_1X_SETUP_INVALID_CONFIGURATION_SETTINGS_400 = 1058, //Invalid 802.1X setup configuration settings

        _802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_OPTION_INVALID_400 = 1061, //Unsupported 802.1X setup Server certificate validation option.

        MAX_FILE_SIZE_EXCEEDED_400 = 1062, //Maximum allowed file size exceeded"

        ENDPOINTS_LIST_CANNOT_BE_EMPTY_400 = 1063, //"Endpoint list cannot be empty

        _802_1X_SETUP_PROTOCOL_INVALID_400 = 1064, //802.1x Setup protocol invalid"

        AMT_GLOBALLY_DISABLED_400 = 1065, // AMT is globally disabled and no operations other than aborting a USBR session or deleting a user consents are possible

        MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400 = 1066,

        _802_1X_SETUP_SERVER_CERTIFICATE_DESIGNATEDCN_COMMONNAME_MISMATCH_400 = 1067, //802.1X Setup Server certifcate Designated Common Name must match a listed common name"

        _802_1X_SETUP_INVALID_ROOT_CERTIFICATE_400 = 1068, //802.1X Setup Invalid Root Certificate provided",

        _802_1X_SETUP_INVALID_CLIENT_CERTIFICATE_400 = 1069, //802.1X Setup Invalid Client Certificate provided",

        _802_1X_SETUP_INVALID_COMMON_NAMES_400 = 1070, //802.1X Setup Invalid Common names provided",

        HOSTNAME_PARAMETER_INVALID_400 = 1071, //Hostname query parameter is invalid

        /// <summary>
        /// Compare ENDPOINT_NOT_ROUTABLE_CONFLICT_409 (2025), which reports a similar condition as
        /// a state conflict.
        /// </summary>
        ENDPOINT_NOT_ROUTABLE_400 = 1072,

        BAD_PROVISIONING_STATE_400 = 1073,

        /// <summary>
        /// Power operation failures are split over 1074 and 3018-3020. The two 403 codes separate
        /// an operation that is not allowed from a user who is forbidden.
        /// </summary>
        POWER_OP_NOT_SUPPORTED_400 = 1074,

        INVALID_AMT_CREDENTIAL_TYPE_400 = 1075, //AMT credentials type is invalid"

        INVALID_USERNAME_FORMAT_400 = 1076, //"Invalid username format for AD, UPN, or User Consent Code authentication",

        FILENAME_INVALID_CHARS_400 = 1077, // File Name contains invalid characters

        RESUMABLE_FILE_SIZE_REQUESTED_INVALID_400 = 1078, // Requested size for a resumable file is invalid, must be <= the image size.

        FILETYPE_NOT_SUPPORTED_400 = 1079, // USBR only supports iso and img file types.

        FILENAME_EXCEEDED_MAXLEN_400 = 1080, // File name exceed the max allowed length

        DESCRIPTION_EXCEEDED_MAXLEN_400 = 1081, // File description exceed the max allowed length

        CHUNK_UPLOAD_INVALID_400 = 1082, //Invalid chunk uploaded

        INVALID_CLIENT_CREDENTIALS_UPDATE_400 = 1083, //"Client ID or client Secret must be specified"

        _802_1X_INVALID_SECURITY_GROUP_LENGTH_400 = 1084, // Security group maximum length is 256

        _802_1X_MAX_SECURITY_GROUPS_NUMBER_EXCEEDED_400 = 1085, //only 10 security correspondents are accepted per DoT

        /// <summary>
        /// MAX_FILE_SIZE_EXCEEDED_400 (1062) is a limit on one file. This code depends on how much
        /// storage the tenant has left.
        /// </summary>
        FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400 = 1086, // This tenant cannot hold the remaining products
        INVALID_USBRIMAGEIDIMG_AND_USBRIMAGEIDISO_400 = 1087, // IMG and ISO image Id must both be null or both have values

        USBR_ISO_IMAGE_ID_DOESNT_EXIST_400 = 1088, // ISO image id on session start request doesn't exist"

        USBR_IMG_IMAGE_ID_DOESNT_EXIST_400 = 1089, // IMG image id on session start request doesn't exist"
        USBR_SESSION_PARAMETER_INVALID_400 = 1090, // USBR session parameter in search query is invalid

        START_OPERATION_FAILED_400 = 1091, // Unable to trigger operation for endpoint

        FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400 = 1092, // "Endpoint does not support 802.1X or Kerberos"

        _802_1X_DESIGNATED_SUBJECT_NOT_SUPPORTED_400 = 1093,

        EXPORTING_THIS_CERTIFICATE_NOT_SUPPORTED_400 = 1094, // Exporting a non-downloadable certificate.

        USER_CANNOT_BE_EDITED_400 = 1096, // "User cannot be edited,"


        /// <summary>
        /// The 2000 range opens with name-uniqueness conflicts (2001-2004), then conflicts with
        /// links and endpoint state.
        /// </summary>
        USER_GROUP_NAME_CONFLICT_409 = 2001, // userGroup name already used
        ENDPOINT_GROUP_NAME_CONFLICT_409 = 2002, // endpointGroup name already used
        USER_NAME_CONFLICT_409 = 2003, // user name already used

        TENANT_NAME_CONFLICT_409 = 2004, // Tenant name already used
        USER_GROUP_TO_ENDPOINT_GROUP_CONFLICT_409 = 2005, // Could not add usergroup to endpoint group
        AMT_NOT_PROVISIONED_UNPROVISIONING_NOT_POSSIBLE_409 = 2006, // Endpoint does not have AMT credentials so cannot be unprovisioned
        AMT_ALREADY_PROVISIONED_409 = 2007, // AMT is already provisioned
        WIFISETUP_NAME_CONFLICT_409 = 2008, //wifiSetup name conflict
        AMTPROFILE_NAME_CONFLICT_409 = 2009, //AMTProfile name conflict

        /// <summary>
        /// 2010, 2011 and 2019-2021 reject a delete while a link still exists. The dependent item
        /// must be unlinked first.
        /// </summary>
        AMTPROFILE_STILL_LINKED_TO_ENDPOINTGROUP_CONFLICT_409 = 2010, // The AMT profile is still linked to EndpointGroup;
        WIFISETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409 = 2011, // The WiFi setup is still linked to one or more AMT profile(s).

        REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409 = 2012, // Request not possible because TcpRelay Usage is disabled in RSP Tenant Policy
        AMTCERTIFICATE_PART_OF_ANOTHER_CHAIN_409 = 2013, // The certificate is part of another certificate certificate chain, so it can not be delete.

        AMTCERTIFICATE_IN_USE_BY_PROFILE_409 = 2014, // The certificate is in use by profile, so it can not be deleted.

        CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409 = 2015, //"The AMT certificate already exists, therefore it cannot be added.";

        CERTIFICATE_NAME_ALREADY_EXISTS_409 = 2016, //"This Certificate name already exists in the database. Please specify another name.";

        _802_1X_SETUP_NAME_CONFLICT_409 = 2017, //"802.1X Setup name conflict"

        _802_1X_SETUP_ID_CONFLICT_409 = 2018,

        _802_1X_SETUP_STILL_LINKED_TO_WIFISETUP_CONFLICT_409 = 2019, //802.1X setup tied to a WiFi setup

        _802_1X_SETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409 = 2020, //802.1X setup tie to an AMT profile"

        AMTPROFILE_STILL_LINKED_TO_INTELAMTSETUP_CONFLICT_409 = 2021, // The AMT profile is still linked to one or more endpoint branch setup;
        FW_NOT_READY_409 = 2022, // Endpoint firmware not ready, please retry few minutes later
        AMT_CONNECTION_CONFLICT_409 = 2023, // Impossible to load AMT credentials when an AMT connection already exists

        AMT_PROVISION_STATE_CONFLICT_409 = 2024, // The endpoint is provisioned either into safemode or with entp mode"

        ENDPOINT_NOT_ROUTABLE_CONFLICT_409 = 2025, // Invalid state to do this request either CIRA is not used or endpoint not connected through the RPS

        CIRA_CANT_USE_STATIC_IP_409 = 2026, // CIRA can't be used with static IP addresses

        REALM_CONFLICT_409 = 2027, // Endpoint is already associated to a realm

        CLIENT_CREDENTIALS_TENANT_CONFLICT_409 = 2028, // The requested name already has a user associated with another tenant nam

        FILENAME_NOT_UNIQUE_409 = 2029, // Not all file names are unique. 

        USER_CONSENT_CONFLICT_409 = 2030, //User Consent for this selected endpoint has been disabled

        /// <summary>
        /// 4030 and 4031 sit here by topic. By value they belong with the other alarm clock codes
        /// 4028, 4029 and 4032.
        /// </summary>
        NUMBER_OF_AMT_ALARM_CLOCK_LIMIT_REACHED_409 = 4030, //The number AMT alarm clock you wish to create exceeds the limit(5)

        AMT_ALARM_CLOCK_NAME_NOT_UNIQUE_409 = 4031, // The name of the AMT Alarm clock, which you wish to create, already exist on the endpoint

        USER_DELETING_CLIENT_CREDENTIALS_400 = 2031,

        /// <summary>
        /// 2029, 2032 and 2033 are file naming and usage conflicts. 2033 also covers a name
        /// reserved by an upload that has not completed.
        /// </summary>
        FILE_IN_USE_409 = 2032, // File in use 

        FILENAME_ALREADY_EXISTS_OR_RESERVED_409 = 2033, // A file with the same name already exists or it is reserved but not yet completed

        USBR_DISABLED_409 = 2034, //USB_Redirection is disabled on endpoint

        FW_VERSION_NOT_SUPPORTED_WITH_CIRA_AND_USBR_409 = 2035, // The AMT firmware version doesn't support USB_Redirection usage when CIRA is enabled 

        /// <summary>
        /// 2036 and 2037 both block starting a USBR session: one because the endpoint already has a
        /// session, the other because no slot is free.
        /// </summary>
        ENDPOINT_HAS_ACTIVE_USBR_SESSION_409 = 2036, // The requested endpoint already has an active USBR session
        USBR_SLOT_NOT_AVAILABLE_409 = 2037, // Unable to get an available LSR slot for the USBR session 


        // Problem related to Media type
        BAD_MEDIA_ONLY_TEXT_FILE_ACCEPTED_415 = 3000, // "bad media type, only text file accepted, please set Content-Type to text/*",
        /// <summary>
        /// The 3000 range mixes 400, 403 and 405 codes. Read the status class from the suffix, not
        /// from the range.
        /// </summary>
        RESOURCEID_ON_PATH_AND_MODEL_DO_NOT_MATCH_400 = 3002, // Resource ID parameter in path and model do not match
        ENDPOINTID_PARAMETER_INVALID_400 = 3003, // invalid endpoint id
        USERGROUPID_PARAMETER_INVALID_400 = 3004, // invalid user group Id
        TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400 = 3005, // invalid requested roleId
        USER_LOCKED_OR_DELETED_403 = 3006, // user is locked or deleted and is not permitted to attempt that request
        MAC_ADDRESS_INVALID_400 = 3008, // Mac address invalid
        IP_RANGE_INVALID_400 = 3009, // IP range invalid
        METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405 = 3010, // Creating users whose authorization type is other than EMA not supported
        // so rather than passing password in the creation, use the ResetPasswordController grant reset token then submit it with a new password)


        INVALID_PASSWORD_FORMAT_400 = 3011, // "Password does not meet minimum requirements"
        UPN_IS_NOT_IN_DOMAIN_400 = 3012, //User is not in the selected active directory domain

        /// <summary>
        /// 3013-3015 and 3025 all concern reading an endpoint's AMT provision record. 3025 sits
        /// here by topic though its value is higher.
        /// </summary>
        AMT_PROVISION_RECORD_NOT_FOUND = 3013, // No AMT provision record found for that endpoint Id"
        UNABLE_TO_RETRIEVE_AMT_PROVISION_RECORD = 3014, // The AMT provision record could not be retrieved"

        UNABLE_TO_RETRIEVE_MEBX_PASSWORD = 3025, // The AMT provision record's mebx password could not be retrieved"

        AMT_PROVISION_RECORD_RETRIEVE_FORBIDDEN = 3015, // The caller cannot access the AMT provision record for that endpoint Id"
        ENDPOINTID_RECORD_NOT_FOUND = 3016,

        MANUAL_USER_LOCKING_NOT_SUPPORTED_400 = 3017,

        POWER_OP_NOT_SUPPORTED_IN_FW_400 = 3018,

        POWER_OP_NOT_ALLOWED_403 = 3019,

        POWER_OP_USER_FORBIDDEN_403 = 3020,

        // unauthorized error (401)
        UNAUTHORIZED_USER_NOT_REGISTERED_401 = 4000, // "User is not registered in OneClick Cloud database"
        /// <summary>
        /// 4000 and 4001 are the two 401 codes: one for a user that is not registered, one for bad
        /// credentials.
        /// </summary>
        INVALID_USERNAME_OR_PASSWORD_401 = 4001, // "The username or password is invalid"
        // forbidden error (403)
        USBR_START_SESSION_NOT_ALLOWED_403 = 4002, //User does not have permission to start remote session on this endpoint."
        USBR_STOP_SESSION_NOT_ALLOWED_403 = 4003, //User does not have permission to stop remote session on this endpoint.

        // consent policy errors 4004-4006
        USER_CONSENT_NOT_REQUIRED_400 = 4004, // module not located on server or private cloud consent policy not activated"
        USER_CONSENT_INVALID_DISPLAY_400 = 4005, //Consent Module Text or VVPath is invalid

        USER_CONSENT_ALREADY_STARTED_409 = 4006, //Only one module is allowed per endpoint.

        USER_CONSENT_CODE_INVALID_400 = 4007, //Consent code provided is wrong

        // Resource query issues
        FILE_NOT_ON_DISK_404 = 4008,
        /// <summary>
        /// Invalid ids from here on are 400 codes. FILE_NOT_ON_DISK_404 above is the only 404 in
        /// the enum.
        /// </summary>
        RESUMABLE_ID_INVALID_400 = 4010, // invalid resumableId

        USBRIMAGE_ID_INVALID_400 = 4011, // invalid usbrimage id
        USER_ID_INVALID_400 = 4012, // invalid user id

        WIFISETUP_ID_INVALID = 4013,

        _802_1X_SETUP_ID_INVALID_400 = 4014, // Invalid 802.1X Setup ID

        CLIENT_CREDENTIALS_ID_INVALID_400 = 4015, // the client id isn't of an existing client credentials account

        _802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_STRING_INVALID_400 = 4016, // Server certificate name comparion type is selected to be string, but no list of valid names is provided.

        /// <summary>
        /// 4017 and 4018 reject a request model in which that field is empty.
        /// </summary>
        MODEL_PYRITEPSID_CANNOT_BE_EMPTY_400 = 4017,

        MODEL_SSDMASTERPASSWORD_CANNOT_BE_EMPTY_400 = 4018,

        RPE_FAILED_400 = 4019,

        ADMINPASSWORD_NOT_REQUIRED_400 = 4020,

        BOOTOPTION_NOT_FOUND_400 = 4021,

        ENDPOINTADOPTION_CALLER_INVALID_403 = 4022, // cross tenant endpoint adoption isn't allowed, endpoint adoption for a caller of one tenant must have his provisioning policy in the same tenant

        ENDPOINTADOPTION_ENDPOINTGROUP_AUTOSETUP_NOT_FOUND_400 = 4023, // impossible to auto adopt an endpoint whose endpoint groups don't have auto-setup configured, 
        //select instead the manual mode, auto adoption is when a rps is involved or corresponding endpoint is a share drive

        ENDPOINTADOPTION_AMTSETUP_ALREADY_EXISTS_400 = 4024, // Change the Amt setup mode from manual to autoprovisioning since an Amt setup exists

        _802_1X_SETUP_ID_DOESNT_EXIST_400 = 4025, //Is sent when the ID of a 802.1X setup indicated

        _802_1X_SETUP_ORGANIZATIONUNIT_CONFLICT_400 = 4026, //This error occurs when the OrganizationUnitname and OrganizationUnitValue do not match the FW corresponding subject

        DISALLOWED_PASSWORD_USED_400 = 4027, // You are trying to use a password that is not allowed in the settings.

        /// <summary>
        /// 4028, 4029 and 4032 are alarm clock input errors. 4030 and 4031 above cover count and
        /// name conflicts.
        /// </summary>
        ALARM_NOT_FOUND_400 = 4028,

        DATETIME_UTC_FORMAT_INVALID_400 = 4029, // This error occurs when we have a problem decoding the UTC time for the alarm clock

        AMT_ALARM_CLOCK_STARTTIME_INVALID_400 = 4032, // The alram clock start time is invalid

        SCOPE_PARAMETER_INVALID_400 = 4033, // The scope query paramter is invalid
        EMASECURECOOKIE_REQUIRED_400 = 4055,

    }
}
