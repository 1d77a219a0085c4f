/*
 * Lists the numeric error codes the API returns, with SUCCESS as 0 and the failures in blocks that
 * start near 1000, 2000, 3000 and 4000. Every member's number is written out, so the order of the
 * lines never changes a value. Most names end in an HTTP status number such as _400 or _409, but
 * the block a number sits in doesn't fix that status. The last four members reuse earlier numbers,
 * which C# allows for enums.
 */
namespace MeshWebCore.WebApi.V13
{

    /// <summary>
    /// The enum that holds all the error codes for the EMA returned via the API.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// The success
        /// </summary>
        SUCCESS                        = 0,
        /// <summary>
        /// The 1000 block runs from 1000 to 1096. Every name in it except one ends in _400. The
        /// numbers rise by one down the lines, and 1059 and 1060 are left unused.
        /// </summary>
        OFFSET_PARAMETER_INVALID_400                        = 1000,
        PAGESIZE_PARAMETER_INVALID_400                      = 1001,
        POWERSTATE_PARAMETER_INVALID_400                    = 1002,
        CONNECTIONSTATE_PARAMETER_INVALID_400               = 1003,
        STARTDATE_PARAMETER_INVALID_400                     = 1004,
        ENDDATE_PARAMETER_INVALID_400                       = 1005,
        ENABLED_PARAMETER_INVALID_400                       = 1006,
        TENANTID_PARAMETER_INVALID_400                      = 1007,
        ROLEID_PARAMETER_INVALID_400                        = 1008,
        SEARCHTYPE_PARAMETER_INVALID_400                    = 1009,
        SEARCHVALUE_PARAMETER_INVALID_400                   = 1010,
        SEARCH_PARAMETERS_INVALID_400                       = 1011,
        UPDATE_PARAMETERS_INVALID_400                       = 1012,
        ENDPOINTGROUPID_PARAMETER_INVALID_400               = 1013,
        USERGROUP_DISSOCIATION_INVALID_400                  = 1014,
        IP_ADDRESS_INVALID_400                       = 1015,
        START_IP_ADDRESS_INVALID_400                       = 1016,
        END_IP_ADDRESS_INVALID_400                       = 1017,
        SUBNETMASK_INVALID_400                          = 1018,
        AMT_NOT_SUPPORTED_400                           = 1019,
        AMT_FW_INVALID_400                              = 1020,
        AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400 = 1021,
        AMT_USB_PROVISIONING_NOT_SUPPORTED_400          = 1022,
        AMT_HBP_PROVISIONING_NOT_SUPPORTED_400          = 1023,
        AMT_PKI_PROVISIONING_NOT_SUPPORTED_400          = 1024,
        AMT_PROVISIONING_CERT_HASH_TYPE_UNKNOWN_400     = 1025,
        AMT_CIRA_NOT_SUPPORTED_400                      = 1026,
        CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400    = 1027,
        CALLERID_PARAMETER_INVALID_400                  = 1028,
        WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400    = 1029,
        WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400   = 1030,
        ENDPOINTGROUP_AMTPROFILEID_NOT_EXISTS_400            = 1031,
        PASSWORD_RESET_FAILED_DUE_TO_BAD_CREDENTIALS_400     = 1032,
        WIFISETUP_IDS_NOT_IN_DATABASE_400                    = 1033,
        MODEL_CANNOT_BE_NULL_400                             = 1034,
        CALLER_NOT_PERMITTED_TO_CREATE_USER_HAVING_SELECTED_ROLE_400 = 1035,
        CALLER_NOT_PERMITTED_TO_CREATE_USER_WITH_SELECTED_TENANTID_400 = 1036,
        CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400 = 1037,
        CALLER_NOT_PERMITTED_TO_UPDATE_USER_WITH_SELECTED_ROLE_ID_400 = 1038,
        NAME_ONLY_ONE_PER_REQUEST_400                        = 1039,
        PASSWORD_ONLY_ONE_PER_REQUEST_400                    = 1040,
        FILE_ONLY_ONE_PER_REQUEST_400                        = 1041,
        FILE_INVALID_400                                     = 1042,
        CERTIFICATE_NAME_INVALID_400                         = 1043,
        CERTIFICATE_PASSWORD_INVALID_400                     = 1044,
        CERTIFICATE_IMPORT_FAILED_400                        = 1045,
        UPLOADED_FILE_NOT_AMT_PROVISIONING_CERTIFICATE_400   = 1046,
        CERTIFICATE_ID_INVALID_400                           = 1047,
        CERTIFICATE_IS_NOT_FOR_AMT_PROVISIONING_400          = 1048,
        AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400       = 1049,
        AMTPROFILE_ID_INVALID_400                            = 1050,
        CERTIFICATE_HAS_EXPIRED_400                          = 1051,
        CIRA_INTRANET_SUFFIX_INVALID_400                     = 1052,
        /// <summary>
        /// This is the only member of the 1000 block without a status suffix, so its name gives no
        /// status to map it to.
        /// </summary>
        PROXY_LIMIT_EXCEEDED                                 = 1053,
        CREATE_DISABLED_USER_NOT_ALLOWED_400                 = 1054,
        /// <summary>
        /// A C# name can't start with a digit, so the 802.1X members begin with an underscore, and
        /// the digits that follow are only part of the name.
        /// </summary>
        _802_1X_SETUP_ROOT_CERTIFICATE_REQUIRED_400          = 1055,
        _802_1X_SETUP_CLIENT_CERTIFICATE_REQUIRED_400        = 1056,
        _802_1X_SETUP_INVALID_CONFIGURATION_SETTINGS_REQUIRED_400 = 1057,
        _802_1X_SETUP_INVALID_CONFIGURATION_SETTINGS_400     = 1058,
        /// <summary>
        /// The value sits on the next line because the name is long. The jump from 1058 to 1061
        /// leaves 1059 and 1060 free. A new member given a number already in use would silently
        /// become an alias rather than a new code.
        /// </summary>
        _802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_OPTION_INVALID_400
                                                             = 1061,
        MAX_FILE_SIZE_EXCEEDED_400                           = 1062,
        ENDPOINTS_LIST_CANNOT_BE_EMPTY_400                   = 1063,
        _802_1X_SETUP_PROTOCOL_INVALID_400                   = 1064,
        AMT_GLOBALLY_DISABLED_400                            = 1065,
        MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400               = 1066,
        _802_1X_SETUP_SERVER_CERTIFICATE_DESIGNATEDCN_COMMONNAME_MISMATCH_400
                                                             = 1067,
        _802_1X_SETUP_INVALID_ROOT_CERTIFICATE_400           = 1068,
        _802_1X_SETUP_INVALID_CLIENT_CERTIFICATE_400         = 1069,
        _802_1X_SETUP_INVALID_COMMON_NAMES_400               = 1070,
        HOSTNAME_PARAMETER_INVALID_400                       = 1071,
        ENDPOINT_NOT_ROUTABLE_400                            = 1072,
        BAD_PROVISIONING_STATE_400                           = 1073,
        POWER_OP_NOT_SUPPORTED_400                           = 1074,
        INVALID_AMT_CREDENTIAL_TYPE_400                      = 1075,
        INVALID_USERNAME_FORMAT_400                          = 1076,
        FILENAME_INVALID_CHARS_400                           = 1077,
        RESUMABLE_FILE_SIZE_REQUESTED_INVALID_400            = 1078,
        FILETYPE_NOT_SUPPORTED_400                           = 1079,
        FILENAME_EXCEEDED_MAXLEN_400                         = 1080,
        DESCRIPTION_EXCEEDED_MAXLEN_400                      = 1081,
        CHUNK_UPLOAD_INVALID_400                             = 1082,
        INVALID_CLIENT_CREDENTIALS_UPDATE_400                = 1083,
        _802_1X_INVALID_SECURITY_GROUP_LENGTH_400            = 1084,
        _802_1X_MAX_SECURITY_GROUPS_NUMBER_EXCEEDED_400      = 1085,
        FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400              = 1086,
        INVALID_USBRIMAGEIDIMG_AND_USBRIMAGEIDISO_400        = 1087,
        USBR_ISO_IMAGE_ID_DOESNT_EXIST_400                   = 1088,
        USBR_IMG_IMAGE_ID_DOESNT_EXIST_400                   = 1089,
        USBR_SESSION_PARAMETER_INVALID_400                   = 1090,
        START_OPERATION_FAILED_400                           = 1091,
        FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400                = 1092,
        _802_1X_DESIGNATED_SUBJECT_NOT_SUPPORTED_400         = 1093,
        EXPORTING_THIS_CERTIFICATE_NOT_SUPPORTED_400         = 1094,
        AD_USER_GROUP_CONFIGURATION_PARAMETER_INVALID_400    = 1095,
        USER_CANNOT_BE_EDITED_400                            = 1096,

