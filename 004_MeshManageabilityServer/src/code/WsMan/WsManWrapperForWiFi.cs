/*
 * Exposes the wireless configuration calls of one AmtSystem through IWsManWrapperForWiFi,
 * forwarding to its Wireless member or, for interface settings, to Network.Wireless.
 * IsWirelessAvailable is the only method that checks for null; the others dereference those
 * members directly and throw NullReferenceException when one is missing.
 */
using Intel.Manageability.Cim.Typed;
using ManageabilityStack;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MeshServersCommon.Manageability.AMT.Profiles;
using static MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection;

namespace MeshManageabilityServer.code.WsMan
{
    public class WsManWrapperForWiFi : IWsManWrapperForWiFi
	{
        private readonly AmtSystem _system;

        public WsManWrapperForWiFi(AmtSystem system)
        {
            _system = system;
        }

        public bool IsWirelessAvailable()
        {
            return _system != null && 
                   _system.Wireless is not null && 
                   _system.Network is not null && 
                   _system.Network.Wireless is not null;
        }

        public Collection<CIM_WiFiPort> GetWirelessConfiguration()
        {
            return _system.Wireless.GetConfiguration();
        }

        /// <summary>
        /// The WiFiState value is cast to ushort and passed on, and the raw uint result of
        /// ChangeState is returned instead of an AmtCallStatus.
        /// </summary>
        public uint ChangeWirelessState(WiFiState targetState)
        {
            return _system.Wireless.ChangeState((ushort)targetState);
        }

        public AmtCallStatus RemoveAllWiFiProfiles()
        {
            return _system.Wireless.RemoveAllProfiles();
        }

        public AmtCallStatus AddWirelessProfile(AmtWirelessProfile profile, CIM_IEEE8021xSettings _8021XSettings, List<Intel.Manageability.Cim.CimReference> cimReferences)
        {
            return _system.Wireless.AddWirelessProfile(profile, _8021XSettings, cimReferences);
        }

        public AmtCallStatus SetWirelessProfileSynchronization(WirelessProfileSynchronizationState state)
        {
            // The enum's numeric value is passed as a uint to EnableProfileSynchronization.
            return _system.Wireless.EnableProfileSynchronization((uint)state);
        }

        public AmtCallStatus SetWirelessUefiWiFiProfileShareEnabledOption(bool enabled)
        {
            return _system.Wireless.SetupUefiWiFiProfileShareEnabledOption(enabled);
        }

        /// <summary>
        /// ipSyncEnabled defaults to false when the caller omits it.
        /// </summary>
        public AmtCallStatus SetNetworkInterfaceSettings(InterfaceDescriptorSetType descriptor, NetworkPortType networkPortType, bool ipSyncEnabled = false)
        {
            return _system.Network.Wireless.SetInterfaceSettings(descriptor, networkPortType, ipSyncEnabled);
        }

    }
}
