using MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Capabilities of AMT endpoint relating to the OCR.
    /// </summary>
    public class AmtBootCapabilities
    {
        /// <summary>
        /// Status of support of secure erase firmware feature of the AMT endpoint.
        /// </summary>
        public bool SecureErase { get; set; }

        /// <summary>
        /// Configuration status of platform erase operation of the AMT endpoint.
        /// </summary>
        public PlatformEraseCapabilities? PlatformErase { get; set; }

        /// <summary>
        /// Configuration status of OCR operation of AMT endpoint.
        /// </summary>
        public OneClickRecovery? OneClickRecovery { get; set; }
    }

    /// <summary>
    /// Represents the configuration status of platform erase operation of AMT endpoint.
    /// </summary>
    public class PlatformEraseCapabilities
    {
        /// <summary>
        /// Status of support of platform erase operation of the AMT endpoint.
        /// 0- Not supported, 1- Supported
        /// </summary>
        public bool PlatformEraseSupported { get; set; }

        /// <summary>
        /// Indicates if SSD will be erased based on PlatformErase configuration
        /// </summary>
        public bool SsdErase { get; set; }

        /// <summary>
        /// Indicates if TPM will be cleared based on PlatformErase configuration
        /// </summary>
        public bool TpmClear { get; set; }

        /// <summary>
        /// Indicates if BIOS NVM variables will be cleared based on PlatformErase configuration
        /// </summary>
        public bool ClearBiosNvmVars { get; set; }

        /// <summary>
        /// Indicates if BIOS config will be reloaded based on PlatformErase configuration
        /// </summary>
        public bool BiosReloadConfig { get; set; }

        /// <summary>
        /// Indicates if CSME will be reset based on PlatformErase configuration
        /// </summary>
        public bool CsmeUnconfigure { get; set; }
    }

    /// <summary>
    /// Represents the current AMT boot capabilities and management interfaces (FQDN & IP settings) of an endpoint.
    /// </summary>
    public class EndpointAmtBootCapabilitiesResponse
    {
        /// <summary>
        /// AMT Boot capabilities including OneClickRecovery, PlatformErase, & SecureErase support status.
        /// </summary>
        public AmtBootCapabilities? AmtBootCapabilities { get; set; }

        /// <summary>
        /// AMT Management Interfaces including the DHCP, FQDN status and IP information of the endpoint.
        /// </summary>
        public ManagementInterfaces? AmtManagementInterfaces { get; set; }
    }
}
