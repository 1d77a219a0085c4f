namespace MeshWebCore.WebApi.Frameworks.AmtApiStack.DataModels
{
    /// <summary>
    /// Each option defaults to false, so an unset one reads as not offered.
    /// </summary>
    public class OneClickRecovery
    {
        /// <summary> Reboot to Windows Recovery Environment </summary>
        public bool WinReBoot { get; set; }

        /// <summary> Reboot to the PBA </summary>
        public bool LocalPbaBoot { get; set; }

        /// <summary> Reboot to secondary recovery environment (HTTPS Boot) </summary>
        public bool HttpsBoot { get; set; }
    }
}
