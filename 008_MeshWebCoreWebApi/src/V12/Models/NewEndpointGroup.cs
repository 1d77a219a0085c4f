using System.ComponentModel.DataAnnotations;

namespace MeshWebCore.WebApi.V12.Models
{
    /// <summary>
    /// A V12 request to create an endpoint group. The password goes into the group's policy block.
    /// </summary>
    public class NewEndpointGroup
    {
        [Required]
        public string Name { get; set; }

        [Required]
        public string Description { get; set; }

        public string Password { get; set; }

        public ushort UserConsentKVM_Timeout { get; set; }

        public EndpointGroupPermissions Permissions { get; set; }
    }
}
