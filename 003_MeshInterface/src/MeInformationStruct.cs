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
    }
}
