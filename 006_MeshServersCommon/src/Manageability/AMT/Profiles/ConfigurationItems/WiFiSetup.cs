/*
 * Holds one Wi-Fi profile for an AMT configuration: SSID, priority, encryption and key-management
 * choices, and either a passphrase or an 802.1X setup, serialized through DataContract. Property
 * setters reject some bad input as soon as it is assigned: an empty tenant, an over-long SSID or
 * an invalid 802.1X setup. Validate checks whether the chosen key-management protocol has the
 * passphrase or 802.1X setup it needs, and returns an OperationResult that lists every problem.
 * CheckPassphraseValid applies separate length and character rules, and Validate does not call it.
 * Other helpers build the database lookup keyed by SetupId and encrypt or decrypt strings with
 * AES-GCM.
 */
using MeshServersCommon.code;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    [System.Runtime.Serialization.DataContract]
    public class WiFiSetup : ConfigurationItem, IDBLookupCapable, IDbEntityMapper
    {
        /// <summary>
        /// The SSID setter enforces this limit, so a 33-character value throws ArgumentException
        /// and the previous SSID stays in place.
        /// </summary>
        private const int MaxSSIDLength = 32;

        private const float VersionNumber = 1;

        private Guid _TenantId;

        private string _ssid;

        /// <summary>
        /// Holds the last object built by GetLookupSettings, which replaces it on every call.
        /// </summary>
        private DBLookupSettings _dbLookupSettings;

        /// <summary>
        /// CheckPassphraseValid uses this and the end value as inclusive bounds: 32 is the space
        /// character and 126 is the tilde, so a tab (9) or any non-ASCII character fails.
        /// </summary>
        private const int _printableASCIIRangeStart = 32;

        private const int _printableASCIIRangeEnd = 126;

        // http://en.wikipedia.org/wiki/BSS_Type
        public enum BSSType
        {
            Unknown = 0x00,
            /// <summary>
            /// Evaluates to 2, which is 1 shifted left once.
            /// </summary>
            Independent = 0x01 << 1,
            Infrastructure = 0x03
        };

        public enum EncryptionMethod
        {
            TKIP = 0x03,
            CCMP = 0x04
        };

        // Bits definition deives from
        // http://en.wikipedia.org/wiki/Wi-Fi_Protected_Access
        public enum AuthenticationMethod
        {
            WPAPSK = 0x04,
            WPAIEEE802_1 = 0x05,
            WPA2PSK = 0x06,
            WPA2IEEE802_1 = 0x07
        };

        [System.Runtime.Serialization.DataMember]
        public byte Priority { get; set; }
        [System.Runtime.Serialization.DataMember]
        public object _802_1_SetupLookupKey { get; set; }

        /// <summary>
        /// This property is not marked DataMember, so DataContract serialization leaves it out, and
        /// the setter rejects Guid.Empty with an ArgumentException.
        /// </summary>
        public Guid TenantId
        {
            get { return _TenantId; }
            set
            {
                if (value == Guid.Empty)
                    throw new ArgumentException("value", "TenantId must has a value");

                _TenantId = value;
            }
        }

        [System.Runtime.Serialization.DataMember]
        public int SetupId { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string SetupName;

        [System.Runtime.Serialization.DataMember]
        public string SSID
        {
            get
            {
                return _ssid;
            }
            set
            {
                if (value.Length > MaxSSIDLength)
                    throw new ArgumentException("value", string.Format("SSID max length is {0}", MaxSSIDLength));

                _ssid = value;
            }
        }

        [System.Runtime.Serialization.DataMember]
        public EncryptionMethod EncryptionAlgorithm { get; set; }

        [System.Runtime.Serialization.DataMember]
        public AuthenticationMethod KeyManagementProtocol { get; set; }

        private string _passphrase;
        [System.Runtime.Serialization.DataMember]
        public string Passphrase
        {
            get
            {
                return _passphrase;
            }

            set
            {
                _passphrase = value;
            }
        }

        private _802_1Setup _RSN802_1_Setup;

        [System.Runtime.Serialization.DataMember]
        public _802_1Setup RSN802_1_Setup
        {
            get
            {
                return _RSN802_1_Setup;
            }

            set
            {
                if (value != null)
                {
                    // The setup is validated before it is stored, so an invalid one throws with
                    // its text from ValidationStatusStr and the stored value does not change.
                    _802_1Setup.ValidationStatus status = value.Validate();

                    if (status != _802_1Setup.ValidationStatus.OK)
                        throw new ArgumentException("RSN802_1_Setup", _802_1Setup.ValidationStatusStr[status]);

                    _RSN802_1_Setup = value;
                }
            }
        }

        /// <summary>
        /// Read-only and always the Infrastructure value, 3.
        /// </summary>
        public ushort BssType { get; } = (ushort)BSSType.Infrastructure;

        public WiFiSetup()
        {
        }

        public override float GetVersion()
        {
            return VersionNumber;
        }

        public override OperationResult Validate()
        {
            // Each failed check adds a message here instead of returning early, so the caller sees
            // all problems at once.
            List<string> validation_results = new List<string>();
            OperationResult result = new code.OperationResult() { Success = true };
            //
            // AuthenticationMethod = 4. WPA Pre-Shared Key (PSK), or 6. Wi-Fi Protected Access version 2-PSK (WPA2-PSK)
            // then passphreae can not be empty.
            //
            if ((KeyManagementProtocol == AuthenticationMethod.WPA2PSK) || (KeyManagementProtocol == AuthenticationMethod.WPAPSK))
            {
                if (String.IsNullOrWhiteSpace(Passphrase))
                {
                    validation_results.Add("Passphrase cannot be empty");
                }
            }

            //
            // AuthenticationMethod = 5. Wi-Fi Protected Access version (WPA), or 7. Wi-Fi Protected Access version 2 (WPA2),
            // then RSN802_1_Setup cannot be empty
            //
            if ((KeyManagementProtocol == AuthenticationMethod.WPAIEEE802_1) || (KeyManagementProtocol == AuthenticationMethod.WPA2IEEE802_1))
            {
                if (RSN802_1_Setup != null)
                {
                    //
                    // Check RSN802_1_Setup validity
                    //
                    _802_1Setup.ValidationStatus status = RSN802_1_Setup.Validate();

                    if (status != _802_1Setup.ValidationStatus.OK)
                    {
                        validation_results.Add(_802_1Setup.ValidationStatusStr[status]);
                    }
                }
                else
                {
                    validation_results.Add("Must specify an 802.1x setup for the selected Key Management Protocol");
                }
            }

            // Example: WPA2PSK with a blank passphrase gives Success false, Result holding one
            // string, and Message "WiFiSetup: \nPassphrase cannot be empty". With no messages,
            // Success stays true and this method sets no Result or Message.
            if (validation_results.Any())
            {
                result.Success = false;
                result.Result = validation_results;
                result.Message = "WiFiSetup: \n" + string.Join("\n", validation_results);
            }

            return result;
        }

        public DBLookupSettings GetLookupSettings()
        {
            // The stored procedure is looked up by the current SetupId, so SetupId must be set
            // before this is called.
            _dbLookupSettings = new DBLookupSettings
            {
                KeyName = "SetupId",
                KeyValue = SetupId,
                LookupSPName = "[Manageability].[WiFiSetup_SelectListBySetupId]"
            };

            return _dbLookupSettings;
        }

        public void PerformCustomMapping(DataRow row)
        {
            throw new NotImplementedException();
        }

        public string GetEncryptedString(string value)
        {

            // Null, empty or whitespace-only input is returned unencrypted, so such values pass
            // through GetDecryptedString unchanged as well.
            if (String.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            else
            {
                // Uses the shared key AesGcmKey.Key.gcmkey, and GetDecryptedString must use the
                // same key to read the result.
                return ((IAesGcmEncryption)new AesGcmEncryption()).Encrypt(value, AesGcmKey.Key.gcmkey, null);
            }
        }

        public string GetDecryptedString(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
            {
                return value;
            }
            else
            {
                return ((IAesGcmEncryption)new AesGcmEncryption()).Decrypt(value, AesGcmKey.Key.gcmkey, null);
            }
        }

        /// <summary>
        /// Returns the message of the first rule that fails, or String.Empty if the passphrase
        /// passes. The checks run in this order: blank, too short, too long, then characters. For
        /// example, "abc" has length 3, so it returns the minimum-length message before any
        /// character is examined.
        /// </summary>
        public string CheckPassphraseValid()
        {
           
            if (String.IsNullOrWhiteSpace(Passphrase))
            {
                return "Passphrase cannot be empty";
            }

            if (Passphrase.Length < 8) {

                return "Passphrase minimum length is 8 characters";
            }
            if (Passphrase.Length > 63)
            {
                return "Passphrase maximum length is 63 characters";
            }

            // Any character below 32 or above 126 fails, so a 10-character value that contains one
            // é is rejected here.
            if (Passphrase.Any<char>(c => ((c < _printableASCIIRangeStart) || (c > _printableASCIIRangeEnd))))
            {
                return $"Passphrase value must contain only printable ASCII characters [{_printableASCIIRangeStart} to {_printableASCIIRangeEnd} decimal]";
            }


            return String.Empty;

        }
    }

}