        /// <summary>
        /// The 2000 block starts at 2001, not 2000. Most of its names end in _409, and it runs
        /// without gaps up to 2037, although two 4000-range members are declared inside it.
        /// </summary>
        USER_GROUP_NAME_CONFLICT_409                         = 2001,
        ENDPOINT_GROUP_NAME_CONFLICT_409                     = 2002,
        USER_NAME_CONFLICT_409                               = 2003,
        TENANT_NAME_CONFLICT_409                             = 2004,
        USER_GROUP_TO_ENDPOINT_GROUP_CONFLICT_409            = 2005,
        AMT_NOT_PROVISIONED_UNPROVISIONING_NOT_POSSIBLE_409  = 2006,
        AMT_ALREADY_PROVISIONED_409                          = 2007,
        WIFISETUP_NAME_CONFLICT_409                          = 2008,
        AMTPROFILE_NAME_CONFLICT_409                         = 2009,
        AMTPROFILE_STILL_LINKED_TO_ENDPOINTGROUP_CONFLICT_409 = 2010,
        WIFISETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409    = 2011,
        REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409 = 2012,
        AMTCERTIFICATE_PART_OF_ANOTHER_CHAIN_409             = 2013,
        AMTCERTIFICATE_IN_USE_BY_PROFILE_409                 = 2014,
        CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409            = 2015,
        CERTIFICATE_NAME_ALREADY_EXISTS_409                  = 2016,
        _802_1X_SETUP_NAME_CONFLICT_409                      = 2017,
        _802_1X_SETUP_ID_CONFLICT_409                        = 2018,
        _802_1X_SETUP_STILL_LINKED_TO_WIFISETUP_CONFLICT_409 = 2019,
        _802_1X_SETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409 = 2020,
        AMTPROFILE_STILL_LINKED_TO_INTELAMTSETUP_CONFLICT_409 = 2021,
        FW_NOT_READY_409                                     = 2022,
        AMT_CONNECTION_CONFLICT_409                          = 2023,
        AMT_PROVISION_STATE_CONFLICT_409                     = 2024,
        ENDPOINT_NOT_ROUTABLE_CONFLICT_409                   = 2025,
        CIRA_CANT_USE_STATIC_IP_409                          = 2026,
        REALM_CONFLICT_409                                   = 2027,
        CLIENT_CREDENTIALS_TENANT_CONFLICT_409               = 2028,
        FILENAME_NOT_UNIQUE_409                              = 2029,
        USER_CONSENT_CONFLICT_409                            = 2030,
        /// <summary>
        /// This member and the next are declared among the 2000s but are numbered 4030 and 4031.
        /// Because each value is explicit, their position changes nothing, and the 4000 block later
        /// jumps from 4029 to 4032 around them.
        /// </summary>
        NUMBER_OF_AMT_ALARM_CLOCK_LIMIT_REACHED_409          = 4030,
        AMT_ALARM_CLOCK_NAME_NOT_UNIQUE_409                  = 4031,
        /// <summary>
        /// It is numbered in the 2000 block yet named with _400, so the range alone can't tell a
        /// member's status.
        /// </summary>
        USER_DELETING_CLIENT_CREDENTIALS_400                 = 2031,
        FILE_IN_USE_409                                      = 2032,
        FILENAME_ALREADY_EXISTS_OR_RESERVED_409              = 2033,
        USBR_DISABLED_409                                    = 2034,
        FW_VERSION_NOT_SUPPORTED_WITH_CIRA_AND_USBR_409      = 2035,
        ENDPOINT_HAS_ACTIVE_USBR_SESSION_409                 = 2036,
        USBR_SLOT_NOT_AVAILABLE_409                          = 2037,

