using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using static MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems.WiFiConnection;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The Required marks on enums and bools can't detect an omitted value, because an omitted
    /// value deserializes to its default.
    /// </summary>
    public class WiFiConnection
    {       
        [Required]
        public WirelessProfileSynchronizationState AMTHostWiFiSyncEnabled { get; set; }
        [Required]
        public WiFiConnectionConfigurationType WiFiConnectionEnabledConfiguration { get; set; }
        [Required]
        public WirelessEnabledInPowerState WiFiEnabledInPowerState { get; set; }    

        [Required]
        public bool UEFIWiFiProfileShareEnabled { get; set; }

        /// <summary>
        /// May be null. The entries are not range-checked here.
        /// </summary>
        public List<int> WiFiSetups { get; set; }

    }
}
