/*
 * Reads and changes the wireless configuration of a WS-Management endpoint through one WsManCore
 * client held for the object's whole life. GetWirelessProfiles enumerates CIM_WiFiEndpointSettings
 * into AmtWirelessProfile objects and caches the resulting array. AddWirelessProfile and
 * RemoveWirelessProfile clear that cache after changing firmware, so the next read enumerates
 * again. A profile is addressed by an InstanceID built from WifiEndpointInstanceID and its name,
 * both when it is added and when it is removed. The port configuration methods fetch
 * AMT_WiFiPortConfigurationService and write it back only when a value differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;

namespace ManageabilityStack
{
    public class AmtWireless
    {
        /// <summary>
        /// {0} is replaced by the profile name, so a name must match exactly what was stored for
        /// removal to find the instance.
        /// </summary>
        public const string WifiEndpointInstanceID = "Intel(r) AMT:WiFi Endpoint Settings {0}";
        readonly WsManCore WsMan;
        /// <summary>
        /// Null means the profiles have not been loaded; an empty array means they were loaded and
        /// there are none.
        /// </summary>
        AmtWirelessProfile[] WirelessProfilesCache;

        public AmtWireless(WsManCore wsman)
        {
            WsMan = wsman ?? throw new NullReferenceException("wsman");
        }

        public AmtWirelessProfile[] GetWirelessProfiles()
        {
            // If we already got the profile list, return the cached value.
            if (WirelessProfilesCache != null) return WirelessProfilesCache;

            // Otherwise, ask for the list and cache the result.
            Collection<CIM_WiFiEndpointSettings> profileList = CIM_WiFiEndpointSettings.Enumerate(WsMan.Client);
            // A null or empty enumeration is cached as well, so later calls do not query again
            // until a change clears the cache.
            if ((profileList == null) || (profileList.Count == 0))
            {
                WirelessProfilesCache = Array.Empty<AmtWirelessProfile>();
                return WirelessProfilesCache;
            }
            var profiles = new ArrayList();
            foreach (CIM_WiFiEndpointSettings profile in profileList)
            {
                profiles.Add(new AmtWirelessProfile(profile));
            }
            WirelessProfilesCache = (AmtWirelessProfile[])profiles.ToArray(typeof(AmtWirelessProfile));
            return WirelessProfilesCache;
        }
        /// <summary>
        /// Fetches the settings instance by its formatted InstanceID and deletes it. Failures
        /// surface only as exceptions from Get or Delete, because the method itself always returns
        /// SUCCESS.
        /// </summary>
        public AmtCallStatus RemoveWirelessProfile(AmtWirelessProfile profile)
        {
            var endpointSettings = new CIM_WiFiEndpointSettings(WsMan.Client);
            var keys = new CIM_WiFiEndpointSettings.CimKeys();
            keys.InstanceID = string.Format(WifiEndpointInstanceID, profile.Name);
            endpointSettings.Get(keys);
            endpointSettings.Delete();
            WirelessProfilesCache = null;
            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Adds one profile to the endpoint named "WiFi Endpoint 0", compared case-insensitively,
        /// and returns UNSUPPORTED if no such endpoint exists. installedCertsEPRs must not be null,
        /// since its Count is read. Element 1 and element 0 go into two separate certificate
        /// arguments, each passed as null when the list is too short, so a one-item list supplies
        /// only the second of the two.
        /// </summary>
        public AmtCallStatus AddWirelessProfile(AmtWirelessProfile profile, CIM_IEEE8021xSettings _8021XSettings, List<CimReference> installedCertsEPRs)
        {
            Collection<CIM_WiFiEndpoint> wifiEndpoints = CIM_WiFiEndpoint.Enumerate(WsMan.Client);
            CimReference wifiEndpoint = null;
            foreach (CIM_WiFiEndpoint wifi in wifiEndpoints)
            {
                if (string.Compare(wifi.Name, "WiFi Endpoint 0", true) == 0)
                {
                    wifiEndpoint = wifi.Reference;
                    break;
                }
            }
            if (wifiEndpoint == null) return AmtCallStatus.UNSUPPORTED;

            // Setup authentication method
            ushort Authentication = 4; // WPA Personal  
            // Method 5 is what the profile constructor reads back as WPA security with XProfile
            // authentication, so the mapping round-trips.
            if (profile.SecurityType == AmtWirelessSecurityType.WPA && profile.AuthenticationType == AmtWirelessAuthenticationType.XProfile) { Authentication = 5; }
            // RSN with XProfile becomes 7, and RSN with PassPhrase becomes 6. RSN with any other
            // authentication type keeps the default 4, which the profile constructor reads back
            // with the same SecurityType as 5.
            if (profile.SecurityType == AmtWirelessSecurityType.RSN)
            {
                if (profile.AuthenticationType == AmtWirelessAuthenticationType.XProfile) { Authentication = 7; } // WPA2 Enterprise
                if (profile.AuthenticationType == AmtWirelessAuthenticationType.PassPhrase) { Authentication = 6; } // WPA2 personal
            }

            // EncryptionMethod is 3 for TKIP and 4 for every other encryption type.
            CIM_WiFiEndpointSettings settings = new CIM_WiFiEndpointSettings(WsMan.Client)
            {
                ElementName = profile.Name,
                InstanceID = string.Format(WifiEndpointInstanceID, profile.Name),
                SSID = profile.SSID,
                AuthenticationMethod = Authentication,
                BSSType = profile.BssType,
                Priority = profile.Priority,
                EncryptionMethod = (ushort)(profile.EncryptionType == AmtWirelessEncryptionType.TKIP ? 3 : 4)
            };

            // The passphrase is sent only when the authentication type is not XProfile.
            if (profile.AuthenticationType != AmtWirelessAuthenticationType.XProfile)
            {
                settings.PSKPassPhrase = profile.PassPhrase63;
            }

            AMT_WiFiPortConfigurationService wifiPortService = new AMT_WiFiPortConfigurationService(WsMan.Client);
            wifiPortService.Get();

            // A non-zero return from AddWiFiSettings maps to FAILED_WEB_CALL and leaves the cache
            // as it is; both out results are discarded.
            if (wifiPortService.AddWiFiSettings(wifiEndpoint, settings, _8021XSettings, installedCertsEPRs.Count > 1 ? installedCertsEPRs[1] : null, installedCertsEPRs.Count > 0 ? installedCertsEPRs[0] : null, out _, out _) != 0)
            {
                return AmtCallStatus.FAILED_WEB_CALL;
            }
            else
            {
                WirelessProfilesCache = null;
                return AmtCallStatus.SUCCESS;
            }
        }
        /// <summary>
        /// Removes every profile in the cached or freshly enumerated list and keeps going past
        /// failures. The returned status is the last failure seen: an exception followed by clean
        /// removals still reports INTERNAL_ERROR.
        /// </summary>
        public AmtCallStatus RemoveAllProfiles()
        {
            AmtCallStatus r = AmtCallStatus.SUCCESS;
            AmtWirelessProfile[] profiles = GetWirelessProfiles();
            // Iterating the local array stays valid even though each removal clears
            // WirelessProfilesCache.
            foreach (AmtWirelessProfile profile in profiles)
            {
                try
                {
                    AmtCallStatus r1 = RemoveWirelessProfile(profile);
                    if (r1 != AmtCallStatus.SUCCESS)
                    {
                        r = r1;
                    }
                }
                catch (Exception ex)
                {
                    MeshServersCommon.MeshLogger.Trace($"Failed to remove profile {profile.Name} with {ex}");
                    r = AmtCallStatus.INTERNAL_ERROR;
                }
            }
            return r;
        }

        /// <summary>
        /// Writes only when the property exists and differs, so an absent property or an equal
        /// value sends nothing. Every path returns SUCCESS.
        /// </summary>
        public AmtCallStatus EnableProfileSynchronization(uint enabledStatus)
        {
            AMT_WiFiPortConfigurationService wifiPortService = new AMT_WiFiPortConfigurationService(WsMan.Client);
            wifiPortService.Get();
            if (wifiPortService.localProfileSynchronizationEnabledExist && wifiPortService.localProfileSynchronizationEnabled != enabledStatus)
            {
                wifiPortService.localProfileSynchronizationEnabled = enabledStatus;
                wifiPortService.Put(true);
            }
            return AmtCallStatus.SUCCESS;
        }

        public AmtCallStatus SetupUefiWiFiProfileShareEnabledOption(bool enabled)
        {
            AMT_WiFiPortConfigurationService wifiPortService = new AMT_WiFiPortConfigurationService(WsMan.Client);
            wifiPortService.Get();
            if (!wifiPortService.UEFIWiFiProfileShareEnabledExist)
            {
                return AmtCallStatus.SUCCESS; // Some vpro platform sku don't have this property.
            }

            // Compares before writing, so no Put is sent when the flag already matches.
            if (wifiPortService.UEFIWiFiProfileShareEnabled != enabled)
            {
                wifiPortService.UEFIWiFiProfileShareEnabled = enabled;
                wifiPortService.Put(true);
            }
            return AmtCallStatus.SUCCESS;
        }

        /// <summary>
        /// Sends the requested state through a new CIM_WiFiPort that is never fetched first, and
        /// returns the firmware's result code unchanged. The output reference is not used.
        /// </summary>
        public uint ChangeState(ushort state)
        {
            if (WsMan == null) return 1;
            CimReference wifiPortSet = null;
            var x = new CIM_WiFiPort(WsMan.Client);
            return x.RequestStateChange(state, null, out wifiPortSet);
        }
        public Collection<CIM_WiFiPort> GetConfiguration()
        {
            if (WsMan == null) return null;
            return (CIM_WiFiPort.Enumerate(WsMan.Client));
        }
    }

    [Serializable]
    public class AmtWirelessProfile
    {
        public AmtWirelessAuthenticationType AuthenticationType;
        public ushort BssType;
        public AmtWirelessEncryptionType EncryptionType;
        public string Name;
        public string PassPhrase63;
        public byte Priority;
        public byte[] RawKey256;
        public AmtWirelessSecurityType SecurityType;
        public string SSID;
        public AmtWirelessProfile()
        {
        }
        /// <summary>
        /// Maps CIM numbers back to enums. AuthenticationMethod 4 or 5 gives SecurityType 0, and
        /// anything else gives 1. AuthenticationMethod 5 or 7 gives AuthenticationType 2, and
        /// anything else gives 0. EncryptionMethod 3 gives EncryptionType 0, and anything else
        /// gives 1. For example, method 6 yields security 1 and authentication 0.
        /// </summary>
        public AmtWirelessProfile(CIM_WiFiEndpointSettings profile)
        {
            Name = profile.ElementName;
            SSID = profile.SSID;
            Priority = profile.Priority;
            SecurityType = (AmtWirelessSecurityType)((profile.AuthenticationMethod == 4) || (profile.AuthenticationMethod == 5) ? 0 : 1);
            EncryptionType = (AmtWirelessEncryptionType)((profile.EncryptionMethod == 3) ? 0 : 1);
            AuthenticationType = (AmtWirelessAuthenticationType)((profile.AuthenticationMethod == 5) || (profile.AuthenticationMethod == 7) ? 2 : 0);
            // Each key field is copied only when it is reported; otherwise it stays null.
            if (profile.PSKPassPhraseExist) { PassPhrase63 = profile.PSKPassPhrase; }
            if (profile.PSKValueExist) { RawKey256 = profile.PSKValue; }
        }
    }
}