        /// <summary>
        /// The 3000 block opens with the only _415 name, and 3001 is never used.
        /// </summary>
        BAD_MEDIA_ONLY_TEXT_FILE_ACCEPTED_415                = 3000,
        
        /// <summary>
        /// The block goes back to _400 names here.
        /// </summary>
        RESOURCEID_ON_PATH_AND_MODEL_DO_NOT_MATCH_400        = 3002,

        ENDPOINTID_PARAMETER_INVALID_400                     = 3003,
        USERGROUPID_PARAMETER_INVALID_400                    = 3004,
        TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400
                                                             = 3005,
        /// <summary>
        /// This _403 member sits among _400 ones, so the status has to be read from the name and
        /// not from the number.
        /// </summary>
        USER_LOCKED_OR_DELETED_403                           = 3006,

        /// <summary>
        /// 3007 is unused, and the numbering resumes at 3008.
        /// </summary>
        MAC_ADDRESS_INVALID_400                              = 3008,
        IP_RANGE_INVALID_400                                 = 3009,
        /// <summary>
        /// This is the only _405 member.
        /// </summary>
        METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405               = 3010,
        INVALID_PASSWORD_FORMAT_400                         = 3011,
        UPN_IS_NOT_IN_DOMAIN_400                            = 3012,
        
