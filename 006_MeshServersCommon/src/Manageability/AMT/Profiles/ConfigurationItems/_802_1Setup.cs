/*
 * Describes one 802.1X setup for an AMT profile: a named, tenant-scoped IEEE8021xSettings payload
 * stored as JSON in a database row. Validate runs its checks in a fixed order and returns the
 * first non-OK ValidationStatus, which ValidationStatusStr turns into a message. The certificate
 * checks ask the ICertificateManager whether a thumbprint exists for TenantId, so Data and
 * TenantId must be set before Validate. PerformCustomMapping fills the object from a DataRow, and
 * GetLookupSettings supplies the key and stored procedure for loading it by SetupId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;
using MeshServersCommon.UserRoleSystem.Managers;
using Newtonsoft.Json;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    [DataContract]
    public class _802_1Setup : ConfigurationItem, IDBLookupCapable, IDbEntityMapper
    {
        /// <summary>
        /// Has a message for each status except OK, so looking up OK throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<ValidationStatus, string> ValidationStatusStr = new Dictionary<ValidationStatus, string>
        {
            {ValidationStatus.RootCertRequired, "Root certificate is required for the specified authentication protocol"},
            {ValidationStatus.ClientCertRequired, "Client certificate is required for the specified authentication protocol"},
            {ValidationStatus.InvalidRootCert, "Root certificate is not valid or does not exist"},
            {ValidationStatus.InvalidClientCert, "Client certificate is not valid or does not exist"},
            {ValidationStatus.InvalidConfigSettings, "Invalid configuration settings for certificate"},
            {ValidationStatus.InvalidServerCertNameComparisonOption, "Invalid server certificate name comparison option"},
            {ValidationStatus.InvalidServerCertNameComparisionString, "Invalid server certificate name" },
            {ValidationStatus.MismatchBetweenDesignatedCNAndCommonNames, "Invalid DesignatedCN. It is not part of the CommonNames"},
            {ValidationStatus.EmptyCommonNames, "CommonNames is empty or null" },
            {ValidationStatus.InvalidSecurityGroupLength, "Invalid length for security group" },
            {ValidationStatus.SecurityGroupsNumberExceeded, "Max number of security groups exceeded" },
            {ValidationStatus.DesignatedSubjectNotSupported, "Selected designated subject common name is not supported" },
            {ValidationStatus.OUCannotBeEmpty, "Organization Unit cannot be empty" },
            {ValidationStatus.OnlyDefaultCommonNameOptionUnderEmptyOu, "Only Default common name option is allowed when organization unit is empty." }
        };

        private readonly ICertificateManager CertificateManager;

        /// <summary>
        /// Hides the base constant with the 434-character limit that SetupName enforces here.
        /// </summary>
        protected new const int MaxStringLengthForMeshCompositeKey = 434;
        private const uint MaxLengthSecurityGroup = 255;
        private const uint MaxNumSecurityGroups = 100;
        /// <summary>
        /// Built once on the first GetLookupSettings call and reused afterwards.
        /// </summary>
        private DBLookupSettings _dbLookupSettings;
        
        [DataMember] public Guid TenantId;
        private const string SerializedDataColumnName = "SerializedData";

        private string _setupName;

        [DataMember]
        public int SetupId { get; set; }

        [DataMember]
        public string SetupName
        {
            get { return _setupName; }
            set
            {
                // Null, empty, or longer than 434 characters throws; a name of exactly 434
                // characters is accepted. The check also runs when PerformCustomMapping loads a
                // row.
                if (string.IsNullOrEmpty(value) || value.Length > MaxStringLengthForMeshCompositeKey)
                {
                    throw new ArgumentException(string.Format("SetupName must not be empty and have a maximum length of {0}",
                        MaxStringLengthForMeshCompositeKey));
                }

                _setupName = value;
            }
        }

        [DataMember]
        public IEEE8021xSettings Data;

        /// <summary>
        /// The manager supplied here is the one queried by ExistsThumbprintInDB; the parameterless
        /// constructor creates its own CertificateManager.
        /// </summary>
        public _802_1Setup(ICertificateManager certificateManager)
        {
            CertificateManager = certificateManager;
        }

        public _802_1Setup()
        {
            CertificateManager = new CertificateManager();
        }

        public enum ValidationStatus
        {
            OK,
            RootCertRequired,
            ClientCertRequired,
            InvalidRootCert,
            InvalidClientCert,
            InvalidConfigSettings,
            InvalidServerCertNameComparisonOption,
            InvalidServerCertNameComparisionString,
            MismatchBetweenDesignatedCNAndCommonNames,
            EmptyCommonNames,
            InvalidSecurityGroupLength,
            SecurityGroupsNumberExceeded,
            DesignatedSubjectNotSupported,
            OUCannotBeEmpty,
            OnlyDefaultCommonNameOptionUnderEmptyOu
        }

        /// <summary>
        /// Order of checks: PEAP-MSCHAPv2 with client authentication settings is rejected first,
        /// then AD integration, the root certificate, the client certificate (only for EAP-TLS),
        /// and finally the server certificate name. Example: EAP-TLS with a valid root certificate
        /// and no ClientAuthenticationSettings returns InvalidConfigSettings from the client check
        /// before the server name is looked at.
        /// </summary>
        public ValidationStatus Validate()
        {
            bool hasClientCert = Data.AuthenticationProtocol == IEEE8021xSettings._8021_Protocol.EAP_TLS;
            if (Data.AuthenticationProtocol == IEEE8021xSettings._8021_Protocol.EAP_PEAP_MSCHAP_V2 &&
                Data.ClientAuthenticationSettings != null)
            {
                return ValidationStatus.InvalidConfigSettings;
            }

            ValidationStatus adIntegrationValidationStatus = CheckAdIntegrationSettings();
            if (adIntegrationValidationStatus != ValidationStatus.OK)
            {
                return adIntegrationValidationStatus;
            }

            ValidationStatus rootCertValidationStatus = CheckRootCertSettings();
            if (rootCertValidationStatus != ValidationStatus.OK)
            {
                return rootCertValidationStatus;
            }

            if (hasClientCert)
            {
                ValidationStatus clientCertValidationStatus = CheckClientCertSettings();

                if (clientCertValidationStatus != ValidationStatus.OK)
                {
                    return clientCertValidationStatus;
                }
            }

            return CheckServerCertNameSettings();
        }

        private ValidationStatus CheckServerCertNameSettings()
        {

            // A comparison option is needed only when a server name is given. It must fall in the
            // range from Other up to DomainSuffix, so adding enum members past that
            // bound needs this range updated.
            if (!string.IsNullOrWhiteSpace(Data.ServerCertificateName)
                && (Data.ServerCertificateNameComparisonOption < IEEE8021xSettings.ServerCertificateNameComparison.Other ||
                    Data.ServerCertificateNameComparisonOption > IEEE8021xSettings.ServerCertificateNameComparison.DomainSuffix))
            {
                return ValidationStatus.InvalidServerCertNameComparisonOption;
            }

            // The name must be a DNS host name: "radius.example.com" passes, while an IPv4 or IPv6
            // literal, or a string CheckHostName cannot classify, fails.
            if (!string.IsNullOrWhiteSpace(Data.ServerCertificateName)
                && !IsValidFqdnOrDomainSuffixStr(Data.ServerCertificateName))
            {
                return ValidationStatus.InvalidServerCertNameComparisionString;
            }

            return ValidationStatus.OK;
        }

        private ValidationStatus CheckAdIntegrationSettings()
        {
            // Under PEAP-MSCHAPv2 an organization unit is required; missing ADIntegrationSettings
            // also fails here through the null-conditional access.
            if (Data.AuthenticationProtocol == IEEE8021xSettings._8021_Protocol.EAP_PEAP_MSCHAP_V2 &&
                string.IsNullOrWhiteSpace(Data.ADIntegrationSettings?.OrganizationUnit))
            {                
                return ValidationStatus.OUCannotBeEmpty;
            }

            // With no security group list, the group count and length rules do not apply.
            if (Data.ADIntegrationSettings?.SecurityGroups == null)
            {
                return ValidationStatus.OK;
            }

            // Up to 100 groups are allowed; 101 fails.
            if (Data.ADIntegrationSettings.SecurityGroups.Count > MaxNumSecurityGroups)
            {
                return ValidationStatus.SecurityGroupsNumberExceeded;
            }

            // Null or empty groups pass; only a group longer than 255 characters fails.
            if (Data.ADIntegrationSettings.SecurityGroups.Any(securityGroup =>
                !string.IsNullOrEmpty(securityGroup) && securityGroup.Length > MaxLengthSecurityGroup))
            {
                return ValidationStatus.InvalidSecurityGroupLength;
            }

            return ValidationStatus.OK;
        }

        private ValidationStatus CheckRootCertSettings()
        {
            if (Data.RootCertificateSettings == null)
            {
                return ValidationStatus.InvalidConfigSettings;
            }

            // A source value other than the three listed falls through to OK.
            switch (Data.RootCertificateSettings.Source)
            {
                case IEEE8021xSettings.CertificateSource.RequestFromCA:
                {
                    if (string.IsNullOrWhiteSpace(Data.RootCertificateSettings.CAName))
                    {
                        return ValidationStatus.RootCertRequired;
                    }

                    break;
                }
                case IEEE8021xSettings.CertificateSource.PickFromDatabase:
                {
                    if (string.IsNullOrEmpty(Data.RootCertificateSettings.Thumbprint))
                    {
                        return ValidationStatus.RootCertRequired;
                    }

                    // The thumbprint must be well-formed before the database is queried, since ||
                    // stops at the first failing test.
                    if (!IsValidThumbprintStr(Data.RootCertificateSettings.Thumbprint) ||
                        !ExistsThumbprintInDB(Data.RootCertificateSettings.Thumbprint))
                    {
                        return ValidationStatus.InvalidRootCert;
                    }

                    break;
                }
                case IEEE8021xSettings.CertificateSource.None:
                {
                    return ValidationStatus.RootCertRequired;
                }
            }

            return ValidationStatus.OK;
        }

        /// <summary>
        /// Only the RequestFromCA case leaves the switch by break. PickFromDatabase, None and any
        /// other source return at once, so the organization unit and common-name rules below apply
        /// only to certificates requested from a CA.
        /// </summary>
        private ValidationStatus CheckClientCertSettings()
        {
            if (Data.ClientAuthenticationSettings == null)
            {
                return ValidationStatus.InvalidConfigSettings;
            }
            
            switch (Data.ClientAuthenticationSettings.ClientCertificateSettings.Source)
            {
                case IEEE8021xSettings.CertificateSource.RequestFromCA:
                {
                    if (string.IsNullOrWhiteSpace(Data.ClientAuthenticationSettings.ClientCertificateSettings.CAName) ||
                        string.IsNullOrWhiteSpace(Data.ClientAuthenticationSettings.ClientCertificateSettings.Template))
                    {
                        return ValidationStatus.ClientCertRequired;
                    }

                    break;
                }
                case IEEE8021xSettings.CertificateSource.PickFromDatabase:
                {
                    if (string.IsNullOrWhiteSpace(Data.ClientAuthenticationSettings.ClientCertificateSettings
                                .Thumbprint))
                    {
                        return ValidationStatus.ClientCertRequired;
                    }

                    if (!IsValidThumbprintStr(Data.ClientAuthenticationSettings.ClientCertificateSettings
                                    .Thumbprint)
                        || !ExistsThumbprintInDB(Data.ClientAuthenticationSettings.ClientCertificateSettings
                            .Thumbprint))
                    {
                        return ValidationStatus.InvalidClientCert;
                    }

                    return ValidationStatus.OK;
                }
                case IEEE8021xSettings.CertificateSource.None:
                {
                    return ValidationStatus.ClientCertRequired;
                }
                default:
                {
                    return ValidationStatus.OK;
                }
            }

            // Without an organization unit, only the Default common-name option is allowed; any
            // other option fails here.
            if (Data.ADIntegrationSettings == null || string.IsNullOrWhiteSpace(Data.ADIntegrationSettings.OrganizationUnit))                
            {
                if (Data.ClientAuthenticationSettings.CommonNamesOption != IEEE8021xSettings.CommonNamesSource.Default)
                {
                    return ValidationStatus.OnlyDefaultCommonNameOptionUnderEmptyOu;
                }

                return ValidationStatus.OK;
            }

            // With an organization unit, only the UserDefined option needs further checks; other
            // options pass.
            if (Data.ClientAuthenticationSettings.CommonNamesOption ==
                IEEE8021xSettings.CommonNamesSource.UserDefined)
            {
                return CheckUserDefinedCommonNames();
            }

            return ValidationStatus.OK;
        }

        /// <summary>
        /// Checks run in this order: the list must be non-empty, it must contain
        /// DesignatedSubjectCN, and DesignatedSubjectCN must not be DistinguishedName. A list
        /// lacking the designated entry therefore reports a mismatch even when that entry is
        /// DistinguishedName.
        /// </summary>
        private ValidationStatus CheckUserDefinedCommonNames()
        {
            if (Data.ClientAuthenticationSettings.CommonNames == null || Data.ClientAuthenticationSettings.CommonNames.Count == 0)
            {
                return ValidationStatus.EmptyCommonNames;
            }

            if (!Data.ClientAuthenticationSettings.CommonNames
                .Contains(Data.ClientAuthenticationSettings.DesignatedSubjectCN))
            {
                return ValidationStatus.MismatchBetweenDesignatedCNAndCommonNames;
            }
            
            if (Data.ClientAuthenticationSettings.DesignatedSubjectCN == IEEE8021xSettings.CommonNameTypes.DistinguishedName)
            {
                return ValidationStatus.DesignatedSubjectNotSupported;
            }

            return ValidationStatus.OK;
        }

        private bool IsValidThumbprintStr(string thumbprint)
        {
            // Accepts exactly 40 hexadecimal characters, that is 20 bytes. Case is ignored because
            // the text is uppercased first, and separators such as spaces or colons make it fail.
            return Regex.IsMatch(thumbprint.ToUpper(), @"^([A-F0-9]{40})$");
        }

        private bool ExistsThumbprintInDB(string thumbprint)
        {
            // TenantId is passed along with the thumbprint, so it must be set before validation
            // runs.
            return CertificateManager.GetCertificateByThumbprint(thumbprint, TenantId) != null;
        }

        private static bool IsValidFqdnOrDomainSuffixStr(string serverCertificateName)
        {
            // Trimming first means surrounding spaces do not change the result.
            var typeOfName = Uri.CheckHostName(serverCertificateName.Trim());

            return typeOfName != UriHostNameType.Unknown && typeOfName != UriHostNameType.IPv4 &&
                   typeOfName != UriHostNameType.IPv6;
        }

        public DBLookupSettings GetLookupSettings()
        {
            // KeyValue captures SetupId at the first call; changing SetupId later, including
            // through PerformCustomMapping, does not update the cached settings.
            return this._dbLookupSettings ?? (this._dbLookupSettings = new DBLookupSettings()
            {
                KeyName = "SetupId",
                KeyValue = this.SetupId,
                LookupSPName = "[Manageability].[802_1Setup_SelectBySetupId]",
            });
        }

        public void PerformCustomMapping(DataRow row)
        {
            if (row == null)
            {
                throw new ArgumentNullException(nameof(row));
            }

            // The row must have SerializedData, SetupName, SetupId and TenantId columns; a missing
            // column makes the DataRow indexer throw.
            Data = JsonConvert.DeserializeObject<IEEE8021xSettings>(row[SerializedDataColumnName].ToString());

            // DeserializeObject returns null for the JSON text "null", which becomes a
            // JsonException here instead of leaving Data empty.
            if (this.Data == null)
            {
                throw new JsonException("Error deserializing 802.1x profile");
            }

            // Goes through the SetupName setter, so an empty or over-long stored name throws after
            // Data has already been set.
            SetupName = row["SetupName"].ToString();
            // SetupId is parsed from the column's text, so a non-integer value throws
            // FormatException; TenantId is unboxed and needs a Guid-typed column.
            SetupId = int.Parse(row["SetupId"].ToString());
            TenantId = (Guid) row["TenantId"];
        }
    }
}
