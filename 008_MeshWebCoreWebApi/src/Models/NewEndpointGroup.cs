using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.Models
{
    /// <summary>
    /// The body that creates an endpoint group. The id, tenant and update time are set by the
    /// server, so only the fields of EndpointGroup that a caller chooses are here.
    /// </summary>
    public class NewEndpointGroup
    {
        [Required]
        public string Name { get; set; }

        [Required]
        public string Description { get; set; }

        /// <summary>
        /// Seconds; ushort limits the timeout to between 0 and 65535.
        /// </summary>
        public ushort UserConsentKVM_Timeout { get; set; }

        public EndpointGroupPermissions Permissions { get; set; }
    }
}