        /// <summary>
        /// 3013 to 3016 and 3025 carry no status suffix. 3025 is declared between 3014 and 3015,
        /// and 3021 to 3024 are unused.
        /// </summary>
        AMT_PROVISION_RECORD_NOT_FOUND                      = 3013,
        UNABLE_TO_RETRIEVE_AMT_PROVISION_RECORD             = 3014,
        UNABLE_TO_RETRIEVE_MEBX_PASSWORD                    = 3025,
        AMT_PROVISION_RECORD_RETRIEVE_FORBIDDEN             = 3015,
        ENDPOINTID_RECORD_NOT_FOUND                         = 3016,
        MANUAL_USER_LOCKING_NOT_SUPPORTED_400               = 3017,
        POWER_OP_NOT_SUPPORTED_IN_FW_400                    = 3018,
        POWER_OP_NOT_ALLOWED_403                            = 3019,
        POWER_OP_USER_FORBIDDEN_403                         = 3020,

        /// <summary>
        /// The 4000 block mixes _400, _401, _403, _404, _409, _500 and _501 names. It leaves 4009,
        /// 4017, 4018, 4034 and 4039 unused.
        /// </summary>
        UNAUTHORIZED_USER_NOT_REGISTERED_401                 = 4000,
        INVALID_USERNAME_OR_PASSWORD_401                     = 4001,
        USBR_START_SESSION_NOT_ALLOWED_403                   = 4002,
        USBR_STOP_SESSION_NOT_ALLOWED_403                    = 4003,
        USER_CONSENT_NOT_REQUIRED_400                        = 4004,
        USER_CONSENT_INVALID_DISPLAY_400                     = 4005,
        USER_CONSENT_ALREADY_STARTED_409                     = 4006,
        USER_CONSENT_CODE_INVALID_400                        = 4007,
        FILE_NOT_ON_DISK_404                                 = 4008,
        
        RESUMABLE_ID_INVALID_400                             = 4010,
        USBRIMAGE_ID_INVALID_400                             = 4011,

        USER_ID_INVALID_400                                  = 4012,
        /// <summary>
        /// Unlike its neighbours, this name has no status suffix.
        /// </summary>
        WIFISETUP_ID_INVALID                                 = 4013,
        _802_1X_SETUP_ID_INVALID_400                         = 4014,
        CLIENT_CREDENTIALS_ID_INVALID_400                    = 4015,
        _802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_STRING_INVALID_400   
                                                             = 4016,
        RPE_FAILED_400                                       = 4019,
        ADMINPASSWORD_NOT_REQUIRED_400                       = 4020,
        BOOTOPTION_NOT_FOUND_400                             = 4021,
        ENDPOINTADOPTION_CALLER_INVALID_403                  = 4022,
        ENDPOINTADOPTION_ENDPOINTGROUP_AUTOSETUP_NOT_FOUND_400 = 4023,
        ENDPOINTADOPTION_AMTSETUP_ALREADY_EXISTS_400         = 4024,
        _802_1X_SETUP_ID_DOESNT_EXIST_400                    = 4025,
        _802_1X_SETUP_ORGANIZATIONUNIT_CONFLICT_400          = 4026,
        DISALLOWED_PASSWORD_USED_400                         = 4027,
        ALARM_NOT_FOUND_400                                  = 4028,

        DATETIME_UTC_FORMAT_INVALID_400                      = 4029,
        AMT_ALARM_CLOCK_STARTTIME_INVALID_400                = 4032,

        SCOPE_PARAMETER_INVALID_400                          = 4033,

        TOTP_ENROLLMENT_ALREADY_EXISTS_409                   = 4035,

        /// <summary>
        /// This is the only _501 member.
        /// </summary>
        TOTP_ENROLLMENT_ONLY_SUPPORTS_NORMAL_AUTH_501 = 4036,

        AD_USER_GROUP_NOT_FOUND_404 = 4037,


