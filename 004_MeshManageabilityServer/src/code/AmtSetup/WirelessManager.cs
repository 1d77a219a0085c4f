/*
 * Sets up wireless management on an AMT device through an IWsManWrapperForWiFi.
 * ApplyWirelessConfiguration checks that wireless is available and enables the wireless state.
 * When the profile has WiFi connection settings, it then replaces the stored Wi-Fi profiles and
 * sets host profile sync, UEFI profile sharing and link policy. For an 802.1X setup, the settings
 * and two certificate references come from IIeee8021XService before the profile is added. Any
 * failure while adding a profile rolls that service back and rethrows. Failures of the later three
 * settings are only logged.
 */
using System;
using Intel.Manageability.Cim.Typed;
using ManageabilityStack;
using MeshManageabilityServer.code.IEEE802_1X;
using MeshManageabilityServer.code.WsMan;
using MeshServersCommon.Manageability.AMT.Profiles;
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using static MeshServersCommon.SoftwareManager;
using WiFi = MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiSetup;

namespace MeshManageabilityServer.code.AmtSetup
{
    public class WirelessManager : IWirelessManager
    {
        private readonly ICentralManageabilityServer _centralManageabilityServer;
        private readonly IWsManWrapperForWiFi _wsManWrapperForWiFi;
        /// <summary>
        /// Left null when not passed, since the constructor gives it no default. AddWiFiProfile
        /// calls it for 802.1X setups and in both of its catch blocks.
        /// </summary>
        private readonly IIeee8021XService _ieee8021XService;
        private readonly int _slot;
        private readonly string _endpointString;
        /// <summary>
        /// Passed to ConfigureWirelessSettings for each 802.1X setup.
        /// </summary>
        private readonly string _computerName;
        /// <summary>
        /// Passed to MapIeee8021XSettings for each 802.1X setup.
        /// </summary>
        private readonly Guid _tenantId;

        public WirelessManager(AmtSetupCommonData commonData, IIeee8021XService ieee8021XService = null, IWsManWrapperForWiFi wsManWrapperForWiFi = null)
        {
            if (commonData == null) throw new ArgumentNullException("commonData");

            // When no wrapper is passed, a WsManWrapperForWiFi is built over
            // commonData.MyAmtSystem.
            _wsManWrapperForWiFi = wsManWrapperForWiFi ?? new WsManWrapperForWiFi(commonData.MyAmtSystem);
            _centralManageabilityServer = commonData.CentralManageabilityServer;
            _ieee8021XService = ieee8021XService;
            _slot = commonData.Slot;
            _endpointString = commonData.EndpointString;
            _computerName = commonData.ComputerName;
            _tenantId = commonData.TenantId;
        }

        /// <summary>
        /// No wireless on the device is logged as a warning and returns without error. Any
        /// exception from the later steps is logged at Error severity and rethrown with its stack
        /// intact, so profile-add failures reach the caller.
        /// </summary>
        public void ApplyWirelessConfiguration(AMTProfile amtProfile)
        {
            try
            {
                if (!_wsManWrapperForWiFi.IsWirelessAvailable())
                {
                    _centralManageabilityServer.State(EventSeverity.Warning, _slot, "No wireless available : " + _endpointString + ".");
                    return;
                }

                _centralManageabilityServer.State(EventSeverity.Information, _slot, "Enabling Wireless Management : " + _endpointString + ".");

                // EnableWirelessState runs first, so the state is enabled even when amtProfile or
                // its WiFiConnectionSettings is null. Because || short-circuits, a failed enable
                // skips the rest before the profile is examined.
                if (!EnableWirelessState() || amtProfile == null || amtProfile.WiFiConnectionSettings == null) return;

                // Profiles are replaced before sync, UEFI sharing and link policy are set. A throw
                // while adding profiles skips all three.
                AddWiFiProfiles(amtProfile.WiFiConnectionSettings);
                SetWirelessProfileSynchronization(amtProfile.WiFiConnectionSettings.AMTHostWiFiSyncEnabled);
                SetWirelessUefiWiFiProfileShareEnabledOption(amtProfile.WiFiConnectionSettings.UEFIWiFiProfileShareEnabled);
                ChangeLinkPolicySettings(amtProfile.WiFiConnectionSettings.WiFiEnabledInPowerState);
            }
            catch (Exception e)
            {
                _centralManageabilityServer.State(EventSeverity.Error, _slot, "Failed to apply wireless configuration : " + _endpointString + ".", e);
                throw;
            }
        }

