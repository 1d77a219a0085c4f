using System.Collections.Generic;
using System.Collections.ObjectModel;
using Intel.Manageability.Cim;
using Intel.Manageability.Cim.Typed;
using ManageabilityStack;
using static MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection;

// ReSharper disable IdentifierTypo

namespace MeshManageabilityServer.code.WsMan
{
    /// <summary>
    /// Current WiFi state
    /// </summary>
    public enum WiFiState
    {
        /// <summary>
        /// WiFi is disabled
        /// </summary>
        Disabled = 3,

        /// <summary>
        /// WiFi is enabled on S0
        /// </summary>
        EnabledInS0 = 32768,

        /// <summary>
        /// WiFi is enabled on S0 S5 in for AC
        /// </summary>
        EnabledInS0SxAc = 32769
    }

    /// <summary>
    /// Wireless AMT Network Interface Port Status
    /// </summary>
    public enum WiFiStateChangeResult
    {
        /// <summary>
        /// WiFi completed without errors
        /// </summary>
        CompletedNoError = 0
    }

    /// <summary>
    /// Link Policy type
    /// </summary>
    public enum LinkPolicyType
    {
        /// <summary>
        /// WiFi be available during S0 in AC power
        /// </summary>
        AvailableInS0Ac = 1,

        /// <summary>
        /// WiFi be available during Sx in AC power
        /// </summary>
        AvailableInSxAc = 14,

        /// <summary>
        /// WiFi be available during S0 in DC power
        /// </summary>
        AvailableInS0Dc = 16
    }

    /// <summary>
    /// Wrapper for WiFi settings using WS-Man protocol.
    /// </summary>
    public interface IWsManWrapperForWiFi
    {
        /// <summary>
        /// Gets information about wireless state
        /// </summary>
        bool IsWirelessAvailable();

        /// <summary>
        /// Gets information about Wireless adapters, specifically ProtocolIFType and EnabledState  properties
        /// </summary>
        /// <returns>The wireless ports of the device</returns>
        Collection<CIM_WiFiPort> GetWirelessConfiguration();

        /// <summary>
        /// Changes WiFi State
        /// </summary>
        /// <param name="targetState">Wifi state you want to set</param>
        /// <returns>Result</returns>
        uint ChangeWirelessState(WiFiState targetState);

        /// <summary>
        /// Removes all wifi profiles from the device.
        /// </summary>
        AmtCallStatus RemoveAllWiFiProfiles();

        /// <summary>
        /// Adds a wireless profile to the device.
        /// </summary>
        /// <param name="profile">AMT profile</param>
        /// <param name="_8021XSettings">8021XSettings</param>
        /// <param name="cimReferences">CimReferences</param>
        AmtCallStatus AddWirelessProfile(AmtWirelessProfile profile, CIM_IEEE8021xSettings _8021XSettings, List<CimReference> cimReferences);

        /// <summary>
        /// Sets the WiFi profile syncronization setting.
        /// </summary>
        /// <param name="state">True or False for Setting CIM_WiFiPortConfigurationService.RequestedState</param>
        AmtCallStatus SetWirelessProfileSynchronization(WirelessProfileSynchronizationState state);

        /// <summary>
        /// Sets a wirelessUefiWiFiProfileShareEnabledOption instance flag
        /// </summary>
        /// <param name="enabled">switch flag</param>
        AmtCallStatus SetWirelessUefiWiFiProfileShareEnabledOption(bool enabled);

        /// <summary>
        /// Sets a network interface's settings.
        /// In case ip from dhcp is false we also need to set the IP address options.
        /// </summary>
        /// <param name="descriptor">CIMSettings Descriptor</param>
        /// <param name="networkPortType">WiFi port type</param>
        /// <param name="ipSyncEnabled">True if adapter syncronizes with Wired Adapter</param>
        AmtCallStatus SetNetworkInterfaceSettings(InterfaceDescriptorSetType descriptor, NetworkPortType networkPortType, bool ipSyncEnabled = false);
    }
}
