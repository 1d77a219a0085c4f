/*
 * Response that pairs the AMT boot capabilities with the management interface settings. Boot
 * capabilities hold a secure erase flag, the platform erase capabilities and OneClickRecovery.
 */
namespace MeshWebCore.WebApi.V12.Models {
    using System.ComponentModel.DataAnnotations;
    using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

    public class EndpointAmtBootCapabilitiesResponse {
        public AmtBootCapabilities AmtBootCapabilities { get; set; }

        /// <summary>
        /// Resolves to this namespace's ManagementInterfaces class, which takes precedence over any
        /// type the using directive imports.
        /// </summary>
        public ManagementInterfaces AmtManagementInterfaces { get; set; }
    }

    public class AmtBootCapabilities {
        public bool SecureErase { get; set; }

        public PlatformEraseCapabilities PlatformErase { get; set; }

        public OneClickRecovery OneClickRecovery { get; set; }
    }

    /// <summary>
    /// Holds PlatformEraseSupported alongside one flag per erase action; each flag is false unless
    /// set.
    /// </summary>
    public class PlatformEraseCapabilities {
        public bool PlatformEraseSupported { get; set; }

        public bool PyriteRevert { get; set; }

        public bool SsdErase { get; set; }

        public bool TpmClear { get; set; }

        public bool OemCustom { get; set; }

        public bool ClearBiosNvmVars { get; set; }

        public bool BiosReloadConfig { get; set; }

        public bool CsmeUnconfigure { get; set; }
    }
}