        /// <summary>
        /// Treats no wireless as SUCCESS. A non-SUCCESS status from RemoveAllWiFiProfiles is logged
        /// as a warning and returned unchanged. Any exception is swallowed and becomes
        /// INTERNAL_ERROR.
        /// </summary>
        public AmtCallStatus CleanupExistingWirelessProfiles()
        {
            try
            {
                if (!_wsManWrapperForWiFi.IsWirelessAvailable())
                {
                    _centralManageabilityServer.State(EventSeverity.Warning, _slot, "No wireless available : " + _endpointString + ".");
                    return AmtCallStatus.SUCCESS;
                }

                _centralManageabilityServer.State(EventSeverity.Information, _slot, "Remove WiFi profiles : " + _endpointString + ".");
                var status = _wsManWrapperForWiFi.RemoveAllWiFiProfiles();
                if (status != AmtCallStatus.SUCCESS)
                {
                    _centralManageabilityServer.State(EventSeverity.Warning, _slot, string.Format("Failed to delete existing profiles. There may be no WiFi profiles. Status = {0} : {1}.", status, _endpointString));
                }
                return status;
            }
            catch (Exception e)
            {
                _centralManageabilityServer.State(EventSeverity.Warning, _slot, "Fail to clean up existing wireless profiles : " + _endpointString + ".", e);
                return AmtCallStatus.INTERNAL_ERROR;
            }
        }

        private bool EnableWirelessState()
        {
            // A null or empty port list means there is nothing to enable. It is logged at
            // Information severity and returns false, so ApplyWirelessConfiguration stops there.
            var wirelessPorts = _wsManWrapperForWiFi.GetWirelessConfiguration();
            if (wirelessPorts == null || wirelessPorts.Count == 0)
            {
                _centralManageabilityServer.State(EventSeverity.Information, _slot, "No Wireless port was detected : " + _endpointString);
                return false;
            }

            // Requests EnabledInS0SxAc. Only a status of 0 counts as success; any other value is
            // logged with its code and returns false.
            var status = _wsManWrapperForWiFi.ChangeWirelessState(WiFiState.EnabledInS0SxAc);
            if (status == 0) return true;
            _centralManageabilityServer.State(EventSeverity.Error, _slot, string.Format("Failed to enable Wireless Management. Code = {0} : {1}", status, _endpointString));
            return false;
        }

        private void AddWiFiProfiles(WiFiConnection wiFiConnection)
        {
            // NoSetup leaves the existing profiles alone. Any other value first deletes all
            // stored profiles and then adds every setup in the list.
            if (wiFiConnection.WiFiConnectionEnabledConfiguration == WiFiConnection.WiFiConnectionConfigurationType.NoSetup)
                return;

            // Its status is ignored, so a failed or skipped delete does not stop the new setups
            // from being added.
            CleanupExistingWirelessProfiles();

            // Setups are added in list order. The first one that throws ends the loop, and the
            // exception leaves AddWiFiProfiles.
            foreach (var wiFiSetup in wiFiConnection.WiFiSetups)
            {
                AddWiFiProfile(wiFiSetup);
            }
        }

        private void AddWiFiProfile(WiFiSetup setup)
        {
            _centralManageabilityServer.State(EventSeverity.Information, _slot, "Starting configuration for WiFiSetup " + setup.SetupName + " : " + _endpointString + ".");

            try
            {
                // For a setup that is not 802.1X, this list stays empty and settings stays null,
                // so AddWirelessProfile gets neither.
                var certificates = new System.Collections.Generic.List<Intel.Manageability.Cim.CimReference>();

                CIM_IEEE8021xSettings settings = null;
                if (Is8021XWiFiSetup(setup))
                {
                    _centralManageabilityServer.State(EventSeverity.Information, _slot,
                        "802.1X Configuration detected. Setup: " + setup.RSN802_1_Setup.SetupName + ": " +
                        _endpointString + ".");

                    var ieeeSettings = new Ieee8021XSettings();
                    // The result of MapIeee8021XSettings replaces the empty instance created on
                    // the line above.
                    ieeeSettings = ieeeSettings.MapIeee8021XSettings(setup.RSN802_1_Setup, _tenantId);

                    // The service returns the settings plus root and client certificate
                    // references, which are added to the list in that order.
                    var wirelessProfile = _ieee8021XService.ConfigureWirelessSettings(_computerName, ieeeSettings);
                    settings = wirelessProfile.Settings;
                    certificates.Add(wirelessProfile.RootCertCimRef);
                    certificates.Add(wirelessProfile.ClientCertCimRef);

                    _centralManageabilityServer.State(EventSeverity.Information, _slot,
                        "802.1X Configuration finished. Setup: " + setup.RSN802_1_Setup.SetupName + ": " + _endpointString +
                        ".");
                }

                var wirelessSetup = GetTargetWirelessProfile(setup);
                _wsManWrapperForWiFi.AddWirelessProfile(wirelessSetup, settings, certificates);
            }
            catch (Intel.Manageability.WSManagement.WSManException exception)
            {
                _centralManageabilityServer.State(EventSeverity.Error, _slot, "Unable to create WiFi Profile : " + _endpointString + ". Detail: " + exception.WSManFault.Detail.Text +
                    ", Reason: " + exception.WSManFault.Reason.Text, exception);

                _ieee8021XService.RollBack();
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including one from the 802.1X steps, is logged, rolled back
                // through the same service and rethrown.
                _centralManageabilityServer.State(EventSeverity.Error, _slot, "Unable to create WiFi Profile : " + _endpointString + ".", e);
                _ieee8021XService.RollBack();
                throw;
            }
        }

