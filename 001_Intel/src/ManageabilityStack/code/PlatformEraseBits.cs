using System;

namespace ManageabilityStack.code
{
    /// <summary>
    /// Each value is a bit position, not a mask. For example, SsdErase is 2, so its mask is 1
    /// &lt;&lt; 2 = 4.
    /// </summary>
    public enum PlatformEraseBits
    {
        PlatformEraseSupported = 0, //Platform Erase is supported
        /// <summary>
        /// Takes implicit value 1, directly after PlatformEraseSupported.
        /// </summary>
        PyriteRevert, //Pyrite Revert (Crypto Level)
        SsdErase, //SSD Erase (Media Level)
        TpmClear = 6, //Reserve for Platform Inspection Code - Trusted Platform Module (TPM) Force Clear
        OemCustom = 16,//OEM Custom Platform Erase Action
        ClearBiosNvmVars = 25,   //Clear BIOS from NVram Variables
        BiosReloadConfig =26 //Reload BIOS Configuration from NVram File System
    }
}
