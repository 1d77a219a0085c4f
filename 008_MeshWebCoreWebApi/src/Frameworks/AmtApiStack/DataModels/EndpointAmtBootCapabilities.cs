namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    /// <summary>
    /// Both parts are reference types and stay null until assigned, so readers must expect null for
    /// a part that was never filled.
    /// </summary>
    public class EndpointAmtBootCapabilities
    {
        /// <summary>
        ///   Results of Get Boot Capabilities for an AMT device.
        ///   Devices may support some or all of these options.
        /// </summary>
        public AmtBootCapabilities AmtBootCapabilities { get; set; }

        /// <summary>
        ///   Results of Get Management Interfaces for an AMT device.
        /// </summary>
        public AmtManagementInterfaces AmtManagementInterfaces { get; set; }
    }

    /// <summary>
    /// SecureErase is a plain flag that defaults to false. PlatformErase and OneClickRecovery are
    /// nested objects that may be null.
    /// </summary>
    public class AmtBootCapabilities
    {
        /// <summary> Overwrites the drive </summary>
        public bool SecureErase { get; set; }

        /// <summary> Driveless secure erase </summary>
        public PlatformErase PlatformErase { get; set; }

        /// <summary> Driveless recovery configuration </summary>
        public OneClickRecovery OneClickRecovery { get; set; }
    }

    /// <summary>
    /// All three flags default to false, so an unfilled instance reports every interface as
    /// unavailable.
    /// </summary>
    public class AmtManagementInterfaces
    {
        /// <summary> Allow WebUI to be launched </summary>
        public bool AmtWebUiEnabled { get; set; }

        /// <summary> Display KVM in greyscale mode </summary>
        public bool KvmGrayscaleSupported { get; set; }

        /// <summary> Display KVM with reduced bandwidth usage (Server settings) </summary>
        public bool KvmZlibControlSupported { get; set; }
    }
}