        private AmtWirelessProfile GetTargetWirelessProfile(WiFiSetup setup)
        {
            // A null setup yields a default AmtWirelessProfile.
            if (setup == null) return new AmtWirelessProfile();

            // BssType is always 3. For example, WPA2PSK with CCMP gives SecurityType RSN,
            // EncryptionType CCMP, AuthenticationType PassPhrase and a passphrase XML-escaped by
            // SecurityElement.Escape, so & becomes &amp;. WPAIEEE802_1 with TKIP gives WPA, TKIP,
            // XProfile and a null passphrase. Any encryption other than CCMP maps to TKIP.
            return new AmtWirelessProfile
            {
                Name = setup.SetupName,
                SSID = setup.SSID,
                BssType = 3,
                Priority = setup.Priority,
                SecurityType = setup.KeyManagementProtocol == WiFi.AuthenticationMethod.WPAPSK ||
                               setup.KeyManagementProtocol == WiFi.AuthenticationMethod.WPAIEEE802_1
                    ? AmtWirelessSecurityType.WPA : AmtWirelessSecurityType.RSN,
                EncryptionType = setup.EncryptionAlgorithm == WiFi.EncryptionMethod.CCMP ?
                    AmtWirelessEncryptionType.CCMP : AmtWirelessEncryptionType.TKIP,
                AuthenticationType = setup.KeyManagementProtocol == WiFi.AuthenticationMethod.WPA2PSK ||
                                     setup.KeyManagementProtocol == WiFi.AuthenticationMethod.WPAPSK ? AmtWirelessAuthenticationType.PassPhrase : AmtWirelessAuthenticationType.XProfile,
                PassPhrase63 = setup.KeyManagementProtocol == WiFi.AuthenticationMethod.WPA2PSK ||
                               setup.KeyManagementProtocol == WiFi.AuthenticationMethod.WPAPSK ? System.Security.SecurityElement.Escape(setup.Passphrase) : null,
                RawKey256 = null
            };
        }

        /// <summary>
        /// A failed sync change is logged at Information severity and swallowed, so the remaining
        /// settings are still applied.
        /// </summary>
        private void SetWirelessProfileSynchronization(WiFiConnection.WirelessProfileSynchronizationState state)
        {
            try
            {
                _wsManWrapperForWiFi.SetWirelessProfileSynchronization(state);
            }
            catch (Exception e)
            {
                _centralManageabilityServer.State(EventSeverity.Information, _slot,
                    string.Format("Failed to change profile synchronization to {0}. : {1}.", state, _endpointString), e);
            }
        }

        /// <summary>
        /// Follows the same pattern as the sync setter, but a failure is logged as a warning.
        /// </summary>
        private void SetWirelessUefiWiFiProfileShareEnabledOption(bool enabled)
        {
            try
            {
                _wsManWrapperForWiFi.SetWirelessUefiWiFiProfileShareEnabledOption(enabled);
            }
            catch (Exception e)
            {
                _centralManageabilityServer.State(EventSeverity.Warning, _slot,
                    string.Format("Unable to set UEFIWiFiProfileShareEnabled to {0}. : {1}.", enabled, _endpointString), e);
            }
        }

        /// <summary>
        /// Link policy starts at 17. It becomes 31 only for the
        /// S0_S5 state. A failed call is logged but not thrown.
        /// </summary>
        private void ChangeLinkPolicySettings(WiFiConnection.WirelessEnabledInPowerState state)
        {
            // Interface mode is a shared MAC address and IPv4Parameters is null in both cases;
            // only LinkPolicy depends on the power state.
            var settingsToSet = new InterfaceDescriptorSetType
            {
                IPv4Parameters = null,
                InterfaceMode = InterfaceModeType.SHARED_MAC_ADDRESS,
                LinkPolicy = 17
            };
            if (state == WiFiConnection.WirelessEnabledInPowerState.S0_S5)
            {
                settingsToSet.LinkPolicy = 31;
            }
            var status = _wsManWrapperForWiFi.SetNetworkInterfaceSettings(settingsToSet, NetworkPortType.Wireless, false);
            if (status != AmtCallStatus.SUCCESS)
            {
                _centralManageabilityServer.State(EventSeverity.Information, _slot,
                    string.Format("Unable to change Link Policy Settings for Wireless. Call status = {0} : {1}.", status, _endpointString));
            }
        }

        /// <summary>
        /// True only for WPAIEEE802_1 or WPA2IEEE802_1 when both RSN802_1_Setup and its Data are
        /// present. For example, WPA2IEEE802_1 with Data null returns false, so the profile is
        /// added with null settings and no certificates.
        /// </summary>
        private bool Is8021XWiFiSetup(WiFiSetup setup)
        {
            if (setup == null) return false;
            if (setup.KeyManagementProtocol != WiFi.AuthenticationMethod.WPAIEEE802_1 && setup.KeyManagementProtocol != WiFi.AuthenticationMethod.WPA2IEEE802_1)
                return false;
            return setup.RSN802_1_Setup != null && setup.RSN802_1_Setup.Data != null;
        }
    }
}
