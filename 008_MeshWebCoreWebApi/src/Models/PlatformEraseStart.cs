using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// Each bool defaults to false, so an omitted flag requests nothing for that action.
    /// </summary>
    public class PlatformEraseStart
    {
        /// <summary>
        /// <para>Request PED Firmware to erase the Storage Device(s), clearing all partitions and data.</para>
        /// <para>Caution: this will erase all data. Recovery of the data is not possible.</para>
        /// </summary>
        [Required]
        public bool SsdErase { get; set; }

        /// <summary>
        /// <para>Supplies the SSD master password to be used during the secure erase. Required only if <see cref="SsdErase"/> is set to true.</para>
        /// </summary>
        /// <example>My$trong$SVCk&Pwd or 5u3^bD%qD9n#qhz6</example>
        [MaxLength(64, ErrorMessage = "Length must be less than or equal to 64")]
        public string SsdMasterPassword { get; set; }

        /// <summary>
        /// <para>Request PCLEAR to be executed. This will erase all encryption keys stored in that TPM.</para>
        /// <para>Caution: this will cause Bitlocker, and similar, encrypted drives to be unable to be decrypted.</para>
        /// <para>Caution: this will cause EMA-MCF to lose access to AMT-MEBx.</para>
        /// </summary>
        [Required]
        public bool TpmClear { get; set; }

        /// <summary>
        /// <para>Request all Non-Volatile RAM variables in the firmware to be cleared.</para>
        /// <para>Caution: this will erase all saved BIOS details like network stack configuration, boot list, etc.</para>
        /// </summary>
        [Required]
        public bool ClearBiosNvmVars { get; set; }

        /// <summary>
        /// <para>Request the BIOS to reload stock settings.</para>
        /// <para>Caution: this will erase all saved BIOS details like network stack configuration, boot list, etc.</para>
        /// </summary>
        [Required]
        public bool BiosReloadConfig { get; set; }
    }
}
