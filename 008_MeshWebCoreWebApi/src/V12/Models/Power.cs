/*
 * Power package settings. Defaults are AlwaysOnInAc and a 1-minute idle timeout, which lies inside
 * the allowed 1 to 65535 minutes.
 */
using MeshServersCommon.Manageability.AMT.Profiles.ConfigurationItems;
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    public class Power
    {
        public PowerPackageActiveState PowerActiveOn { get; set; }= PowerPackageActiveState.AlwaysOnInAc;

        [Range(1, 65535, ErrorMessage = "Timeout must be between 1 and 65535 minutes")]
        public int PowerStateIdleTimeoutInMinutes { get; set; } = 1;
    }

}