        /// <summary>
        /// The alias GROUP_ROLE_ASSIGNMENT_NOT_PERMITTED_FOR_CALLING_SYSTEM_ROLE_400 below is
        /// defined by referring to this member, so renumbering this one also renumbers the alias.
        /// </summary>
        CALLER_NOT_PERMITTED_TO_CREATE_ADGROUP_HAVING_SELECTED_ROLE_400 = 4038,
        TOTP_ENROLLMENT_HAS_EXPIRED_400 = 4040,
        TOTP_ENROLLMENT_HAS_NOT_STARTED_400 = 4041,
        /// <summary>
        /// INCORRECT_MFA_TOTP_INVALID_LOGIN_4042 below refers to this member. If this member were
        /// renumbered, the alias would move with it, and the 4042 in the alias's name would no
        /// longer match its number.
        /// </summary>
        TOTP_INVALID_OTP_400 = 4042,
        CALLER_NOT_PERMITTED_TO_DELETE_ADGROUP_HAVING_SELECTED_ROLE_400 = 4043,
        AD_USER_GROUP_NAME_CONFLICT_409 = 4044,
        MFA_TOKEN_VERIFICATION_NOT_NEEDED_409 = 4045,
        /// <summary>
        /// USER_LOCKED_FOR_24HOURS_INVALID_OTP_4046 below takes its value from this member, 4046.
        /// </summary>
        MFA_TOKEN_MAX_ATTEMPTS_REACHED_400 = 4046,
        /// <summary>
        /// This name ends in _500, even though it sits among mostly client-error codes in the 4000
        /// block.
        /// </summary>
        GENERAL_SERVER_ERROR_500 = 4047,
        CALLER_NOT_FOUND_404 = 4048,

        MFA_OTP_REQUIRED_TO_DELETE_400 = 4049,

        USER_NOT_FOUND_404 = 4050,

        CALLER_NOT_PERMITTED_TO_PERFORM_ACTION_FOR_OTHERUSER_403 = 4051,

        TOTP_ENROLLMENT_NOT_EXISTS_400 = 4052,
        /// <summary>
        /// GROUP_NOT_PERMITTED_TO_CHANGE_THE_ROLE_TO_THE_REQUESTED_ROLE below shares this number,
        /// 4053.
        /// </summary>
        CALLER_NOT_PERMITTED_TO_UPDATE_ADGROUP_HAVING_SELECTED_ROLE_400 = 4053,
        USER_NOT_HANDLED_BY_ADGROUP_SUCCESSFULLY_401 = 4054,
        EMASECURECOOKIE_REQUIRED_400 = 4055,

        // Other names of the codes above, as some callers name them; each shares its code and
        // message.
        GROUP_ROLE_ASSIGNMENT_NOT_PERMITTED_FOR_CALLING_SYSTEM_ROLE_400 = CALLER_NOT_PERMITTED_TO_CREATE_ADGROUP_HAVING_SELECTED_ROLE_400,
        /// <summary>
        /// Like the alias above it, which shares 4038, this one shares 4053 with
        /// CALLER_NOT_PERMITTED_TO_UPDATE_ADGROUP_HAVING_SELECTED_ROLE_400, and its name carries no
        /// status suffix. A switch can't list both names as separate cases, because C# rejects
        /// duplicate case values.
        /// </summary>
        GROUP_NOT_PERMITTED_TO_CHANGE_THE_ROLE_TO_THE_REQUESTED_ROLE = CALLER_NOT_PERMITTED_TO_UPDATE_ADGROUP_HAVING_SELECTED_ROLE_400,
        /// <summary>
        /// The trailing 4042 is the shared number itself, not a status. Since it equals
        /// TOTP_INVALID_OTP_400, comparing INCORRECT_MFA_TOTP_INVALID_LOGIN_4042 ==
        /// TOTP_INVALID_OTP_400 gives true.
        /// </summary>
        INCORRECT_MFA_TOTP_INVALID_LOGIN_4042 = TOTP_INVALID_OTP_400,
        /// <summary>
        /// This equals MFA_TOKEN_MAX_ATTEMPTS_REACHED_400, 4046. As with every alias, ToString or
        /// Enum.GetName on 4046 may return either name, so matching on names instead of values can
        /// miss one of them.
        /// </summary>
        USER_LOCKED_FOR_24HOURS_INVALID_OTP_4046 = MFA_TOKEN_MAX_ATTEMPTS_REACHED_400
}

}
