/*
 * Extends WifiSetupNew with a WifiSetupId and inherits all its validation, including Validate.
 */
using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    public class WifiSetup : WifiSetupNew
    {
        [Required]
        public int WifiSetupId { get; set; }
    }
}
