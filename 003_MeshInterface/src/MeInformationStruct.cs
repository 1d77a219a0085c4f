namespace MeshInterface
{
    /// <summary>
    /// What an agent reports about the Intel ME of its machine, as carried in its node block.
    /// </summary>
    public class MeInformationStruct
    {
        public uint FwBuildNumber { get; set; }
        public IntelAmtProvisioningState ProvisioningState { get; set; }
        public bool TlsEnabled { get; set; }
        /// <summary>
        /// Intel AMT takes only TLS connections.
        /// </summary>
        public bool TlsOnly { get; set; }
        /// <summary>
        /// The firmware version packed as major, minor and hotfix bytes: 11.8.50 is 0x000B0832.
        /// </summary>
        public uint Version { get; set; }
        /// <summary>
        /// Bit values: 1 Intel AMT enabled, 2 activated in client control mode, 4 activated in
        /// admin control mode, 8 embedded host based configuration supported.
        /// </summary>
        public uint Flags { get; set; }
        public HwSku Sku { get; set; }
        public IntelAmtProvisioningMode ProvisioningMode { get; set; }
        /// <summary>
        /// The 16-byte platform UUID, null when the agent did not report it.
        /// </summary>
        public byte[] Uuid { get; set; }
        /// <summary>
        /// The Intel ME account the agent reads the firmware with; null when not reported.
        /// </summary>
        public string GuestUser { get; set; }
        public string GuestPassword { get; set; }

        public string VersionString { get { return "v" + (Version >> 16) + "." + ((Version >> 8) & 0xFF) + "." + (Version & 0xFF); } }

        public byte ProvisioningStateByte { get { return (byte)ProvisioningState; } }

        public bool IsAmtEnabled() { return (Flags & 1) != 0; }

        public bool IsAdminMode() { return (Flags & 4) != 0; }

        public bool IsEhbc() { return (Flags & 8) != 0; }
    }
}
