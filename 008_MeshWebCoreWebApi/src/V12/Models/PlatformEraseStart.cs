using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// The options a V12 platform erase request starts with. A Pyrite revert needs the drive's
    /// PSID.
    /// </summary>
    public class PlatformEraseStart
    {
        [Required]
        public bool SsdErase { get; set; }

        [MaxLength(64, ErrorMessage = "Length must be less than or equal to 64")]
        public string SsdMasterPassword { get; set; }

        public bool PyriteRevert { get; set; }

        public string PyritePsid { get; set; }

        [Required]
        public bool TpmClear { get; set; }

        [Required]
        public bool ClearBiosNvmVars { get; set; }

        [Required]
        public bool BiosReloadConfig { get; set; }
    }
}
