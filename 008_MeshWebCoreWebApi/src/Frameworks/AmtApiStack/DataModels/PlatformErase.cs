/*
 * Plain data holder for platform-erase options: a support flag, per-action boolean switches and an
 * SSD master password string, with no validation.
 */
namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    public class PlatformErase
    {
        public bool PlatformEraseSupported { get; set; }

        public bool SsdErase { get; set; }

        public string SsdMasterPassword { get; set; }

        public bool TpmClear { get; set; }

        public bool ClearBiosNvmVars  { get; set; }

        public bool BiosReloadConfig  { get; set; }

        public bool CsmeUnconfigure { get; set; }
    }
}
