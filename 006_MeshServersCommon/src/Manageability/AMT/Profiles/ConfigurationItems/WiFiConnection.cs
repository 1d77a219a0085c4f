/*
 * Holds the Wi‑Fi connection settings of an AMT profile, including a list of Wi‑Fi setups. Only
 * the lookup keys of those setups are marked for serialization, while the setup objects are not.
 * WiFiSetups is filled through its setter, which validates every setup and derives the keys from
 * them. A deserialized instance may therefore carry keys without setup objects, and Validate
 * accepts either one when setup is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MeshServersCommon.code;
using MeshServersCommon.code.Manageability.AMT.Profiles.ConfigurationItems;

namespace MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems
{
    public class WiFiConnection : ConfigurationItem
    {
        public enum WiFiConnectionConfigurationType //DASH 8.15
        {
            NoSetup,
            SetupEnabled
        }


        public enum WirelessEnabledInPowerState
        {
            S0Only,
            S0_S5,
            Disabled
        }


        public enum WirelessProfileSynchronizationState
        {
            Disabled,
            Enabled
        }

        [DataMember]
        public WirelessProfileSynchronizationState AMTHostWiFiSyncEnabled { get; set; } //implicit. WirelessProfileSynch object maps to AMT_WiFiPortConfigurationService (a singleton in AMT)

        [DataMember]
        public WiFiConnectionConfigurationType WiFiConnectionEnabledConfiguration { get; set; }
        
        [DataMember]
        public WirelessEnabledInPowerState WiFiEnabledInPowerState { get; set; }
        
        [DataMember]
        public bool UEFIWiFiProfileShareEnabled { get; set; }

        private const float VersionNumber = 1.0F; //version supported by mesh and vpro

        /// <summary>
        /// Starts as an empty list and is replaced only by the WiFiSetups setter.
        /// </summary>
        private List<WiFiSetup> _wiFiSetups;

        [DataMember]
        public List<object> WiFiSetupLookupKeys { get; set; } //composite key for fetching a particular type of object

        public WiFiConnection()
        {
            WiFiSetupLookupKeys = new List<object>();
            _wiFiSetups = new List<WiFiSetup>();
            AMTHostWiFiSyncEnabled = WirelessProfileSynchronizationState.Enabled;
            WiFiConnectionEnabledConfiguration = WiFiConnectionConfigurationType.NoSetup;
            WiFiEnabledInPowerState = WirelessEnabledInPowerState.S0_S5;
        }

        [IgnoreDataMember]
        public List<WiFiSetup> WiFiSetups
        {
            get { return _wiFiSetups; }
            set
            {
                var errors = new List<string>();
                var keyValues = new List<object>();

                // The value is enumerated directly, so it must not be null; every setup is
                // validated before deciding, so one exception lists all failing setups by name.
                foreach (var wifiSetting in value)
                {
                    var opresult = wifiSetting.Validate();
                    if (!opresult.Success)
                    {
                        errors.Add("WiFiSetups - Setup " + wifiSetting.SetupName + " error: \n" + opresult.Message);
                    }
                    else keyValues.Add(wifiSetting.GetLookupSettings().KeyValue);
                }

                // On any failure neither the setups nor the keys change; both are replaced
                // together only when every setup passes.
                if (errors.Any()) throw new ArgumentException("Invalid WiFiSetups settings: \n" + string.Join("\n", errors), nameof(value));

                _wiFiSetups = value;
                WiFiSetupLookupKeys = keyValues;
            }
        }

        public override float GetVersion()
        {
            return VersionNumber; //version supported by mesh and vpro
        }

        public override OperationResult Validate()
        {
            var OR = new OperationResult {Success = true};
            var ErrorList = new List<string>();

            if (WiFiConnectionEnabledConfiguration == WiFiConnectionConfigurationType.SetupEnabled)
            {
                if ((WiFiSetups == null) || (!WiFiSetups.Any()))
                {
                    // With no setup objects present, stored keys alone still satisfy the rule, as
                    // on an instance rebuilt from serialized keys.
                    if (WiFiSetupLookupKeys.Count == 0)
                    {
                        OR.Success = false;
                        ErrorList.Add("WiFiSetups: At least one WiFi Setup must be configured");
                    }
                }
            }

            if (ErrorList.Any())
                OR.Message = string.Join("\n", ErrorList);

            return OR;
        }
    }
}
