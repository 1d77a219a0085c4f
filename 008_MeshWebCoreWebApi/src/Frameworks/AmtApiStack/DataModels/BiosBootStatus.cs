namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    /// <summary>
    /// Boot status reported by the BIOS.
    /// </summary>
    public class BiosBootStatus
    {
        /// <summary>
        /// General status of the BIOS.
        /// </summary>
        public GeneralBiosStatus BiosStatus { get; set; }

        /// <summary>
        /// The message of the status "BiosStatus".
        /// </summary>
        public string BiosStatusMessage => System.Enum.GetName(typeof(GeneralBiosStatus), BiosStatus);

        /// <summary>
        /// Detailed error status of the BIOS.
        /// </summary>
        public DetailedBiosErrorStatus BiosErrorStatus { get; set; }

        /// <summary>
        /// The message of the status "BiosErrorStatus".
        /// </summary>
        public string BiosErrorStatusMessage => System.Enum.GetName(typeof(DetailedBiosErrorStatus), BiosErrorStatus);

        /// <summary>
        /// Values outside 0 to 3 are still legal for the enum type. BiosErrorStatusMessage then
        /// returns null.
        /// </summary>
        public enum DetailedBiosErrorStatus
        {
            SuccessOrInProgress = 0,
            GeneralDriveFailure = 1,
            DrivePasswordOrAuthenticationFailure = 2,
            FeatureIsNotSupported = 3
        }

        public enum GeneralBiosStatus
        {
            Success = 0,
            InProgress = 1,
            NotUpdated = 2,
            /// <summary>
            /// Failed is 0xFFFF (65535), so codes 3 to 65534 have no name, and BiosStatusMessage
            /// returns null for them.
            /// </summary>
            Failed = 0xFFFF
        }
    }
}
