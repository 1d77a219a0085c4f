/*
 * Turns an error code into a fixed text message and writes the pair as compact JSON. Callers get
 * an instance only through Create. Its private constructor looks the code up in a static table
 * that maps codes to messages, and ToString then writes the numeric code and that message as two
 * named JSON properties. The table is filled before it is first read, and afterwards this code
 * only reads it. An instance therefore holds nothing beyond the code and the message fixed when it
 * was created.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace MeshWebCore.WebApi
{
    /// <summary>
    /// No member changes errorCode or errorMessage after the constructor, and the only public
    /// members are Create and ToString. Two instances built from the same code give identical
    /// ToString output. Equals is not overridden, though, so comparing two instances compares
    /// references, not codes. The numeric suffix in many code names is not read anywhere in this
    /// class and sets no status; the output carries only the integer value of the code and its
    /// text.
    /// </summary>
    public class ExtendedError
    {
        /// <summary>
        /// Holds the code passed to Create. Only ToString reads it, casting it to int, so the JSON
        /// carries the integer from that cast rather than the code's name.
        /// </summary>
        private ErrorCode errorCode;
        /// <summary>
        /// Message text taken from the table at construction, so ToString never repeats the lookup.
        /// Some codes share the same text, for example AMT_PROVISION_RECORD_NOT_FOUND and
        /// UNABLE_TO_RETRIEVE_AMT_PROVISION_RECORD. The message alone therefore does not identify
        /// the code; ExtendedCode does.
        /// </summary>
        private readonly string errorMessage;

        /// <summary>
        /// Static factory and the only way to build an instance, since the constructor is private.
        /// It never returns null. It either returns a new object holding the code and its message,
        /// or lets the constructor's exception escape when the code has no entry in the table. Each
        /// call allocates a fresh instance, so calls share no instance state; the only shared state
        /// is the static table, which they only read.
        /// </summary>
        public static ExtendedError Create(ErrorCode targetErrorCode)
        {
            // A code that is absent from the table still compiles here. The failure shows up only
            // at run time, as a KeyNotFoundException from the constructor's lookup. Every code
            // that a caller may pass to Create therefore needs a matching entry in
            // errorMessageDictionary.
            return new ExtendedError(targetErrorCode);
        }

        /// <summary>
        /// Resolves the message at once, so an unknown code fails when the error is created rather
        /// than later when ToString runs. The static table is already filled by the time this runs,
        /// because static field initializers finish before a static field of the type is first
        /// read. If that initialization itself failed, for instance on a duplicate key, every call
        /// here fails with TypeInitializationException instead.
        /// </summary>
        private ExtendedError(ErrorCode errorCode)
        {
            // Stored as given, with no range check of its own. Whether the code is valid is
            // decided only by whether the lookup on the next line finds a matching key.
            this.errorCode = errorCode;
            // Dictionary indexer lookup using the key type's default equality, so the match is on
            // the exact code value. A present key returns its text; for example, ErrorCode.SUCCESS
            // yields "No Error". A missing key throws KeyNotFoundException rather than giving null
            // or empty text. Every entry in the table is a non-null literal, so a constructed
            // instance always has a message. There is one English text per code, with no choice by
            // culture.
            this.errorMessage = errorMessageDictionary[errorCode];
        }

        /// <summary>
        /// Builds a new JObject on every call instead of caching a string. Both fields are fixed
        /// after construction, so repeated calls return equal strings. Because ToString is
        /// overridden, string concatenation, interpolation and String.Format on an ExtendedError
        /// all produce this JSON rather than the type name.
        /// </summary>
        public override String ToString()
        {
            // The property names ExtendedCode and ExtendedMessage are fixed literals, so anything
            // parsing this JSON must use exactly these names, and renaming them changes the output
            // format. The JObject indexer wraps the int and the string as JValue, which become a
            // JSON number and a JSON string. Worked example: if the cast gave 0 for SUCCESS, the
            // object would be {"ExtendedCode":0,"ExtendedMessage":"No Error"}.
            JObject myObject = new JObject
            {
                ["ExtendedCode"] =  (int)errorCode,
                ["ExtendedMessage"] = errorMessage
            };
            // Formatting.None writes the object on one line, with no indentation or spaces between
            // tokens; Formatting.Indented would add line breaks. Newtonsoft escapes double quotes,
            // backslashes and control characters inside the message. Apostrophes, as in "doesn't",
            // are written unchanged inside the double-quoted value, so each message in the table
            // serializes as a valid JSON string.
            return myObject.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Maps each error code, including SUCCESS, to the text returned in ExtendedMessage. The
        /// collection initializer calls Add for each pair, so a duplicate key throws
        /// ArgumentException while the type initializes, and ExtendedError then stays unusable for
        /// the rest of the application domain. Lookup is by key, so neither the order of entries
        /// nor the grouping comments inside have any effect. Numbers inside messages, such as five
        /// alarm clocks per endpoint or five minutes for TOTP enrollment, are plain text that this
        /// class neither checks nor derives, so a changed limit must be edited here by hand.
        /// </summary>
        private static Dictionary<ErrorCode, string> errorMessageDictionary = new Dictionary<ErrorCode, string>
        {
            {ErrorCode.SUCCESS, "No Error" },
            {ErrorCode.ENDPOINT_NOT_ROUTABLE_CONFLICT_409, "Endpoint must be CIRA connected or have neighbors" },
            {ErrorCode.AMT_PROVISION_STATE_CONFLICT_409, "AMT must be in post-provisioning state"},
            {ErrorCode.AMT_CONNECTION_CONFLICT_409, "AMT connection problem"},

            // 400
            {ErrorCode.USERGROUPID_PARAMETER_INVALID_400, "Input UserGroup Id parameter is invalid" },
            {ErrorCode.INVALID_AMT_CREDENTIAL_TYPE_400, "Input AMT credential type is invalid" },
            {ErrorCode.CREATE_DISABLED_USER_NOT_ALLOWED_400, "Creating new user with enabled set to false is not permitted" },
            {ErrorCode.ENDPOINTID_PARAMETER_INVALID_400, "Input Endpoint Id parameter is invalid" },
            {ErrorCode.RESOURCEID_ON_PATH_AND_MODEL_DO_NOT_MATCH_400, "Resource Id value on the path to the controller and Resource Id in the input model do not match" },
            {ErrorCode.OFFSET_PARAMETER_INVALID_400, "offset parameter is invalid" },
            {ErrorCode.PAGESIZE_PARAMETER_INVALID_400, "pageSize parameter is invalid" },
            {ErrorCode.POWERSTATE_PARAMETER_INVALID_400, "powerState parameter is invalid" },
            {ErrorCode.CONNECTIONSTATE_PARAMETER_INVALID_400, "connectionState parameter is invalid" },
            {ErrorCode.STARTDATE_PARAMETER_INVALID_400, "startDate parameter is invalid" },
            {ErrorCode.ENDDATE_PARAMETER_INVALID_400, "endDate parameter is invalid" },
            {ErrorCode.DATETIME_UTC_FORMAT_INVALID_400, "DateTime format is not a valid UTC format" },
            {ErrorCode.AMT_ALARM_CLOCK_STARTTIME_INVALID_400, "StartTime should have a future DateTime value" },
            {ErrorCode.ENABLED_PARAMETER_INVALID_400, "enabled parameter is invalid" },
            {ErrorCode.TENANTID_PARAMETER_INVALID_400, "tenantId parameter is invalid" },
            {ErrorCode.ROLEID_PARAMETER_INVALID_400, "roleId parameter is invalid" },
            {ErrorCode.SEARCHTYPE_PARAMETER_INVALID_400, "searchType parameter is invalid" },
            {ErrorCode.SEARCHVALUE_PARAMETER_INVALID_400, "searchValue parameter is invalid" },
            {ErrorCode.SEARCH_PARAMETERS_INVALID_400, "both search parameters are required" },
            {ErrorCode.UPDATE_PARAMETERS_INVALID_400, "update parameters are required" },
            {ErrorCode.ENDPOINTGROUPID_PARAMETER_INVALID_400, "EndpointGroupId parameter is invalid" },
            {ErrorCode.USERGROUP_DISSOCIATION_INVALID_400, "UserGroup and EndpointGroup are not associated" },
            {ErrorCode.ENDPOINTGROUP_AMTPROFILEID_NOT_EXISTS_400, "Cannot update Endpoint Group since AmtProfile ID not exists" },
            {ErrorCode.NUMBER_OF_AMT_ALARM_CLOCK_LIMIT_REACHED_409, "Number of Alarm clocks set per endpoint cannot be more than 5" },
            {ErrorCode.AMT_ALARM_CLOCK_NAME_NOT_UNIQUE_409, "Name of Alarm clocks per endpoint should be unique" },
            // 409
            {ErrorCode.USER_GROUP_NAME_CONFLICT_409, "UserGroup.Name already exists" },
            {ErrorCode.ENDPOINT_GROUP_NAME_CONFLICT_409, "EndpointGroup.Name already exists" },
            {ErrorCode.USER_NAME_CONFLICT_409, "User.Name already exists" },
            {ErrorCode.TENANT_NAME_CONFLICT_409, "Tenant.Name already exists" },
            {ErrorCode.USER_GROUP_TO_ENDPOINT_GROUP_CONFLICT_409, "UserGroup and EndpointGroup are already associated" },
            {ErrorCode.AMT_NOT_PROVISIONED_UNPROVISIONING_NOT_POSSIBLE_409, "Unprovision is not possible since endpoint is not provisioned" },
            {ErrorCode.AMT_ALREADY_PROVISIONED_409, "AMT is already provisioned" },
            {ErrorCode.WIFISETUP_NAME_CONFLICT_409, "WiFiSetup.SetupName already exists" },
            {ErrorCode.AMTPROFILE_NAME_CONFLICT_409, "AMTProfile.Name already exists" },
            {ErrorCode.AMTPROFILE_STILL_LINKED_TO_ENDPOINTGROUP_CONFLICT_409, "Cannot delete AMT Profile since it is still linked to at least one Endpoint Group" },
            {ErrorCode.AMTPROFILE_STILL_LINKED_TO_INTELAMTSETUP_CONFLICT_409, "Cannot delete AMT Profile since it is still linked to at least one Intel Amt Setup record" },
            {ErrorCode.AMT_NOT_SUPPORTED_400, "Endpoint does not have AMT" },
            {ErrorCode.AMT_FW_INVALID_400, "Endpoint ME version is invalid for AMT provisioning" },
            {ErrorCode.AMT_ONLY_EITHER_TLS_OR_CIRA_CAN_BE_SELECTED_400, "Only either TLS or CIRA can be selected for AMT provisioning" },
            {ErrorCode.AMT_USB_PROVISIONING_NOT_SUPPORTED_400, "Endpoint does not support AMT provisioning using USB" },
            {ErrorCode.AMT_HBP_PROVISIONING_NOT_SUPPORTED_400, "Endpoint does not support AMT host based provisioning" },
            {ErrorCode.AMT_PKI_PROVISIONING_NOT_SUPPORTED_400, "Endpoint does not support AMT PKI certificate based provisioning" },
            {ErrorCode.AMT_PROVISIONING_CERT_HASH_TYPE_UNKNOWN_400, "AMT provisioning certificate hash type is unknown" },
            {ErrorCode.AMT_CIRA_NOT_SUPPORTED_400, "Endpoint does not support CIRA" },
            {ErrorCode.IP_ADDRESS_INVALID_400, "IP address is invalid" },
            {ErrorCode.START_IP_ADDRESS_INVALID_400, "Start IP address is invalid" },
            {ErrorCode.END_IP_ADDRESS_INVALID_400, "End IP address is invalid" },
            {ErrorCode.SUBNETMASK_INVALID_400, "Subnetmask is invalid" },
            {ErrorCode.CURRENT_PASSWORD_CANNOT_BE_NULL_OR_EMPTY_400, "Current password cannot be null or empty" },
            {ErrorCode.CALLERID_PARAMETER_INVALID_400, "callerId parameter is invalid" },
            {ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_HAVING_SELECTED_ROLE_400, "Caller not permitted to create a new user with selected role" },
            {ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITH_SELECTED_TENANTID_400, "Caller not permitted to create a new user with a different tenant" },
            {ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_USER_WITHOUT_TENANTID_400, "Caller not permitted to create a new user without a tenant" },
            {ErrorCode.CALLER_NOT_PERMITTED_TO_UPDATE_USER_WITH_SELECTED_ROLE_ID_400, "Caller not permitted to update user with selected role" },

            {ErrorCode.BAD_MEDIA_ONLY_TEXT_FILE_ACCEPTED_415, "Only text file is accepted" },

            {ErrorCode.WIFISETUP_NOT_ENABLED_BUT_WIFISETUPID_SELECTED_400, "Wifi Connection Setup not enabled, but WifiSetupId(s) selected" },
            {ErrorCode.WIFISETUP_ENABLED_BUT_NO_WIFISETUPID_SELECTED_400, "Wifi Connection Setup enabled, but no WifiSetupId selected" },
            {ErrorCode.WIFISETUP_IDS_NOT_IN_DATABASE_400, "WiFiSetupIds(s) associated with AMT Profile were not found in the Database" },
            {ErrorCode.MODEL_CANNOT_BE_NULL_400, "Model cannot be null" },

            {ErrorCode.WIFISETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409, "Cannot delete Wifi Setup since it is still linked to AMT Profile" },

            {ErrorCode.REQUEST_NOT_POSSIBLE_TCPRELAY_DISABLED_IN_POLICY_409, "Request is not possible because TCP traffic relay is disabled by Endpoint Group Policy" },

            {ErrorCode.TENANTID_OF_REQUESTED_ROLE_AND_TARGET_USER_DO_NOT_MATCH_400, "TenantId of requested role and target user do not match" },

            {ErrorCode.PASSWORD_RESET_FAILED_DUE_TO_BAD_CREDENTIALS_400, "Password reset failed due to bad credentials" },
            {ErrorCode.USER_LOCKED_OR_DELETED_403, "The user is locked or doesn't exist" },
            {ErrorCode.UNAUTHORIZED_USER_NOT_REGISTERED_401, "User is not registered in Intel EMA system" },

            {ErrorCode.MAC_ADDRESS_INVALID_400, "MAC address is invalid or does not exist" },
            {ErrorCode.IP_RANGE_INVALID_400, "End IP Address cannot be lower than Start IP Address" },

            {ErrorCode.METHOD_NOT_ALLOWED_WRONG_AUTH_MODE_405, "Method not allowed due to current authentication mode" },

            {ErrorCode.INVALID_PASSWORD_FORMAT_400, "Invalid password format" },

            {ErrorCode.AMTCERTIFICATE_PART_OF_ANOTHER_CHAIN_409, "AMT certificate could not be deleted, since it is part of another AMT Certificate Chain" },
            {ErrorCode.AMTCERTIFICATE_IN_USE_BY_PROFILE_409, "AMT certificate could not be deleted, since it is use in an AMT Profile for provisioning" },

            {ErrorCode.CLIENT_CREDENTIALS_TENANT_CONFLICT_409, "A Client Credentials account already exists for this tenant" },

            {ErrorCode.USER_CONSENT_CONFLICT_409, "User consent is required to perform this AMT operation" },

            {ErrorCode.NAME_ONLY_ONE_PER_REQUEST_400, "Only one name per request allowed" },
            {ErrorCode.PASSWORD_ONLY_ONE_PER_REQUEST_400, "Only one password per request allowed" },
            {ErrorCode.FILE_ONLY_ONE_PER_REQUEST_400, "Only one file per request allowed" },
            {ErrorCode.FILE_INVALID_400, "Uploaded file is invalid" },
            {ErrorCode.CERTIFICATE_NAME_INVALID_400, "Certificate name is invalid" },
            {ErrorCode.CERTIFICATE_PASSWORD_INVALID_400, "Certificate password is invalid" },
            {ErrorCode.CERTIFICATE_THUMBPRINT_ALREADY_EXISTS_409, "Certificate could not be imported, since its thumbprint already exists in the database" },
            {ErrorCode.CERTIFICATE_NAME_ALREADY_EXISTS_409, "Certificate not imported, since its name is already in use" },
            {ErrorCode.CERTIFICATE_IMPORT_FAILED_400, "Certificate import failed. Please check that the .PFX file and password are valid" },

            {ErrorCode.UPLOADED_FILE_NOT_AMT_PROVISIONING_CERTIFICATE_400, "Uploaded file is not an AMT provisioning certificate" },

            {ErrorCode.UPN_IS_NOT_IN_DOMAIN_400, "UPN used is not registered in this domain" },

            {ErrorCode.AMT_PROVISION_RECORD_NOT_FOUND, "Amt Provisioning Record does not exist in database" },

            {ErrorCode.UNABLE_TO_RETRIEVE_AMT_PROVISION_RECORD, "Amt Provisioning Record does not exist in database" },
            {ErrorCode.UNABLE_TO_RETRIEVE_MEBX_PASSWORD, "MEBx password doesn't exist in the database" },
            {ErrorCode.AMT_PROVISION_RECORD_RETRIEVE_FORBIDDEN, "User has insufficient rights to retrieve AMT credentials" },

            {ErrorCode.ENDPOINTID_RECORD_NOT_FOUND, "Endpoint record does not exist in database" },

            {ErrorCode.CERTIFICATE_ID_INVALID_400, "Certificate ID is invalid" },

            {ErrorCode.CERTIFICATE_IS_NOT_FOR_AMT_PROVISIONING_400, "Certificate is not for AMT provisioning" },

            {ErrorCode.AMTSETUPID_SPECIFIED_IN_REQUEST_IS_INVALID_400, "The AmtSetupId specified in the request is invalid" },

            {ErrorCode.AMTPROFILE_ID_INVALID_400, "AMT Profile ID is invalid" },

            {ErrorCode.CERTIFICATE_HAS_EXPIRED_400, "Certificate has expired" },

            {ErrorCode.CIRA_INTRANET_SUFFIX_INVALID_400, "CIRA Intranet Suffix is invalid" },

            {ErrorCode.PROXY_LIMIT_EXCEEDED, "Proxies limit exceeded" },

            {ErrorCode._802_1X_SETUP_NAME_CONFLICT_409, "802_1XSetup.SetupName already exists" },
            {ErrorCode._802_1X_SETUP_ID_CONFLICT_409, "SetupId in model and from request don't match" },
            {ErrorCode._802_1X_SETUP_ROOT_CERTIFICATE_REQUIRED_400, "Root certificate is required for the specified authentication protocol" },
            {ErrorCode._802_1X_SETUP_CLIENT_CERTIFICATE_REQUIRED_400, "Client certificate is required for the specified authentication protocol" },
            {ErrorCode._802_1X_SETUP_INVALID_ROOT_CERTIFICATE_400, "Root certificate is not valid or does not exist" },
            {ErrorCode._802_1X_SETUP_INVALID_CLIENT_CERTIFICATE_400, "Client certificate is not valid or does not exist" },

            {ErrorCode._802_1X_SETUP_INVALID_CONFIGURATION_SETTINGS_REQUIRED_400, "Invalid configuration settings for certificate (Required)" },
            {ErrorCode._802_1X_SETUP_INVALID_CONFIGURATION_SETTINGS_400, "Invalid configuration settings for certificate" },
            {ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_OPTION_INVALID_400, "The field ServerCertificateNameComparisonOption is not a valid number" },
            {ErrorCode._802_1X_SETUP_PROTOCOL_INVALID_400, "The authentication protocol is not supported." },
            {ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_DESIGNATEDCN_COMMONNAME_MISMATCH_400, "Invalid DesignatedCN, it is not part of the CommonNames." },
            {ErrorCode._802_1X_SETUP_SERVER_CERTIFICATE_NAME_COMPARISON_STRING_INVALID_400, "The field ServerCertificateName has an invalid format. It must be a valid hostname or FQDN." },
            {ErrorCode._802_1X_SETUP_INVALID_COMMON_NAMES_400, "Invalid or empty CommonNames" },

            {ErrorCode.MAX_FILE_SIZE_EXCEEDED_400, "The file size exceeds the maximum allowed" },

            {ErrorCode._802_1X_SETUP_STILL_LINKED_TO_WIFISETUP_CONFLICT_409, "Cannot delete 802.1x Setup since it is still linked to WiFi Seup" },
            {ErrorCode._802_1X_SETUP_STILL_LINKED_TO_AMTPROFILE_CONFLICT_409, "Cannot delete 802.1x Setup since it is still linked to AMT Profile" },
            {ErrorCode.MANUAL_USER_LOCKING_NOT_SUPPORTED_400, "Manually locking user is not currently supported" },
            {ErrorCode.ENDPOINTS_LIST_CANNOT_BE_EMPTY_400, "Endpoints list cannot be empty" },

            {ErrorCode.POWER_OP_NOT_SUPPORTED_IN_FW_400, "Endpoint does not support the power operation sent" },
            {ErrorCode.POWER_OP_NOT_ALLOWED_403, "Endpoint is not allowed to execute this power operation" },
            {ErrorCode.ENDPOINT_NOT_ROUTABLE_400, "Endpoint is not routable" },
            {ErrorCode.BAD_PROVISIONING_STATE_400, "Endpoint provisioning state is not correct" },
            {ErrorCode.POWER_OP_NOT_SUPPORTED_400, "Power operation sent is not supported" },
            {ErrorCode.POWER_OP_USER_FORBIDDEN_403, "User not allowed to execute power operations" },
            {ErrorCode.FW_NOT_READY_409, "Endpoint is not ready to execute this operation yet, please wait and retry" },
            {ErrorCode.REALM_CONFLICT_409, "Different realm reported by Endpoint, operation cancelled" },
            {ErrorCode.AMT_GLOBALLY_DISABLED_400, "AMT in Endpoint is globally disabled and cannot be provisioned." },
            
            {ErrorCode.MEBX_PASS_CHANGE_HBP_NOT_SUPPORTED_400, "MEBx password change is not supported during Host Based Provisioning" },

            {ErrorCode.INVALID_USERNAME_FORMAT_400, "Invalid email address for user name" },
            {ErrorCode.INVALID_USERNAME_OR_PASSWORD_401, "The user name or password may be incorrect, or the account may be locked." },
            {ErrorCode.CIRA_CANT_USE_STATIC_IP_409, "CIRA Setup doesn't allow profiles with Static IP" },

            {ErrorCode.HOSTNAME_PARAMETER_INVALID_400, "Input HostName parameter is invalid" },

            {ErrorCode.FILENAME_NOT_UNIQUE_409, "File name has already been taken." },
            {ErrorCode.FILENAME_INVALID_CHARS_400, "File name contains invalid character(s)" },
            {ErrorCode.RESUMABLE_FILE_SIZE_REQUESTED_INVALID_400, "FileSize requested for resumable upload is invalid." },
            { ErrorCode.FILETYPE_NOT_SUPPORTED_400, "File type is not supported." },
            { ErrorCode.FILENAME_EXCEEDED_MAXLEN_400, "File name exceeded max length" },
            { ErrorCode.DESCRIPTION_EXCEEDED_MAXLEN_400, "Description exceeded max length" },
            { ErrorCode.CHUNK_UPLOAD_INVALID_400, "Chunk has invalid size and cannot be appended to resumable upload" },

            {ErrorCode.USER_DELETING_CLIENT_CREDENTIALS_400, "A client credentials account cannot be deleted using this method. Please delete the account using the Client Credentials API." },
            {ErrorCode.INVALID_CLIENT_CREDENTIALS_UPDATE_400, "A client credentials account cannot be updated using this method. Please update the account using the Client Credentials API." },

            {ErrorCode._802_1X_INVALID_SECURITY_GROUP_LENGTH_400, "Invalid length for security group" },
            {ErrorCode._802_1X_MAX_SECURITY_GROUPS_NUMBER_EXCEEDED_400, "Max number of security groups exceeded" },
            {ErrorCode._802_1X_DESIGNATED_SUBJECT_NOT_SUPPORTED_400, "Selected designated subject common name is not supported" },

            {ErrorCode.EXPORTING_THIS_CERTIFICATE_NOT_SUPPORTED_400, "Exporting this certificate is not supported" },

            {ErrorCode.AD_USER_GROUP_CONFIGURATION_PARAMETER_INVALID_400, "groupConfiguration is invalid" },
            {ErrorCode.FILE_SIZE_EXCEEDS_REMAINING_STORAGE_400, "File size exceeds remaining storage capacity" },

            {ErrorCode.BOOTOPTION_NOT_FOUND_400, "OCR Boot option cannot be found in AMT" }, 

            {ErrorCode.FILENAME_ALREADY_EXISTS_OR_RESERVED_409, "File name already exists or is reserved." },
            {ErrorCode.FILE_IN_USE_409, "File is in use." },
            {ErrorCode.INVALID_USBRIMAGEIDIMG_AND_USBRIMAGEIDISO_400, "Both UsbrImageImgId and UsbrImageIsoId cannot be 0." },
            {ErrorCode.USBR_START_SESSION_NOT_ALLOWED_403, "User is not allowed to start the USB-R session on the Endpoint." },
            {ErrorCode.USBR_IMG_IMAGE_ID_DOESNT_EXIST_400, "UsbrImageImgId doesn't exist." },
            {ErrorCode.USBR_ISO_IMAGE_ID_DOESNT_EXIST_400,"UsbrImageIsoId doesn't exist." },
            {ErrorCode.USBR_DISABLED_409, "USB-R is disabled." },
            {ErrorCode.FW_VERSION_NOT_SUPPORTED_WITH_CIRA_AND_USBR_409, "Firmware version not supported to start USB-R session with CIRA." },
            {ErrorCode.ENDPOINT_HAS_ACTIVE_USBR_SESSION_409, "Endpoint already in an active USB-R session" },
            {ErrorCode.USBR_SLOT_NOT_AVAILABLE_409, "Tenant does not have any available USB-R slots" },
            {ErrorCode.USBR_SESSION_PARAMETER_INVALID_400, "USB-R session id is invalid" },
            {ErrorCode.USBR_STOP_SESSION_NOT_ALLOWED_403, "User is not allowed to stop the USB-R session on the Endpoint." },

            {ErrorCode.USER_CONSENT_NOT_REQUIRED_400, "User consent is not required." },
            {ErrorCode.USER_CONSENT_INVALID_DISPLAY_400, "This display is not supported by AMT." },      
            {ErrorCode.USER_CONSENT_ALREADY_STARTED_409, "User consent already started" },
            
            {ErrorCode.USER_CONSENT_CODE_INVALID_400, "User consent code is invalid." },

            {ErrorCode.FILE_NOT_ON_DISK_404, "File is not on the disk" },

            {ErrorCode.START_OPERATION_FAILED_400, "Failed to start operation." },
            {ErrorCode.FEATURE_NOT_SUPPORTED_ON_ENDPOINT_400, "The feature is not supported on the Endpoint." },

            {ErrorCode._802_1X_SETUP_ID_INVALID_400, "802.1x SetupId is invalid." },
            {ErrorCode.CLIENT_CREDENTIALS_ID_INVALID_400, "Client credentials Id is invalid." },
            {ErrorCode.RESUMABLE_ID_INVALID_400, "Resumable id is invalid." },
            {ErrorCode.USBRIMAGE_ID_INVALID_400, "Usbr image id is invalid." },
            {ErrorCode.USER_ID_INVALID_400, "User id is invalid." },
            {ErrorCode.WIFISETUP_ID_INVALID, "WiFi id is invalid." },

            { ErrorCode.RPE_FAILED_400, "Failed to start remote platform erase"},

            {ErrorCode.ADMINPASSWORD_NOT_REQUIRED_400, "Do not provide Admin Password if Random Admin Password option is selected " },

            {ErrorCode.ENDPOINTADOPTION_CALLER_INVALID_403, "The caller does not have Execute right for the target endpoint." },
            {ErrorCode.ENDPOINTADOPTION_AMTSETUP_ALREADY_EXISTS_400, "The target endpoint is already provisioned by EMA." },
            {ErrorCode.ENDPOINTADOPTION_ENDPOINTGROUP_AUTOSETUP_NOT_FOUND_400, "The endpoint group of the target endpoint does not have AutoSetup enabled." },

            {ErrorCode._802_1X_SETUP_ID_DOESNT_EXIST_400, "The 802.1x setup Id does not exist in the database." },
            {ErrorCode._802_1X_SETUP_ORGANIZATIONUNIT_CONFLICT_400, "All specified 802.1x related profiles (wired + any wireless) must have matching Organization Unit configuration." },

            {ErrorCode.DISALLOWED_PASSWORD_USED_400, "Password is on the disallowed list. Please choose a different password." },

            {ErrorCode.ALARM_NOT_FOUND_400, "Alarm cannot be found in endpoint" },

            {ErrorCode.SCOPE_PARAMETER_INVALID_400, "Scope is invalid." },
            {ErrorCode.TOTP_ENROLLMENT_ALREADY_EXISTS_409, "User is already enrolled in Totp." },
            {ErrorCode.TOTP_ENROLLMENT_ONLY_SUPPORTS_NORMAL_AUTH_501, "Totp enrollment is only supported in Normal Authentication mode." },
            {ErrorCode.AD_USER_GROUP_NOT_FOUND_404, "Active Directory group is not found or is not a security group" },
            {ErrorCode.CALLER_NOT_PERMITTED_TO_CREATE_ADGROUP_HAVING_SELECTED_ROLE_400, "Caller not permitted to create a new ADGroup with selected role" },
            {ErrorCode.TOTP_ENROLLMENT_HAS_EXPIRED_400, "TOTP enrollment session incomplete due to time-out.  Restart enrollment and complete within 5 minutes." },
            {ErrorCode.TOTP_ENROLLMENT_HAS_NOT_STARTED_400, "TOTP enrollment has not started. Please initiate the enrollment process." },
            {ErrorCode.TOTP_INVALID_OTP_400, "Invalid OTP." },
            {ErrorCode.CALLER_NOT_PERMITTED_TO_DELETE_ADGROUP_HAVING_SELECTED_ROLE_400, "Caller not permitted to delete existing ADGroup with selected role" },

            {ErrorCode.AD_USER_GROUP_NAME_CONFLICT_409, "AdGroup.Name already exists" },
            {ErrorCode.MFA_TOKEN_VERIFICATION_NOT_NEEDED_409, "Token does not need verification." },
            {ErrorCode.MFA_TOKEN_MAX_ATTEMPTS_REACHED_400, "Max allowed attempt reached, user account is locked." },
            {ErrorCode.GENERAL_SERVER_ERROR_500, "Error occurred while performing operation. Please try again." },
            {ErrorCode.CALLER_NOT_FOUND_404, "Caller info could not be found: caller might be deleted" },
            {ErrorCode.MFA_OTP_REQUIRED_TO_DELETE_400, "OTP is required to delete MFA for the target user." },
            {ErrorCode.USER_NOT_FOUND_404, "User not found." },
            {ErrorCode.CALLER_NOT_PERMITTED_TO_PERFORM_ACTION_FOR_OTHERUSER_403, "Caller not permitted to perform this action for target user." },
            {ErrorCode.TOTP_ENROLLMENT_NOT_EXISTS_400, "TOTP enrollment does not exists for target user." },
            {ErrorCode.CALLER_NOT_PERMITTED_TO_UPDATE_ADGROUP_HAVING_SELECTED_ROLE_400, "Caller not permitted to update ADGroup with selected role" },
            {ErrorCode.USER_NOT_HANDLED_BY_ADGROUP_SUCCESSFULLY_401, "The user can not be handled by the ADGroup successfully" },
            {ErrorCode.USER_CANNOT_BE_EDITED_400, "User cannot be edited" },
              
            {ErrorCode.EMASECURECOOKIE_REQUIRED_400, "EMASecureCookie is required for this API" },
            {ErrorCode.AD_INVALID_AUTHTYPE_500, "Invalid authentication type" },

            {ErrorCode.ENDPOINT_GROUP_CREATION_500, "Error occurred while creating endpoint group. Please contact your system administrator." },

            {ErrorCode.AMT_KVM_SCREEN_SELECTION_INVALID_400, "Invalid KVM screen selection." },

            {ErrorCode.SERVICE_OP_NOT_ALLOWED_403, "The target operation not allowed." },
            {ErrorCode.OP_USER_FORBIDDEN_403, "User is forbidden to perform this operation." },
            {ErrorCode.AZURE_ENABLENONINTERACTIVEAUTH_DISABLED_405, "Entra ID non-interactive authentication is disabled." },
            {ErrorCode.GROUPNAME_EXCEEDED_MAXLEN_400, "Group name exceeded max length." },
            {ErrorCode._802_1X_SETUP_EMPTY_OU_400, "Organization Unit cannot be empty." },

            {ErrorCode.CANOT_INSERT_CERTIFICATE_IN_DATABASE_400, "Cannot insert certificate in database." },
            {ErrorCode.CERTIFICATE_PRIVATEKEY_CANNOT_BE_OBTAINED_400, "The certificate private key cannot be obtained." },
            {ErrorCode.CERTIFICATE_CANNOT_BE_OBTAINED_400, "Certificate cannot be obtained." },
            {ErrorCode.FAILED_TO_READ_CERTIFICATE_FILE_400, "Failed to read certificate file." },
            {ErrorCode._802_1X_SETUP_ONLY_DEFAULT_CN_OPTION_UNDER_EMPTY_OU_400, "Only Default common name option is allowed when organization unit is empty." },

        };
    }
}
