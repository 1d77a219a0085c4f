using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    public class Power
    {
        public PowerPackageActiveState PowerActiveOn { get; set; }= PowerPackageActiveState.AlwaysOnInAc;

        /// <summary>
        /// Left out, the controller takes the highest timeout.
        /// </summary>
        [Range(1, 65535, ErrorMessage = "Timeout must be between 1 and 65535 minutes")]
        public int? PowerStateIdleTimeoutInMinutes { get; set; }
    }

}
